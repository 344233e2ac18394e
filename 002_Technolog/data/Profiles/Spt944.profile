<?xml version="1.0" encoding="utf-8"?>
<Profile Platform="Technolog" TargetDevice="СПТ944" Name="СПТ944 приёмо-сдаточные испытания" Description="Образец профиля проверки тепловычислителя СПТ944">
  <Param ID="ReportTemplateFile" Value="$(TECHNO)\Reports\Protocol.frx" />
  <Tests>
    <Test Class="Technolog.Spt944.Calculations" Name="Вычисления" Description="Проверка вычислений" Enabled="True">
      <Param ID="sks_I0" Value="5" />
      <Param ID="sks_I1" Value="10" />
      <Param ID="sks_I2" Value="15" />
      <Param ID="sks_I3" Value="20" />
      <Param ID="sks_R" Value="110.4" />
      <Param ID="sks_F0" Value="625" />
      <Param ID="sks_F1" Value="312.5" />
      <Param ID="nr_Gm1" Value="0.95 .. 1.05" />
    </Test>
    <Test Class="Technolog.Spt944.DigitalInputs" Name="Дискретные входы" Description="Проверка дискретных входов" Enabled="True" />
    <Test Class="Technolog.Spt944.DigitalOutputs" Name="Дискретные выходы" Description="Проверка дискретных выходов" Enabled="True" />
    <Test Class="Technolog.Spt944.Metrology" Name="Метрология" Description="Метрологические характеристики" Enabled="True">
      <Param ID="sks_I0" Value="4" />
      <Param ID="sks_R" Value="95.1" />
      <Param ID="nr_TV1_t1" Value="19.9 .. 20.1" />
    </Test>
  </Tests>
  <Hash>DBF2E8F7EEAE6AB90946843D29C3FCA0</Hash>
</Profile>
