<?xml version="1.0" encoding="utf-8"?>
<Profile Platform="Technolog" TargetDevice="СПТ963" Name="СПТ963 приёмо-сдаточные испытания" Description="Образец профиля проверки тепловычислителя СПТ963">
  <Param ID="ReportTemplateFile" Value="$(TECHNO)\Reports\Protocol.frx" />
  <Tests>
    <Test Class="Technolog.Spt963.Metrology" Name="Метрология" Description="Измерения по мерам стенда СКС6" Enabled="True">
      <Param ID="sks_R" Value="110.4" />
      <Param ID="sks_I" Value="10" />
      <Param ID="sks_F" Value="625" />
      <Param ID="nr_Tt17" Value="26.50 .. 26.70" />
      <Param ID="nr_Tt28" Value="26.50 .. 26.70" />
      <Param ID="nr_Tt315" Value="26.50 .. 26.70" />
      <Param ID="nr_Tt616" Value="26.50 .. 26.70" />
      <Param ID="nr_Thv" Value="26.50 .. 26.70" />
      <Param ID="nr_Tnv" Value="26.50 .. 26.70" />
      <Param ID="nr_dTp1" Value="-0.10 .. 0.10" />
      <Param ID="nr_dPt17" Value="37.00 .. 38.00" />
      <Param ID="nr_Pt17" Value="0.590 .. 0.610" />
      <Param ID="nr_Phv" Value="0.590 .. 0.610" />
      <Param ID="nr_Qt28" Value="6.20 .. 6.30" />
      <Param ID="nr_Qt313" Value="6.20 .. 6.30" />
      <Param ID="nr_Qt515" Value="6.20 .. 6.30" />
      <Param ID="nr_gt414" Value="6.15 .. 6.25" />
      <Param ID="nr_gt616" Value="6.15 .. 6.25" />
    </Test>
    <Test Class="Technolog.Spt963.Calculations" Name="Вычисления" Description="Счёт итоговых значений и часовой архив" Enabled="True">
      <Param ID="sks_R" Value="110.4" />
      <Param ID="sks_I02" Value="10" />
      <Param ID="sks_I3" Value="10" />
      <Param ID="sks_F" Value="625" />
      <Param ID="nr_Mt17" Value="4.15 .. 4.25" />
      <Param ID="nr_Mt28" Value="4.15 .. 4.25" />
      <Param ID="nr_Mt313" Value="4.15 .. 4.25" />
      <Param ID="nr_Mt414" Value="4.15 .. 4.25" />
      <Param ID="nr_Mt515" Value="4.15 .. 4.25" />
      <Param ID="nr_Mt616" Value="4.15 .. 4.25" />
      <Param ID="nr_Vt313" Value="4.15 .. 4.25" />
      <Param ID="nr_Vt414" Value="4.15 .. 4.25" />
      <Param ID="nr_Vt515" Value="4.15 .. 4.25" />
      <Param ID="nr_Vt616" Value="4.15 .. 4.25" />
      <Param ID="nr_Wt17" Value="2.05 .. 2.15" />
      <Param ID="nr_Wt28" Value="2.05 .. 2.15" />
      <Param ID="nr_Wt313" Value="2.05 .. 2.15" />
      <Param ID="nr_Wt414" Value="2.05 .. 2.15" />
      <Param ID="nr_Wt515" Value="2.05 .. 2.15" />
      <Param ID="nr_Wt616" Value="2.05 .. 2.15" />
      <Param ID="nr_dMp17" Value="0.40 .. 0.44" />
      <Param ID="nr_dMp28" Value="0.40 .. 0.44" />
      <Param ID="nr_dMp3" Value="0.40 .. 0.44" />
      <Param ID="nr_dMp4" Value="0.40 .. 0.44" />
      <Param ID="nr_dMp5" Value="0.40 .. 0.44" />
      <Param ID="nr_dMp6" Value="0.40 .. 0.44" />
      <Param ID="nr_dWp17" Value="0.19 .. 0.23" />
      <Param ID="nr_dWp28" Value="0.19 .. 0.23" />
      <Param ID="nr_dWp3" Value="0.19 .. 0.23" />
      <Param ID="nr_dWp4" Value="0.19 .. 0.23" />
      <Param ID="nr_dWp5" Value="0.19 .. 0.23" />
      <Param ID="nr_dWp6" Value="0.19 .. 0.23" />
    </Test>
  </Tests>
  <Hash>4BD7F6EC662AC0033E89A8ED0C1B1BF8</Hash>
</Profile>
