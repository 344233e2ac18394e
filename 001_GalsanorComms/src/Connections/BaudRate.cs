namespace Galsanor.Comms.Connections
{
    /// <summary>
    /// Скорость обмена; значение равно скорости в бит/с, Undefined - не задана.
    /// </summary>
    public enum BaudRate
    {
        Undefined = -1,
        b300 = 300,
        b600 = 600,
        b1200 = 1200,
        b2400 = 2400,
        b4800 = 4800,
        b9600 = 9600,
        b19200 = 19200,
        b38400 = 38400,
        b57600 = 57600,
        b115200 = 115200
    }
}
