/*
 * Puts the request members the proxy reads behind an interface, so request handling can be driven
 * by the real listener request or by another implementation. The facade holds one wrapped request
 * and passes each property read straight through to it.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;

namespace Atlassian.Confluence.SimpleSoapProxy
{
    /// <summary>
    /// Read-only view of an inbound request: the URL, method, headers, protocol version, cookies,
    /// body length, type and stream that forwarding needs.
    /// </summary>
    public interface IHttpListenerRequest
    {
        Uri Url { get; }
        long ContentLength64 { get; }
        string ContentType { get; }
        string HttpMethod { get; }
        NameValueCollection Headers { get; }
        Version ProtocolVersion { get; }
        CookieCollection Cookies { get; }
        Stream InputStream { get; }
    }

    class HttpListenerRequestFacade : IHttpListenerRequest
    {
        private readonly HttpListenerRequest _realRequest;

        /// <summary>
        /// Stores the request as given, and each property reads from it on every call, so values
        /// are those of the live request.
        /// </summary>
        public HttpListenerRequestFacade(HttpListenerRequest realRequest)
        {
            _realRequest = realRequest;
        }

        public Uri Url
        {
            get { return _realRequest.Url;  }
        }

        public long ContentLength64
        {
            get { return _realRequest.ContentLength64; }
        }

        public string ContentType
        {
            get { return _realRequest.ContentType; }
        }

        public string HttpMethod
        {
            get { return _realRequest.HttpMethod; }
        }

        public NameValueCollection Headers
        {
            get { return _realRequest.Headers; }
        }

        public Version ProtocolVersion
        {
            get { return _realRequest.ProtocolVersion; }
        }

        public CookieCollection Cookies
        {
            get { return _realRequest.Cookies; }
        }

        public Stream InputStream
        {
            get { return _realRequest.InputStream; }
        }

    }
}
