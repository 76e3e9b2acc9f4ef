/*
 * Logging contract, with severities numbered in rising order so loggers can filter by comparison.
 */
namespace Atlassian.Confluence.SimpleSoapProxy.Logging
{
    interface ILogger
    {
        void LogMessage(LogSeverity severity, string message);
    }

    enum LogSeverity
    {
        Debug = 1,
        Info = 2,
        Warn = 3,
        Error = 4
    }
}
