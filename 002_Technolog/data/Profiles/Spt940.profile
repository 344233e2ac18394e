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
  </Tests>
  <Hash>22FB6F66ED5FE02AE660693DA9324485</Hash>
</Profile>
