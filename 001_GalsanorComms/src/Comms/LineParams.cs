namespace Galsanor.Comms
{
    /// <summary>
    /// Число стоповых битов; значения - коды Win32 (WinPort пишет их в DCB как есть).
    /// </summary>
    public enum StopBits
    {
        One = 0,
        OnePointFive = 1,
        Two = 2
    }

    /// <summary>
    /// Контроль чётности; значения - коды Win32 (WinPort пишет их в DCB как есть).
    /// </summary>
    public enum Parity
    {
        None = 0,
        Odd = 1,
        Even = 2,
        Mark = 3,
        Space = 4
    }
}
