namespace LoggerInterface
{
    using System;

    /// <summary>
    /// The logger that AadUtils writes every step to. The library implements none: its caller
    /// hands one to AadUtils.Initialize.
    /// </summary>
    public interface ILoggerInterface
    {
        void Log(Severity severity, Guid correlationId, string message);
    }

    public enum Severity
    {
        Debug,
    }
}
