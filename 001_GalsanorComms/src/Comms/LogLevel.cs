namespace Galsanor.Comms
{
    /// <summary>
    /// Уровень записи в журнал соединения.
    /// </summary>
    public enum LogLevel
    {
        Info,
        Info2,
        Warning
    }
}
