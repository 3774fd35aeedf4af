// Stand-in for the host SDK's logging: a log that writes to standard error.

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    /// <summary>
    /// Log of a plug-in. Each call returns the log, so calls chain.
    /// </summary>
    public interface IDtpLog
    {
        IDtpLog Verbose(string message);
        IDtpLog Debug(string message);
        IDtpLog Debug(Exception exception, string message);
        IDtpLog Info(string message);
        IDtpLog Error(string message);
    }

    /// <summary>
    /// Writes each entry, with the log's id and level, to standard error.
    /// </summary>
    public class DtpLog : IDtpLog
    {
        private readonly string _logId;

        public DtpLog(string logId)
        {
            _logId = logId;
        }

        public IDtpLog Verbose(string message) => Write(nameof(Verbose), message);
        public IDtpLog Debug(string message) => Write(nameof(Debug), message);
        public IDtpLog Debug(Exception exception, string message) => Write(nameof(Debug), $"{message}: {exception}");
        public IDtpLog Info(string message) => Write(nameof(Info), message);
        public IDtpLog Error(string message) => Write(nameof(Error), message);

        private IDtpLog Write(string level, string message)
        {
            Console.Error.WriteLine($"[{_logId}] {level}: {message}");
            return this;
        }
    }

    /// <summary>
    /// Base class of the SDK's helpers that write to a log.
    /// </summary>
    public class DebugExProperty
    {
        protected DebugExProperty(IDtpLog log)
        {
            Log = log;
        }

        protected IDtpLog Log { get; }
    }
}
