/*
 * Appends log lines to a file in the working directory and drops messages below a severity
 * threshold. A lock serializes writes from all threads that share one instance.
 */
using System;
using System.Text;
using System.Threading;

namespace Atlassian.Confluence.SimpleSoapProxy.Logging
{
    using System.IO;

    class FileLogger : ILogger
    {
        private const string LogFileName = "SimpleSoapProxy.log";

        private readonly string _filePath;
        private readonly object _lockObject;
        private readonly LogSeverity _logThreshold;

        public FileLogger(LogSeverity logThreshold)
        {
            _logThreshold = logThreshold;
            _lockObject = new object();
            // The path is fixed when the logger is built, so later changes to the current
            // directory do not move the log.
            _filePath = Path.Combine(Environment.CurrentDirectory, LogFileName);
        }

        internal string FilePath
        {
            get { return _filePath;  }
        }
        
        public void LogMessage(LogSeverity severity, string message)
        {
            // Relies on the enum's numeric order: with threshold Error (4), Info (2) is dropped
            // and Error is written.
            if (severity < _logThreshold)
            {
                return;
            }

            lock (_lockObject)
            {
                File.AppendAllText(_filePath, BuildLogMessage(severity, Thread.CurrentThread.Name, message));
            }
        }

        private static string BuildLogMessage(LogSeverity severity, string threadName, string message)
        {
            var builder = new StringBuilder();
            // Builds one tab-separated line: local time in general format, severity name, thread
            // name (empty for an unnamed thread), then the message.
            builder.Append(DateTime.Now.ToString("G")).Append("\t");
            builder.Append(severity.ToString()).Append("\t");
            builder.Append(threadName).Append("\t");
            builder.AppendLine(message);

            return builder.ToString();
        }
    }
}
