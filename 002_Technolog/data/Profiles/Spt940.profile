<?xml version="1.0" encoding="utf-8"?>
<Profile Platform="Technolog" TargetDevice="СПТ940" Name="СПТ940 обновление ПО" Description="Образец профиля: обновление ПО тепловычислителя СПТ940 через USB">
  <Param ID="ReportTemplateFile" Value="$(TECHNO)\Reports\Protocol.frx" />
  <Tests>
    <Test Class="Technolog.Spt940.USBPortTest" Name="Интерфейс USB" Description="Проверка интерфейса USB" Enabled="True">
      <Param ID="iterations" Value="20" />
    </Test>
    <Test Class="Technolog.Spt940.Flasher" Name="Прошивка" Description="Программирование ПО через USB" Enabled="True">
      <Param ID="firmwarePath" Value="$(TECHNO)\Firmware\Spt940.bin" />
    </Test>
    <Test Class="Technolog.Spt940.Calculations" Name="Вычисления" Description="Вычисления за архивный интервал со стендом СКС-6" Enabled="True">
      <Param ID="sks_N0_count" Value="1000" />
      <Param ID="sks_N0_control" Value="257" />
      <Param ID="sks_N1_count" Value="500" />
      <Param ID="sks_N1_control" Value="257" />
      <Param ID="sks_I" Value="5" />
      <Param ID="sks_R" Value="110.4" />
      <Param ID="sks_F" Value="625" />
      <Param ID="nr_Gm1" Value="12.30 .. 12.40" />
      <Param ID="nr_Gm2" Value="11.70 .. 11.90" />
      <Param ID="nr_Gm3" Value="0.600 .. 0.630" />
      <Param ID="nr_t1" Value="69.90 .. 70.20" />
      <Param ID="nr_t2" Value="40.00 .. 40.30" />
      <Param ID="nr_dt" Value="29.80 .. 30.10" />
      <Param ID="nr_t3" Value="4.90 .. 5.10" />
      <Param ID="nr_P1" Value="0.590 .. 0.610" />
      <Param ID="nr_P2" Value="0.390 .. 0.410" />
      <Param ID="nr_P3" Value="0.290 .. 0.310" />
      <Param ID="nr_V1" Value="9.900 .. 10.100" />
      <Param ID="nr_V2" Value="9.800 .. 10.000" />
      <Param ID="nr_V3" Value="0.490 .. 0.510" />
      <Param ID="nr_M1" Value="9.80 .. 10.10" />
      <Param ID="nr_M2" Value="9.70 .. 10.00" />
      <Param ID="nr_M3" Value="0.490 .. 0.510" />
      <Param ID="nr_Q" Value="0.2950 .. 0.3020" />
      <Param ID="nr_Qg" Value="0.0049 .. 0.0053" />
    </Test>
  </Tests>
  <Hash>A5F7C6B26BD0498439C9D0B9BC74B187</Hash>
</Profile>
