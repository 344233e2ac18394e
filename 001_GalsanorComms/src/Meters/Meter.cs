namespace Galsanor.Meters
{
    /// <summary>
    /// Тип прибора учёта
    /// </summary>
    public enum Meter
    {
        SPT940,
        SPT944,
        SPG740,
        APS81,
        SPE543,
        LGK410,
        /// <summary>
        /// Другое имя ЛГК410
        /// </summary>
        SOLNELIX = LGK410,
        /// <summary>
        /// Прибор не опознан
        /// </summary>
        Undefined = -1
    }
}
