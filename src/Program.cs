/*
 * Entry point: starts the parent-exit watch, reads the port and debug flag from the arguments,
 * then blocks the main thread while the listener runs. An unhandled exception stops the listener
 * and starts a new logger and listener, up to five restarts, after which the process exits.
 */
using System;
using Atlassian.Confluence.SimpleSoapProxy.Logging;

namespace Atlassian.Confluence.SimpleSoapProxy
{
    class Program
    {
        private static int _listenPort = DefaultListenPort;
        private static LogSeverity _logSeverity = DefaultLogSeverity;
        private static Listener _listener;
        private static ILogger _logger;
        private static int _retries;
        private const int DefaultListenPort = 56000;
        private const int MaxRetries = 5;
        private const LogSeverity DefaultLogSeverity = LogSeverity.Error;
        
        static void Main(string[] args)
        {
            var parentListener = new ParentListener();
            parentListener.ListenForParentExit();

            // The first argument is the port, falling back to 56000 when it is not an integer; a
            // second argument equal to true in any case lowers logging to Debug. For example,
            // "8080 TRUE" listens on 8080 with Debug logging.
            if (args != null && args.Length > 0)
            {
                var portString = args[0];
                if (!int.TryParse(portString, out _listenPort))
                {
                    _listenPort = DefaultListenPort;
                }

                if (args.Length > 1)
                {
                    if (string.Equals(bool.TrueString, args[1], StringComparison.OrdinalIgnoreCase))
                    {
                        _logSeverity = LogSeverity.Debug;
                    }
                }
            }

            // Registered before the listener starts, so failures that escape the loop thread reach
            // the restart logic.
            AppDomain.CurrentDomain.UnhandledException += exceptionHandler;
            startListener();
        }

        private static void startListener()
        {
            _logger = new FileLogger(_logSeverity);
            _logger.LogMessage(LogSeverity.Info, "Initialising Listener.");

            _listener = new Listener(_logger);
            _listener.StartListening(_listenPort);

            _listener.EnterProcessLoop();
        }

        private static void exceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            // _retries starts at 0 and rises once per restart, so the first five failures restart
            // and the sixth ends the process.
            if (_retries >= MaxRetries)
            {
                _logger.LogMessage(LogSeverity.Error, "Shutting down because maximum retries exceeded.");
                Environment.Exit(30);
                return;
            }

            _retries++;

            try
            {
                _listener.Stop();
            }

            catch(Exception ex)
            {
                _logger.LogMessage(LogSeverity.Error, ex.ToString());
            }

            startListener();
        }
    }
}
