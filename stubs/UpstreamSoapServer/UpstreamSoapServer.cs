// Stand-in for the remote SOAP web service that SimpleSoapProxy forwards to; the real one can't be had here.
// Usage: UpstreamSoapServer.exe <port> <user> <password>; listens on http://localhost:<port>/.
// A request without the right Basic credentials gets 401 with a Basic challenge; an authorised one gets
// 200, text/xml, one cookie and a SOAP envelope holding the request's SOAPAction, Cookie header, path and query, and body.
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;

namespace UpstreamSoapServer
{
    class Program
    {
        static void Main(string[] args)
        {
            var expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://localhost:{0}/", args[0]));
            listener.Start();
            Console.WriteLine("Listening on port " + args[0]);

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var response = context.Response;
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }

                if (request.Headers["Authorization"] != expectedAuthorization)
                {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"UpstreamSoapServer\"");
                    response.Close();
                    continue;
                }

                var envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                    + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><EchoResponse>"
                    + "<SoapAction>" + SecurityElement.Escape(request.Headers["SOAPAction"]) + "</SoapAction>"
                    + "<Cookie>" + SecurityElement.Escape(request.Headers["Cookie"]) + "</Cookie>"
                    + "<PathAndQuery>" + SecurityElement.Escape(request.Url.PathAndQuery) + "</PathAndQuery>"
                    + "<RequestBody>" + SecurityElement.Escape(body) + "</RequestBody>"
                    + "</EchoResponse></soap:Body></soap:Envelope>";
                var buffer = Encoding.UTF8.GetBytes(envelope);
                response.StatusCode = 200;
                response.ContentType = "text/xml; charset=utf-8";
                response.Cookies.Add(new Cookie("UpstreamSession", Guid.NewGuid().ToString("N")));
                response.ContentLength64 = buffer.Length;
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
            }
        }
    }
}
