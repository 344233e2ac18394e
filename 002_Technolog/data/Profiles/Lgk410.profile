<?xml version="1.0" encoding="utf-8"?>
<Profile Platform="Technolog" TargetDevice="ЛГК410" Name="ЛГК410 настройка" Description="Образец профиля настройки расходомеров ЛГК410 на линии стенда">
  <Param ID="ReportTemplateFile" Value="$(TECHNO)\Reports\Protocol.frx" />
  <Tests>
    <Test Class="Technolog.Solnelix.Flasher" Name="Прошивка" Description="Программирование ПО расходомера" Enabled="True">
      <Param ID="firmwarePath" Value="$(TECHNO)\Firmware\Lgk410.hex" />
    </Test>
    <Test Class="Technolog.Solnelix.Identification" Name="Идентификация" Description="Расходомеры на линии" Enabled="True" />
    <Test Class="Technolog.Solnelix.ReadCoeffs" Name="Коэффициенты линии" Description="Коэффициенты всех расходомеров линии" Enabled="True" Arg0="MultiDevice" />
    <Test Class="Technolog.Solnelix.ReadCoeffs" Name="Коэффициенты прибора" Description="Коэффициенты одного расходомера" Enabled="True" Arg0="SingleDevice" />
    <Test Class="Technolog.Solnelix.UpperLimit" Name="Верхний предел" Description="Ввод Gв и зависящих от него параметров" Enabled="True" />
    <Test Class="Technolog.Solnelix.DMCal" Name="Измерение расхода" Description="Расход и погрешность по эталону" Enabled="True" Arg0="DirectMeasure">
      <Param ID="Kst" Value="2" />
      <Param ID="Qgr" Value="6" />
      <Param ID="Cv" Value="10" />
      <Param ID="Cn" Value="1" />
      <Param ID="autoC" Value="False" />
    </Test>
    <Test Class="Technolog.Solnelix.DMCal" Name="Юстировка" Description="Юстировка по эталонному расходу" Enabled="True" Arg0="Calibration">
      <Param ID="Kst" Value="2" />
      <Param ID="Qgr" Value="6" />
      <Param ID="Cv" Value="10" />
      <Param ID="Cn" Value="1" />
      <Param ID="autoC" Value="False" />
    </Test>
    <Test Class="Technolog.Solnelix.CorrZ" Name="Корректировка нуля" Description="Коррекция Z по среднему K" Enabled="True" />
    <Test Class="Technolog.M4T.Diagnostics" Name="Диагностика" Description="Диагностика расходомера" Enabled="True">
      <Param ID="bit_0" Value="обрыв катушки" />
      <Param ID="bit_1" Value="пустая труба" />
      <Param ID="bit_2" Value="ошибка памяти" />
    </Test>
    <Test Class="Technolog.Solnelix.ResetTotals" Name="Сброс счётчиков" Description="Сброс итогов расходомера" Enabled="True" />
    <Test Class="Technolog.Solnelix.DOut23" Name="Цифровые выходы" Description="Проверка цифровых выходов 2 и 3 на стенде СКС-6" Enabled="True" />
    <Test Class="Technolog.Solnelix.PrintCoeffs" Name="Этикетки" Description="Пломбирование и этикетки" Enabled="True">
      <Param ID="labelTemplateFile" Value="$(TECHNO)\Labels\Lgk410Coeffs.txt" />
      <Param ID="licenseeCode" Value="1" />
      <Param ID="rsaPrivateKeyFile" Value="$(TECHNO)\Keys\Lgk410Licensee1.xml" />
    </Test>
    <Test Class="Technolog.Solnelix.CheckCoeffs" Name="Проверка этикетки" Description="Этикетка против подписи и прибора" Enabled="True">
      <Param ID="rsaPubFile" Value="$(TECHNO)\Keys\Lgk410.xkeys" />
    </Test>
    <Test Class="Technolog.Solnelix.CheckSN" Name="Штрихкод" Description="Проверка штрихкодов расходомеров" Enabled="True" />
    <Test Class="Technolog.Solnelix.Probing" Name="Зондирование" Description="Не реализовано" Enabled="False" />
  </Tests>
  <Hash>613184E5B87F717F97F43D4985E6675D</Hash>
</Profile>
