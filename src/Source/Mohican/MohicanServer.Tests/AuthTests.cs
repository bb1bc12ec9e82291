using System.IO;
using Xunit;

namespace MohicanServer.Tests
{
    /// <summary>
    /// Basic authentication for directories that hold !auth.conf (the test server's /dir holds user:password)
    /// </summary>
    public class AuthTests
    {
        private const string UserPassword = "Authorization: Basic dXNlcjpwYXNzd29yZA==\r\n";

        [Fact]
        public void ProtectedFilesNeedCredentials()
        {
            using(TestServer server = new TestServer())
            {
                string body;
                foreach(string file in new string[] { "/dir/a.txt", "/dir/sub/b.txt" })
                {
                    string head = server.Ask("GET " + file + " HTTP/1.1\r\nHost: t\r\n\r\n", out body);
                    Assert.StartsWith("HTTP/1.1 401 Unauthorized", head);
                    Assert.Contains("WWW-Authenticate: Basic realm=\"Mohican\"", head);
                    Assert.StartsWith("HTTP/1.1 200 OK", server.Ask("GET " + file + " HTTP/1.1\r\nHost: t\r\n" + UserPassword + "\r\n", out body));
                }
            }
        }

        [Fact]
        public void RefusalsAndUnprotectedFiles()
        {
            using(TestServer server = new TestServer())
            {
                string body;
                Assert.StartsWith("HTTP/1.1 401", server.Ask("GET /dir/a.txt HTTP/1.1\r\nHost: t\r\nAuthorization: Basic dXNlcjp3cm9uZw==\r\n\r\n", out body));
                Assert.StartsWith("HTTP/1.1 401", server.Ask("GET /dir/a.txt HTTP/1.1\r\nHost: t\r\nAuthorization: Basic not-base64\r\n\r\n", out body));
                Assert.StartsWith("HTTP/1.1 401", server.Ask("GET /dir/ HTTP/1.1\r\nHost: t\r\n\r\n", out body));
                Assert.StartsWith("HTTP/1.1 404", server.Ask("GET /dir/!auth.conf HTTP/1.1\r\nHost: t\r\n" + UserPassword + "\r\n", out body));
                Assert.StartsWith("HTTP/1.1 200 OK", server.Ask("GET /page.html HTTP/1.1\r\nHost: t\r\n\r\n", out body));

                // the nearest !auth.conf decides, whatever the case of its name
                File.WriteAllText(server.Folder + "wwwroot/dir/sub/!Auth.conf", "other:secret\n");
                Assert.StartsWith("HTTP/1.1 401", server.Ask("GET /dir/sub/b.txt HTTP/1.1\r\nHost: t\r\n" + UserPassword + "\r\n", out body));
            }
        }
    }
}
