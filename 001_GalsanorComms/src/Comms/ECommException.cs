using System;
using System.ComponentModel;
using Galsanor.Utils;

namespace Galsanor.Comms
{
    /// <summary>
    /// Насколько серьёзна ошибка связи: от той, что проходит при повторе, до неустранимой.
    /// </summary>
    public enum ExcSeverity
    {
        Minor,
        Transient,
        Suspicious,
        Hard,
        Critical,
        Fatal
    }

    public enum CommError
    {
        [Description("ошибка связи")]
        None,
        [Description("нет ответа (истёк таймаут чтения)")]
        TimeoutRead,
        [Description("истёк таймаут")]
        TimeoutError,
        [Description("не удалось открыть соединение")]
        OpenFail,
        [Description("ошибка сервера Radius")]
        RadiusError
    }

    /// <summary>
    /// Ошибка связи; без текста сообщением служит описание CommError.
    /// </summary>
    public class ECommException : Exception
    {
        public ExcSeverity Severity { get; }
        public CommError Error { get; }
        /// <summary>
        /// Подробности: протокол модема или стек вызовов.
        /// </summary>
        public string Details { get; }

        public ECommException(ExcSeverity severity, CommError error, string message = null, string details = null)
            : base(message ?? error.GetDescription())
        {
            Severity = severity;
            Error = error;
            Details = details;
        }
    }
}
