using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using MohicanCore;
using Xunit;

// The server's settings, Dispatcher and Logger are static: one server at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MohicanServer.Tests
{
    /// <summary>
    /// A server started through Solyomszem on a free port of 127.0.0.1, in a folder of its own
    /// with its own mohican.conf and wwwroot
    /// </summary>
    internal sealed class TestServer : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "mohican-" + Guid.NewGuid().ToString("N")) + "/";
        public readonly byte[] Png = new byte[70000];
        private readonly int m_Port;
        private readonly Solyomszem m_Server = new Solyomszem();

        /// <summary>
        /// Settings lines appended to the defaults override them
        /// </summary>
        public TestServer(string Settings = "")
        {
            Directory.CreateDirectory(Folder + "wwwroot/dir/sub");
            File.WriteAllText(Folder + "wwwroot/page.html", "<HTML>page</HTML>");
            File.WriteAllText(Folder + "wwwroot/dir/a.txt", "in dir");
            File.WriteAllText(Folder + "wwwroot/dir/sub/b.txt", "in sub");
            File.WriteAllText(Folder + "wwwroot/dir/!auth.conf", "user:password\n");
            new Random(1).NextBytes(Png);
            File.WriteAllBytes(Folder + "wwwroot/image.png", Png);

            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            m_Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();

            File.WriteAllText(Folder + "mohican.conf", "ServerPort = " + m_Port + "\nWWWRoot = wwwroot\nReceiveTimeOutInMilliSeconds = 1000\n" +
                "LogFile = mohican.log\nLoggingEnabled = true\nDirectoryListing = true\nMinimumRunningServerThreads = 2\n" +
                "MaximumRunningServerThreads = 4\nMinimumExtraThreads = 1\nMaximumExtraThreads = 4\n" + Settings);
            Configuration.ServiceDirectory = Folder;
            Assert.True(Configuration.ReadConfigFile());
            Assert.True(Logger.Initialize(Configuration.LogFile, Configuration.LoggingEnabled));
            Assert.True(m_Server.StartHttpService());
        }

        /// <summary>
        /// Opens a connection to the server
        /// </summary>
        public Socket Connect()
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.ReceiveTimeout = 15000;
            s.Connect(IPAddress.Loopback, m_Port);
            return s;
        }

        /// <summary>
        /// Sends a request and reads one answer: its header, and Content-length bytes of body unless it is a HEAD
        /// </summary>
        public static string Ask(Socket s, string Request, out byte[] Body)
        {
            s.Send(Encoding.ASCII.GetBytes(Request));
            StringBuilder head = new StringBuilder();
            byte[] one = new byte[1];
            while(!head.ToString().EndsWith("\r\n\r\n") && s.Receive(one) == 1)
                head.Append((char)one[0]);
            Match length = Regex.Match(head.ToString(), @"Content-length: (\d+)");
            Body = new byte[length.Success && !Request.StartsWith("HEAD") ? int.Parse(length.Groups[1].Value) : 0];
            for(int read = 0; read < Body.Length; )
                read += s.Receive(Body, read, Body.Length - read, SocketFlags.None);
            return head.ToString();
        }

        /// <summary>
        /// Asks one request on a connection of its own; the body comes back as text
        /// </summary>
        public string Ask(string Request, out string Body)
        {
            using(Socket s = Connect())
            {
                byte[] body;
                string head = Ask(s, Request, out body);
                Body = Encoding.ASCII.GetString(body);
                return head;
            }
        }

        /// <summary>
        /// True when the server closes the connection, the answer read
        /// </summary>
        public static bool Closed(Socket s)
        {
            return s.Receive(new byte[1]) == 0;
        }

        /// <summary>
        /// Stops the server; its log is then complete
        /// </summary>
        public void Dispose()
        {
            m_Server.StopHttpService();
        }
    }
}
