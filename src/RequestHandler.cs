/*
 * Forwards one inbound request to an upstream SOAP server and relays the reply. HandleRequest
 * first answers the root and status paths locally; otherwise createRequest builds an
 * HttpWebRequest from the RemoteSoap headers, the request path and query, credentials, cookies and
 * SOAPAction, and the body is streamed upstream for methods other than GET and HEAD. BuildResponse
 * copies the upstream status, type, length, cookies and body back. Any failure goes to
 * sendFailureResponse, which turns it into a status code and a RemoteSoapError header.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

using Atlassian.Confluence.SimpleSoapProxy.Logging;

namespace Atlassian.Confluence.SimpleSoapProxy
{
    class RequestHandler
    {
        /// <summary>
        /// Connection data taken from the request headers; Url is already joined with the request
        /// path and query.
        /// </summary>
        private struct RemoteHostDetails
        {
            public string Url { get; set; }
            public string User { get; set; }
            public string Domain { get; set; }
            public string Password { get; set; }
        }

        /// <summary>
        /// Raised when a required header is missing; it reaches sendFailureResponse and becomes a
        /// 502 reply.
        /// </summary>
        private class InvalidRequestException : Exception
        {
            public InvalidRequestException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// HTTP 502 Bad Gateway, used when there is no upstream HTTP status to pass on.
        /// </summary>
        private const int UpstreamErrorCode = 502;
        /// <summary>
        /// Bytes per chunk when copying request and response bodies.
        /// </summary>
        private const int BufferSize = 1024;
        private const string RemoteSoapUrlHeader = "RemoteSoapAddress";
        private const string RemoteSoapUserHeader = "RemoteSoapUser";
        private const string RemoteSoapPassHeader = "RemoteSoapPassword";
        private const string RemoteSoapDomainHeader = "RemoteSoapDomain";
        private const string RemoteSoapErrorHeader = "RemoteSoapError";
        private readonly ILogger _logger;


        internal RequestHandler(ILogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Thread entry point used by Listener: the state must be the HttpListenerContext, whose
        /// request and response are wrapped in the two facades.
        /// </summary>
        public void HandleRequest(object state)
        {
            var handlerState = state as HttpListenerContext;
            HandleRequest(new HttpListenerRequestFacade(handlerState.Request), new HttpListenerResponseFacade(handlerState.Response));
        }

        /// <summary>
        /// Returns true when the request was fully answered here and must not be forwarded; paths
        /// match case-insensitively, so /Status also counts.
        /// </summary>
        private bool performSpecialHandling(IHttpListenerRequest request, IHttpListenerResponse response)
        {
            const string notARealContext = "/";
            const string statusContext = "/status";

            if (string.Equals(request.Url.AbsolutePath, notARealContext, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogMessage(LogSeverity.Info, "Handling request for root context.");
                response.ContentType = "text/plain";
                response.StatusCode = 200;
                response.StatusDescription = "OK";
                const string description = "I'm part of the SharePoint Connector for Confluence. I'm very friendly, so please be nice to me! 8^)\n Copyright © 2010 Atlassian";
                var descriptionBuffer = Encoding.UTF8.GetBytes(description);
                // The length is the UTF-8 byte count, not the string length; the © sign takes two
                // bytes, so the two differ.
                response.ContentLength64 = descriptionBuffer.Length;
                response.OutputStream.Write(descriptionBuffer, 0, descriptionBuffer.Length);
                response.Close();
                return true;
            }

            if (string.Equals(request.Url.AbsolutePath, statusContext, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogMessage(LogSeverity.Info, "Handling request for status information.");
                response.ContentType = "text/plain";
                response.StatusCode = 200;
                response.StatusDescription = "OK";
                // The thread name shows which handler answered, for example Request Handler Thread
                // 7.
                var description = "I'm doing OK. This is " + Thread.CurrentThread.Name;
                var descriptionBuffer = Encoding.UTF8.GetBytes(description);
                response.ContentLength64 = descriptionBuffer.Length;
                response.OutputStream.Write(descriptionBuffer, 0, descriptionBuffer.Length);
                response.Close();
                return true;
            }

            return false;
        }



        /// <summary>
        /// Turns an exception into a reply. A non-web error, or a web error with no HTTP reply such
        /// as a refused connection, gives 502 with the message as status description and
        /// RemoteSoapError header. An upstream HTTP error passes its status code and description
        /// through. If building the reply fails, a bare 500 is sent.
        /// </summary>
        private void sendFailureResponse(IHttpListenerResponse response, Exception exception)
        {
            _logger.LogMessage(LogSeverity.Info, "Performing Failure Handling for exception: " + exception);

            try
            {
                var webException = exception as WebException;
                if (webException == null)
                {
                    response.StatusCode = UpstreamErrorCode;
                    response.StatusDescription = exception.Message;
                    response.Headers.Add(RemoteSoapErrorHeader, exception.Message);
                    response.Close();
                    return;
                }

                var failureResponse = webException.Response as HttpWebResponse;
                if (failureResponse == null)
                {
                    response.StatusCode = UpstreamErrorCode;
                    _logger.LogMessage(LogSeverity.Debug, "WebException Message: " + webException.Message);
                    response.StatusDescription = webException.Message;
                    response.Headers.Add(RemoteSoapErrorHeader, webException.Message);
                    response.Close();
                }
                else
                {
                    response.StatusCode = (int)failureResponse.StatusCode;
                    _logger.LogMessage(LogSeverity.Debug,
                                       "Upstream Status Description: " + failureResponse.StatusDescription);
                    response.StatusDescription = failureResponse.StatusDescription;
                    response.Headers.Add(RemoteSoapErrorHeader, webException.Message);
                    // Closes the upstream error reply so its connection is released.
                    failureResponse.Close();
                    response.Close();
                }
            }
            catch (Exception loggedException)
            {
                _logger.LogMessage(LogSeverity.Error, "Failed to generate failure response: " + loggedException);
                response.StatusCode = 500;
                response.StatusDescription = "Exception";
                response.Close();
            }
        }

        /// <summary>
        /// Runs the whole exchange for one request: either a local answer, or forward and relay,
        /// with any exception turned into an error reply.
        /// </summary>
        public void HandleRequest(IHttpListenerRequest request, IHttpListenerResponse response)
        {
            try
            {
                _logger.LogMessage(LogSeverity.Info, "Handling request.");
                if (performSpecialHandling(request, response))
                {
                    return;
                }

                var remoteRequest = createRequest(request);

                // Only requests other than GET and HEAD get a body, since HttpWebRequest refuses a
                // request stream for GET and HEAD.
                if (remoteRequest.Method != "GET" && remoteRequest.Method != "HEAD")
                {
                    var upstreamRequest = remoteRequest.GetRequestStream();
                    try
                    {
                        _logger.LogMessage(LogSeverity.Info, "Buffering request content.");
                        bufferStreamToStream(request.InputStream, upstreamRequest, BufferSize);
                    }
                    finally
                    {
                        // Closing the request stream completes the upload, and it runs even if
                        // copying fails.
                        upstreamRequest.Close();
                    }
                }
                request.InputStream.Close();

                HttpWebResponse upstreamResponse = null;
                try
                {
                    _logger.LogMessage(LogSeverity.Info, "Getting response from SharePoint.");
                    // GetResponse throws WebException for error statuses such as 404 or 500, so
                    // those are answered through sendFailureResponse here and upstreamResponse
                    // stays null.
                    upstreamResponse = (HttpWebResponse)remoteRequest.GetResponse();
                }
                catch (WebException ex)
                {
                    _logger.LogMessage(LogSeverity.Error, "Error in response: " + ex);
                    sendFailureResponse(response, ex);
                }

                if (upstreamResponse == null)
                {
                    return;
                }

                BuildResponse(response, upstreamResponse);
            }
            catch (Exception ex)
            {
                // Catches everything else, including InvalidRequestException from missing headers
                // and errors while copying bodies.
                sendFailureResponse(response, ex);
            }
        }

        /// <summary>
        /// Builds the upstream request from the inbound one and throws InvalidRequestException when
        /// a required header is missing.
        /// </summary>
        private HttpWebRequest createRequest(IHttpListenerRequest inRequest)
        {
            _logger.LogMessage(LogSeverity.Debug, "Creating outbound request.");
            var details = ExtractRemoteSoapDetails(inRequest);
                 
            var outRequest = (HttpWebRequest) WebRequest.Create(details.Url);
            
            // Domain is optional: without it the credential carries only user and password.
            outRequest.Credentials = string.IsNullOrEmpty(details.Domain)
                                         ? new NetworkCredential(details.User, details.Password)
                                         : new NetworkCredential(details.User, details.Password, details.Domain);

            outRequest.Accept = "*/*";
            // The listener reports -1 when the length is unknown, so only a positive length is
            // copied; a zero or unknown length is left unset.
            if (inRequest.ContentLength64 > 0)
            {
                outRequest.ContentLength = inRequest.ContentLength64;
            }
            outRequest.ContentType = inRequest.ContentType;
            outRequest.Method = inRequest.HttpMethod;
            // SOAPAction is the only inbound header forwarded; the RemoteSoap headers and all
            // others are not copied.
            outRequest.Headers.Add("SOAPAction", inRequest.Headers["SOAPAction"]);
            outRequest.KeepAlive = true;
            outRequest.ProtocolVersion = inRequest.ProtocolVersion;

            if (inRequest.Cookies != null && inRequest.Cookies.Count > 0)
            {
                if (outRequest.CookieContainer == null)
                {
                    outRequest.CookieContainer = new CookieContainer();
                }
                // The cookies are registered against the upstream URI so they are sent with this
                // request.
                outRequest.CookieContainer.Add(outRequest.RequestUri, inRequest.Cookies);
            }

            return outRequest;
        }

        public static string BuildRemoteUrl(string rootRemoteUrl, string requestAbsolutePath, string requestQuery)
        {
            var urlBuilder = new UriBuilder(rootRemoteUrl);
            urlBuilder.Path = urlBuilder.Path.TrimEnd('/') + "/" + requestAbsolutePath.TrimStart('/');
            urlBuilder.Query = requestQuery.TrimStart('?');

            return urlBuilder.Uri.ToString();
        }

        /// <summary>
        /// RemoteSoapAddress, RemoteSoapUser and RemoteSoapPassword are each required, so null or
        /// empty throws InvalidRequestException; RemoteSoapDomain may be absent.
        /// </summary>
        private RemoteHostDetails ExtractRemoteSoapDetails(IHttpListenerRequest request)
        {
            // Get remote URL
            var rootRemoteUrl = request.Headers.Get(RemoteSoapUrlHeader);
            if (string.IsNullOrEmpty(rootRemoteUrl))
            {
                _logger.LogMessage(LogSeverity.Error, "RemoteSoapAddress Header was not specified.");
                throw new InvalidRequestException("RemoteSoapAddress Header was not specified");
            }

            string url = BuildRemoteUrl(rootRemoteUrl, request.Url.AbsolutePath, request.Url.Query);

            _logger.LogMessage(LogSeverity.Info, "Connecting to " + url);

            // Get remote user
            var username = request.Headers.Get(RemoteSoapUserHeader);
            if (string.IsNullOrEmpty(username))
            {
                _logger.LogMessage(LogSeverity.Error, "RemoteSoapUser Header was not specified.");
                throw new InvalidRequestException("RemoteSoapUser Header was not specified");
            }

            _logger.LogMessage(LogSeverity.Info, "Username: " + username);

            // Get remote user's domain
            var domain = request.Headers.Get(RemoteSoapDomainHeader);

            _logger.LogMessage(LogSeverity.Info, "Domain: " + domain);

            // Get remote user's password

            var password = request.Headers.Get(RemoteSoapPassHeader);
            if (string.IsNullOrEmpty(password))
            {
                _logger.LogMessage(LogSeverity.Error, "RemoteSoapPassword Header was not specified.");
                throw new InvalidRequestException("RemoteSOapPassword Header was not specified");
            }

            return new RemoteHostDetails()
                       {
                           Url = url,
                           Domain = domain,
                           User = username,
                           Password = password,
                       };
        }

        /// <summary>
        /// Copies until Read returns 0, writing only the bytes read each time: 2500 bytes with a
        /// 1024-byte buffer are written as 1024, 1024 and 452. Neither stream is closed here.
        /// </summary>
        private void bufferStreamToStream(Stream inStream, Stream outStream, int bufferSize)
        {
            var buffer = new byte[bufferSize];
            var bytesRead = inStream.Read(buffer, 0, buffer.Length);
            while (bytesRead > 0)
            {
                outStream.Write(buffer, 0, bytesRead);
                bytesRead = inStream.Read(buffer, 0, buffer.Length);
            }
        }

        /// <summary>
        /// Copies the upstream reply onto the listener response. Status, length, type and cookies
        /// are set before the body is written, since the response headers go out with the first
        /// body bytes.
        /// </summary>
        private void BuildResponse(IHttpListenerResponse outResponse, HttpWebResponse inResponse)
        {
            const string messageFormat = "Response from SharePoint... Content-Length: {0}; Content-Type: {1}; Cookie-Count: {2}, Protocol-Version: {3}, HTTP-Status: {4}, HTTP-Status-Description: {5}";
                        
            var logMessage = string.Format(messageFormat, 
                inResponse.ContentLength,
                inResponse.ContentType,
                inResponse.Cookies != null ? inResponse.Cookies.Count : 0,
                inResponse.ProtocolVersion,
                inResponse.StatusCode,
                inResponse.StatusDescription);

            _logger.LogMessage(LogSeverity.Debug, logMessage);

            // ContentLength is -1 when upstream sent none, and then no length is set on the
            // outgoing response.
            if (inResponse.ContentLength >= 0)
            {
                outResponse.ContentLength64 = inResponse.ContentLength;
            }
               
            outResponse.ContentType =  inResponse.ContentType;
            if(inResponse.Cookies != null && inResponse.Cookies.Count > 0)
            {
                outResponse.Cookies.Add(inResponse.Cookies);
            }
            outResponse.ProtocolVersion = inResponse.ProtocolVersion;
            outResponse.StatusCode = (int) inResponse.StatusCode;
            outResponse.StatusDescription = inResponse.StatusDescription;

            Stream upstreamResponse = null;
            try
            {
                upstreamResponse = inResponse.GetResponseStream();
                bufferStreamToStream(upstreamResponse, outResponse.OutputStream, BufferSize);
                // Closing the output stream ends the reply to the client.
                outResponse.OutputStream.Close();
            }
            finally
            {
                // Null when GetResponseStream threw; otherwise the upstream stream is closed even
                // if relaying failed.
                if (upstreamResponse != null)
                {
                    upstreamResponse.Close();
                }
            }
        }
   
   
    }
}
