using System;
using System.IO;
using System.Net.Sockets;
using MohicanCommon;
using MohicanCore;
using Xunit;

namespace MohicanServer.Tests
{
    /// <summary>
    /// Start and stop, settings and the load balancer
    /// </summary>
    public class ServerTests
    {
        [Fact]
        public void StartServesAndStopIsLogged()
        {
            string log;
            using(TestServer server = new TestServer())
            {
                string body;
                Assert.StartsWith("HTTP/1.1 200 OK", server.Ask("GET /page.html HTTP/1.1\r\nHost: t\r\n\r\n", out body));
                log = server.Folder + "mohican.log";
            }
            string text = File.ReadAllText(log);
            Assert.Contains("Initializing Dispatcher...", text);
            Assert.Contains("Starting Worker Threads...", text);
            Assert.Contains("Request: GET /page.html HTTP/1.1", text);
            Assert.Contains("All server threads stopped.", text);
            Assert.Contains("Main listening thread stopped", text);
        }

        [Fact]
        public void LoadBalancerStartsWorkerWhenAllAreBusy()
        {
            using(TestServer server = new TestServer("MinimumRunningServerThreads = 1\nReceiveTimeOutInMilliSeconds = 30000\n"))
            using(Socket idle = server.Connect())
            {
                byte[] first;
                string body;
                Assert.StartsWith("HTTP/1.1 200 OK", TestServer.Ask(idle, "GET /page.html HTTP/1.1\r\nHost: t\r\n\r\n", out first));
                // the only worker waits on the idle keep-alive connection: a new one must answer this
                Assert.StartsWith("HTTP/1.1 200 OK", server.Ask("GET /page.html HTTP/1.1\r\nHost: t\r\n\r\n", out body));
            }
        }

        [Fact]
        public void ReadConfigFileRefusesMissingOrBrokenFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), "mohican-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(folder);
            Configuration.ServiceDirectory = folder;
            Assert.False(Configuration.ReadConfigFile());

            foreach(string broken in new string[] { "ServerPort = abc", "LoggingEnabled = maybe", "ServerPort 8080", "ServerPrt = 8080" })
            {
                File.WriteAllText(folder + "mohican.conf", "# settings\n" + broken + "\n");
                Assert.False(Configuration.ReadConfigFile(), broken);
            }

            File.WriteAllText(folder + "mohican.conf", "# settings\n\nWWWRoot = www/ # served files\n");
            Assert.True(Configuration.ReadConfigFile());
            Assert.Equal(folder + "www", ConfigInformation.WWWRoot);
        }
    }
}
