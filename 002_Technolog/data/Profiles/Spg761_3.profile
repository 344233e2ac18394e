<?xml version="1.0" encoding="utf-8"?>
<Profile Platform="Technolog" TargetDevice="СПГ761.3" Name="СПГ761.3 приёмо-сдаточные испытания" Description="Образец профиля проверки корректора СПГ761.3">
  <Param ID="ReportTemplateFile" Value="$(TECHNO)\Reports\Protocol.frx" />
  <Tests>
    <Test Class="Technolog.Spg761_3.Measurements" Name="Измерения" Description="Измерения по мерам стенда СКС6" Enabled="True">
      <Param ID="sks_R" Value="110.4" />
      <Param ID="sks_I" Value="10" />
      <Param ID="sks_F" Value="625" />
      <Param ID="nr_Tt1" Value="26.50 .. 26.70" />
      <Param ID="nr_Tt2" Value="26.50 .. 26.70" />
      <Param ID="nr_Tt3" Value="26.50 .. 26.70" />
      <Param ID="nr_Tnv" Value="26.50 .. 26.70" />
      <Param ID="nr_Pb" Value="101.0 .. 101.6" />
      <Param ID="nr_dP" Value="37.00 .. 38.00" />
      <Param ID="nr_P" Value="0.590 .. 0.610" />
      <Param ID="nr_Phi" Value="0.0 .. 5.0" />
      <Param ID="nr_Rhot1" Value="0.660 .. 0.680" />
      <Param ID="nr_Rhot2" Value="0.690 .. 0.710" />
      <Param ID="nr_hg" Value="33.00 .. 34.00" />
      <Param ID="nr_Qt2" Value="6.20 .. 6.30" />
      <Param ID="nr_Qt3" Value="6.20 .. 6.30" />
      <Param ID="nr_g" Value="6.15 .. 6.25" />
    </Test>
  </Tests>
  <Hash>3666760182061DDFCC1C2AD395C83796</Hash>
</Profile>
