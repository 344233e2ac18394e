<?xml version="1.0" encoding="utf-8"?>
<Profile Platform="Technolog" TargetDevice="СПТ944" Name="СПТ944 приёмо-сдаточные испытания" Description="Образец профиля проверки тепловычислителя СПТ944">
  <Param ID="ReportTemplateFile" Value="$(TECHNO)\Reports\Protocol.frx" />
  <Tests>
    <Test Class="Technolog.M4T.Flasher" Name="Прошивка" Description="Программирование ПО прибора" Enabled="True">
      <Param ID="firmwarePath" Value="$(TECHNO)\Firmware\Spt944.hex" />
    </Test>
    <Test Class="Technolog.M4T.SerialNumber" Name="Заводской номер" Description="Присвоение ID модуля, кода производителя и заводского номера" Enabled="True" />
    <Test Class="Technolog.M4T.DatabaseLoader" Name="База данных" Description="Загрузка базы данных прибора" Enabled="True">
      <Param ID="databaseFile" Value="$(TECHNO)\Databases\Spt944.xdb" />
      <Param ID="idFormat" Value="00000" />
    </Test>
    <Test Class="Technolog.M4T.Diagnostics" Name="Диагностика" Description="Диагностическая информация прибора" Enabled="True">
      <Param ID="bit_0" Value="сбой часов" />
      <Param ID="bit_2" Value="ошибка базы данных" />
      <Param ID="bit_63" Value="разряд батареи" />
    </Test>
    <Test Class="Technolog.M4T.InterfaceTest" Name="Интерфейс" Description="Проверка интерфейса RS232" Enabled="True">
      <Param ID="highSpeed" Value="9600" />
      <Param ID="iterations" Value="20" />
    </Test>
    <Test Class="Technolog.M4T.TimeMeasure" Name="Частота" Description="Измерение частоты меры F0 стенда" Enabled="True">
      <Param ID="sks_F0" Value="625" />
      <Param ID="nr_F1" Value="624.0 .. 626.0" />
    </Test>
    <Test Class="Technolog.M4T.FlashErase" Name="Форматирование FLASH" Description="Стирание архивов прибора" Enabled="True" />
    <Test Class="Technolog.M4T.SwitchCheck" Name="Ключ защиты" Description="Проверка ключа защиты данных" Enabled="True" Arg0="8227" Arg1="Защита" />
    <Test Class="Technolog.M4T.CheckSN" Name="Штрихкод" Description="Проверка штрихкодов приборов" Enabled="True" />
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
  <Hash>F9D6C54CC84D4A28853EED927CAFDE86</Hash>
</Profile>
