/*
 * Abstract serial channel on top of Connection that adds baud rate and byte-format control;
 * Protocol.AutodetectSPT sets BaudRate through it before a handshake when the requested rate isn't
 * Undefined.
 */
namespace Galsanor.Comms.Connections
{
    /// <summary>
    /// Последовательный канал, у которого можно менять скорость и формат байта.
    /// </summary>
    public abstract class SerialConnection : Connection
    {
        /// <summary>
        /// Takes readTimeout before address, the reverse of Connection's constructor order, and
        /// passes them on in Connection's order.
        /// </summary>
        protected SerialConnection(int readTimeout, string address)
            : base(address, readTimeout)
        {
        }

        public virtual bool CanChangeBaudrate
        {
            get { return true; }
        }

        public abstract BaudRate BaudRate { get; set; }

        public abstract void SetStopBits(StopBits stopBits);

        public abstract void SetParams(BaudRate baudRate, int dataBits, StopBits stopBits, Parity parity);
    }
}
