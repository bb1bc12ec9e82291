using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using MohicanCore;
using Xunit;

namespace MohicanServer.Tests
{
    /// <summary>
    /// Requests and responses through the running server, and the parser's refusals
    /// </summary>
    public class RequestTests
    {
        [Fact]
        public void GetServesFilesByteForByte()
        {
            using(TestServer server = new TestServer())
            using(Socket s = server.Connect())
            {
                byte[] body;
                string head = TestServer.Ask(s, "GET /page.html HTTP/1.1\r\nHost: t\r\n\r\n", out body);
                Assert.StartsWith("HTTP/1.1 200 OK", head);
                Assert.Contains("Content-type: text/html", head);
                Assert.Equal("<HTML>page</HTML>", Encoding.ASCII.GetString(body));

                head = TestServer.Ask(s, "GET /image.png HTTP/1.1\r\nHost: t\r\n\r\n", out body);
                Assert.Contains("Content-type: image/png", head);
                Assert.Equal(server.Png, body);
            }
        }

        [Fact]
        public void HeadSendsHeaderOnly()
        {
            using(TestServer server = new TestServer())
            using(Socket s = server.Connect())
            {
                byte[] body;
                Assert.StartsWith("HTTP/1.1 404 Not Found", TestServer.Ask(s, "HEAD /none.html HTTP/1.1\r\nHost: t\r\n\r\n", out body));
                string head = TestServer.Ask(s, "HEAD /page.html HTTP/1.0\r\n\r\n", out body);
                Assert.StartsWith("HTTP/1.0 200 OK", head);
                Assert.Contains("Content-type: text/html", head);
                Assert.True(TestServer.Closed(s));
                string none;
                Assert.Contains("Content-type: text/html", server.Ask("HEAD / HTTP/1.1\r\nHost: t\r\n\r\n", out none));
                Assert.StartsWith("HTTP/1.1 301 Moved Permanently", server.Ask("HEAD /dir HTTP/1.1\r\nHost: t\r\n\r\n", out none));
            }
        }

        [Fact]
        public void PostBodyIsReadAndConnectionKept()
        {
            using(TestServer server = new TestServer())
            using(Socket s = server.Connect())
            {
                byte[] body;
                Assert.StartsWith("HTTP/1.1 200 OK", TestServer.Ask(s, "POST /page.html HTTP/1.1\r\nHost: t\r\nContent-Length: 7\r\n\r\nname=me", out body));
                Assert.StartsWith("HTTP/1.1 200 OK", TestServer.Ask(s, "GET /page.html HTTP/1.1\r\nHost: t\r\n\r\n", out body));
            }
        }

        [Fact]
        public void DirectoryIsListedOrRedirected()
        {
            using(TestServer server = new TestServer())
            {
                string body;
                string head = server.Ask("GET /dir/ HTTP/1.1\r\nHost: t\r\nAuthorization: Basic dXNlcjpwYXNzd29yZA==\r\n\r\n", out body);
                Assert.StartsWith("HTTP/1.1 200 OK", head);
                Assert.Contains("<a href=\"/\">Parent directory</a>", body);
                Assert.Contains(">sub</a></td><td>", body);
                string date = File.GetLastWriteTime(server.Folder + "wwwroot/dir/a.txt").ToShortDateString();
                Assert.Contains(">a.txt</a></td><td>" + date + "</td><td>6</td>", body);
                Assert.DoesNotContain("auth.conf", body);

                head = server.Ask("GET /dir HTTP/1.1\r\nHost: t\r\n\r\n", out body);
                Assert.StartsWith("HTTP/1.1 301 Moved Permanently", head);
                Assert.Contains("Location: http://t/dir/", head);
            }
        }

        [Fact]
        public void MissingFileAndUnlistedDirectoryAnswer404()
        {
            using(TestServer server = new TestServer("DirectoryListing = false\n"))
            {
                string body;
                Assert.StartsWith("HTTP/1.1 404 Not Found", server.Ask("GET /missing.html HTTP/1.1\r\nHost: t\r\n\r\n", out body));
                Assert.StartsWith("HTTP/1.1 404 Not Found", server.Ask("GET / HTTP/1.1\r\nHost: t\r\n\r\n", out body));
                Assert.StartsWith("HTTP/1.1 404 Not Found", server.Ask("HEAD / HTTP/1.1\r\nHost: t\r\n\r\n", out body));
            }
        }

        [Fact]
        public void BadRequestAnswers400AndCloses()
        {
            using(TestServer server = new TestServer())
            using(Socket s = server.Connect())
            {
                byte[] body;
                Assert.StartsWith("HTTP/1.1 400 Bad Request", TestServer.Ask(s, "PUT /page.html HTTP/1.1\r\nHost: t\r\n\r\n", out body));
                Assert.True(TestServer.Closed(s));
            }
        }

        [Fact]
        public void ParserRefusesBadRequests()
        {
            foreach(string request in new string[] {
                "garbage",
                "PUT /page.html HTTP/1.1\r\nHost: t",
                "GET /page.html HTTP/2.0\r\nHost: t",
                "GET /page.html HTTP/1.1",
                "GET /../secret HTTP/1.0",
                "GET page.html HTTP/1.0",
                "GET /page.html HTTP/1.0\r\nno header line",
                "GET /page.html HTTP/1.0\r\nContent-Length: many",
                "GET /page.html HTTP/1.0\r\nConnection: upgrade",
                "GET /page.html HTTP/1.0\r\nAuthorization: Basic a b" })
            {
                Assert.False(new RequestParser(1).ParseRequest(request), request);
            }
        }

        [Fact]
        public void ConnectionClosesAfterHttp10AndWhenIdle()
        {
            using(TestServer server = new TestServer())
            {
                byte[] body;
                using(Socket s = server.Connect())
                {
                    Assert.StartsWith("HTTP/1.0 200 OK", TestServer.Ask(s, "GET /page.html HTTP/1.0\r\n\r\n", out body));
                    Assert.True(TestServer.Closed(s));
                }
                using(Socket s = server.Connect())
                {
                    DateTime start = DateTime.Now;
                    Assert.True(TestServer.Closed(s));
                    Assert.True(DateTime.Now - start > TimeSpan.FromMilliseconds(900));
                }
            }
        }
    }
}
