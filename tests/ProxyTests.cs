using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace Atlassian.Confluence.SimpleSoapProxy.Tests
{
    public class ProxyTests : IClassFixture<ProxyProcesses>
    {
        private readonly ProxyProcesses _processes;

        public ProxyTests(ProxyProcesses processes)
        {
            _processes = processes;
        }

        private string ProxyUrl(string pathAndQuery)
        {
            return "http://localhost:" + _processes.ProxyPort + pathAndQuery;
        }

        private Dictionary<string, string> RemoteHeaders(string password = ProxyProcesses.Password)
        {
            return new Dictionary<string, string>
            {
                { "RemoteSoapAddress", "http://localhost:" + _processes.StubPort + "/sites/a/" },
                { "RemoteSoapUser", ProxyProcesses.User },
                { "RemoteSoapPassword", password },
            };
        }

        [Fact]
        public void LogsDebugLinesOnlyWhenStartedWithTrue()
        {
            ProxyProcesses.Send("POST", ProxyUrl("/service"), null, "x").Close();
            Assert.Contains("Creating outbound request.", File.ReadAllText(_processes.ProxyLogPath));

            string quietLogPath;
            var quietPort = _processes.StartProxy(false, out quietLogPath);
            ProxyProcesses.Send("POST", "http://localhost:" + quietPort + "/service", null, "x").Close();
            var quietLog = File.ReadAllText(quietLogPath);
            Assert.Contains("\tError\t", quietLog);
            Assert.DoesNotContain("\tDebug\t", quietLog);
            Assert.DoesNotContain("\tInfo\t", quietLog);
        }

        [Fact]
        public void RootAndStatusAnswerPlainText()
        {
            using (var root = ProxyProcesses.Send("GET", ProxyUrl("/"), null, null))
            {
                Assert.Equal(HttpStatusCode.OK, root.StatusCode);
                Assert.Equal("text/plain", root.ContentType);
                Assert.Contains("please be nice to me", ProxyProcesses.ReadBody(root));
            }
            using (var status = ProxyProcesses.Send("GET", ProxyUrl("/status"), null, null))
            {
                Assert.Equal(HttpStatusCode.OK, status.StatusCode);
                Assert.Matches(@"^I'm doing OK\. This is Request Handler Thread \d+$", ProxyProcesses.ReadBody(status));
            }
        }

        [Fact]
        public void ForwardsSoapRequestAndHandsBackTheRemoteAnswer()
        {
            var headers = RemoteHeaders();
            headers["SOAPAction"] = "urn:GetList";
            headers["Content-Type"] = "text/xml; charset=utf-8";
            headers["Cookie"] = "ClientSession=abc";

            using (var response = ProxyProcesses.Send("POST", ProxyUrl("/service/Lists.asmx?op=GetList"), headers, "<GetList>tasks</GetList>"))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("text/xml; charset=utf-8", response.ContentType);
                Assert.Contains("UpstreamSession=", response.Headers["Set-Cookie"]);
                var body = ProxyProcesses.ReadBody(response);
                Assert.Contains("<SoapAction>urn:GetList</SoapAction>", body);
                Assert.Contains("<Cookie>ClientSession=abc</Cookie>", body);
                Assert.Contains("<PathAndQuery>/sites/a/service/Lists.asmx?op=GetList</PathAndQuery>", body);
                Assert.Contains("<RequestBody>&lt;GetList&gt;tasks&lt;/GetList&gt;</RequestBody>", body);
            }
        }

        [Fact]
        public void ForwardsChunkedRequestBody()
        {
            var headers = RemoteHeaders();
            headers["Transfer-Encoding"] = "chunked";

            using (var response = ProxyProcesses.Send("POST", ProxyUrl("/service"), headers, "<GetList>tasks</GetList>"))
            {
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Contains("<RequestBody>&lt;GetList&gt;tasks&lt;/GetList&gt;</RequestBody>", ProxyProcesses.ReadBody(response));
            }
        }

        [Theory]
        [InlineData("RemoteSoapAddress")]
        [InlineData("RemoteSoapUser")]
        [InlineData("RemoteSoapPassword")]
        public void MissingHeaderGives502NamingIt(string missingHeader)
        {
            var headers = RemoteHeaders();
            headers.Remove(missingHeader);

            using (var response = ProxyProcesses.Send("POST", ProxyUrl("/service"), headers, "x"))
            {
                Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
                Assert.Contains(missingHeader.ToLowerInvariant(), response.Headers["RemoteSoapError"].ToLowerInvariant());
            }
        }

        [Fact]
        public void WrongPasswordPassesOnTheRemote401()
        {
            using (var response = ProxyProcesses.Send("POST", ProxyUrl("/service"), RemoteHeaders("wrong"), "x"))
            {
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.NotNull(response.Headers["RemoteSoapError"]);
            }
        }

        [Fact]
        public void UnreachableRemoteGives502()
        {
            var headers = RemoteHeaders();
            headers["RemoteSoapAddress"] = "http://localhost:" + ProxyProcesses.FreePort() + "/";

            using (var response = ProxyProcesses.Send("POST", ProxyUrl("/service"), headers, "x"))
            {
                Assert.Equal(HttpStatusCode.BadGateway, response.StatusCode);
                Assert.NotNull(response.Headers["RemoteSoapError"]);
            }
        }

        [Theory]
        [InlineData("http://remote/root", "/a/b.asmx", "?q=1")]
        [InlineData("http://remote/root/", "a/b.asmx", "?q=1")]
        [InlineData("http://remote/root/", "/a/b.asmx", "?q=1")]
        [InlineData("http://remote/root", "a/b.asmx", "?q=1")]
        public void BuildRemoteUrlJoinsWithOneSlashAndKeepsQuery(string root, string path, string query)
        {
            Assert.Equal("http://remote/root/a/b.asmx?q=1", RequestHandler.BuildRemoteUrl(root, path, query));
        }
    }
}
