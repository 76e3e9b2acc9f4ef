/*
 * Accepts HTTP requests on a localhost port and gives each one to a new RequestHandler on its own
 * thread. StartListening must run before EnterProcessLoop, which starts a dedicated loop thread
 * and blocks the caller until that thread ends. Stop closes the listener and aborts the loop
 * thread if one was started. A failure after a request is accepted gets a 500 reply; a failure
 * while waiting for a request is rethrown wrapped, which ends the loop thread.
 */
using System;
using System.Net;
using System.Threading;

using Atlassian.Confluence.SimpleSoapProxy.Logging;

namespace Atlassian.Confluence.SimpleSoapProxy
{
    class Listener
    {
        private HttpListener _listener;
        private Thread _listenerThread;
	    private ILogger _logger;
	    /// <summary>
	    /// Counts accepted requests only to number handler threads; StartListening resets it.
	    /// </summary>
	    private long _handledCount;
        
        public Listener(ILogger logger)
        {
            _logger = logger;
        }

        public void StartListening(int listenPort)
        {
	        _handledCount = 0;

            _listener = new HttpListener();
            _listener.AuthenticationSchemes = AuthenticationSchemes.Anonymous;
            _listener.Prefixes.Clear();
            _listener.Prefixes.Add(string.Format("http://localhost:{0}/", listenPort));
            _listener.Start();
        }

        
        public void EnterProcessLoop()
        {
            _listenerThread = new Thread(processLoop);
            _listenerThread.Name = "Listener Thread";
            _listenerThread.Start();
            _listenerThread.Join();
        }

        public void Stop()
        {
            _listener.Close();
            _listener = null;
            if (_listenerThread != null)
            {
                _listenerThread.Abort();
            }
        }


        private void processLoop()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = null;
                    try
                    {
                        context = _listener.GetContext();
                        _logger.LogMessage(LogSeverity.Info, "Received new request");
                        var handler = new RequestHandler(_logger);
                        var requestHandlerThread = new Thread(handler.HandleRequest);
                        // Wraps the counter before it overflows: at long.MaxValue it goes to 0 and
                        // then to 1 below, so thread names restart at 1.
                        if (_handledCount == long.MaxValue)
                        {
                            _handledCount = 0;
                        }
                        _handledCount ++;
                        requestHandlerThread.Name = "Request Handler Thread " + _handledCount;
                        // The context is passed as the thread's state, and
                        // RequestHandler.HandleRequest(object) casts it back.
                        requestHandlerThread.Start(context);
                    }
                    catch (ThreadAbortException aborted)
                    {
                        Console.WriteLine(aborted.Message);
                        break;
                    }
						
                    catch(Exception exception)
                    {
                        if (context != null)
                        {
                            context.Response.StatusCode = 500;
                            context.Response.StatusDescription = exception.Message;
                            context.Response.Close();
                        }
                        else
                        {
                            // Without a context there is no client to answer, so the error leaves
                            // the loop thread unhandled and reaches the process-wide exception
                            // handler.
                            throw new ApplicationException("Exception occurred; HTTPListener needs to be restarted.", exception);
                        }                        
                    }
                }
            }

            catch(ThreadAbortException aborted)
            {
                Console.WriteLine(aborted.Message);
            }
        }
    }
}
