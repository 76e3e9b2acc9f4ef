/*
 * Puts the response members the proxy writes behind an interface, like the request facade, so
 * handling code can set status, headers, cookies and body without depending on the concrete
 * listener response. Each property get and set passes straight through to the one wrapped
 * response.
 */
using System;
using System.IO;
using System.Net;

namespace Atlassian.Confluence.SimpleSoapProxy
{
    /// <summary>
    /// Writable view of an outbound response; status, headers and length belong before anything is
    /// written to OutputStream, because the listener sends headers with the first body bytes.
    /// </summary>
    public interface IHttpListenerResponse
    {
        string ContentType { get; set; }
        int StatusCode { get; set; }
        string StatusDescription { get; set; }
        long ContentLength64 { get; set; }
        Stream OutputStream { get; }
        WebHeaderCollection Headers { get; set; }
        Version ProtocolVersion { get; set; }
        CookieCollection Cookies { get; set; }
        void Close();
    }

    class HttpListenerResponseFacade : IHttpListenerResponse
    {
        private readonly HttpListenerResponse _realResponse;

        public HttpListenerResponseFacade(HttpListenerResponse realResponse)
        {
            _realResponse = realResponse;
        }

        public string ContentType
        {
            get { return _realResponse.ContentType; }
            set { _realResponse.ContentType = value; }
        }

        public int StatusCode
        {
            get { return _realResponse.StatusCode; }
            set { _realResponse.StatusCode = value; }
        }

        public string StatusDescription
        {
            get { return _realResponse.StatusDescription; }
            set { _realResponse.StatusDescription = value; }
        }

        public long ContentLength64
        {
            get { return _realResponse.ContentLength64; }
            set { _realResponse.ContentLength64 = value; }
        }

        /// <summary>
        /// Read-only: the body stream belongs to the wrapped response, and handlers finish the
        /// reply by closing it or by calling Close.
        /// </summary>
        public Stream OutputStream
        {
            get { return _realResponse.OutputStream;  }
        }

        public WebHeaderCollection Headers
        {
            get { return _realResponse.Headers;  }
            set { _realResponse.Headers = value; }
        }

        public Version ProtocolVersion
        {
            get { return _realResponse.ProtocolVersion; }
            set { _realResponse.ProtocolVersion = value; }
        }

        public CookieCollection Cookies
        {
            get { return _realResponse.Cookies;  }
            set { _realResponse.Cookies = value; }
        }

        /// <summary>
        /// Ends the reply by closing the wrapped response, so status and header changes must come
        /// before this call.
        /// </summary>
        public void Close()
        {
            _realResponse.Close();
        }
    }
}
