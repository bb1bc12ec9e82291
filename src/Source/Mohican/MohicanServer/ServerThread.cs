using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MohicanCommon;

namespace MohicanCore
{    
    /// <summary>
    /// This class is a worker thread: takes messages from the Dispatcher
    /// and serves the connections they hand on
    /// </summary>
    internal class ServerThread
    {
        /// <summary>
        /// Request reader, reused for each connection
        /// </summary>
        private RequestProcessor m_Processor = new RequestProcessor();

        /// <summary>
        /// Responses, reused for each request
        /// </summary>
        private ResponseHead   m_Head = new ResponseHead();
        private ResponseStatic m_Static = new ResponseStatic();

        /// <summary>
        /// This function starts the worker thread, counted as started until it stops
        /// </summary>
        public void StartProcessing()
        {
            Dispatcher.IncreaseStartedThreadCount();
            Thread thread = new Thread(new ThreadStart(Run));
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// This function is the entry point of the worker thread: serves connections until StopThread
        /// </summary>
        private void Run()
        {
            try
            {
                Message msg;
                while((msg = Dispatcher.Get()).MsgCode == MessageCode.NewSocket)
                {
                    Dispatcher.IncreaseWorkingThreadCount();
                    ServeConnection(msg.MsgSocket);
                    Dispatcher.DecreaseWorkingThreadCount();
                }
            }
            finally
            {
                Dispatcher.DecreaseStartedThreadCount();
            }
        }

        /// <summary>
        /// This function serves the requests of a connection while it is kept alive, then closes it
        /// </summary>
        private void ServeConnection(Socket ClientSocket)
        {
            m_Processor.SetSocket = ClientSocket;
            m_Processor.ClearBuffer();
            m_Head.SetSocket = ClientSocket;
            m_Static.SetSocket = ClientSocket;

            while(m_Processor.GetNextQuery() == ReadRetVal.OK)
            {
                RequestParser parser = new RequestParser(Thread.CurrentThread.ManagedThreadId);
                if(!parser.ParseRequest(m_Processor.RequestString))
                {
                    m_Static.ServeStatus("400 Bad Request", null, "", Configuration.ServerSoftwareName, Connection.NotSpecified);
                    break;
                }

                RequestInformation ReqInfo = parser.ReqInfo;
                if(ReqInfo.CommandName == "POST" && m_Processor.ReadExtraData(ReqInfo.ParamContentLength) != ReadRetVal.OK)
                    break;

                ResponseBase response = m_Static;
                if(ReqInfo.CommandName == "HEAD")
                    response = m_Head;
                response.FileName = ConfigInformation.WWWRoot + ReqInfo.CommandQueryFile;

                ModuleDataExchange ModDataExch = new ModuleDataExchange();
                ModDataExch.ReqInfo = ReqInfo;
                ModDataExch.ServerSoftwareName = Configuration.ServerSoftwareName;

                SendRetVal ret;
                if(Path.GetFileName(ReqInfo.CommandQueryFile).ToLower() == "!auth.conf")
                    ret = SendRetVal.FileError;
                else if(!Authorized(ReqInfo))
                    ret = response.ServeStatus("401 Unauthorized", "WWW-Authenticate: Basic realm=\"Mohican\"", ReqInfo.ParamHost, Configuration.ServerSoftwareName, ReqInfo.ConnectionType);
                else
                    ret = response.DoServe(ModDataExch);
                if(ret == SendRetVal.FileError)
                    ret = response.ServeStatus("404 Not Found", null, ReqInfo.ParamHost, Configuration.ServerSoftwareName, ReqInfo.ConnectionType);
                if(ret != SendRetVal.Success || ReqInfo.ConnectionType != Connection.KeepAlive)
                    break;
            }
            ClientSocket.Close();
        }

        /// <summary>
        /// This function checks the request's credentials against the user:password lines of the nearest
        /// !auth.conf in the requested path's directory or its parents up to WWWRoot; true when none protects it
        /// </summary>
        private static bool Authorized(RequestInformation ReqInfo)
        {
            EnumerationOptions AnyCase = new EnumerationOptions();
            AnyCase.MatchCasing = MatchCasing.CaseInsensitive;

            string dir = ReqInfo.CommandQueryFile;
            do
            {
                dir = dir.Substring(0, dir.LastIndexOf('/'));
                string path = ConfigInformation.WWWRoot + dir;
                if(!Directory.Exists(path))
                    continue;

                string[] authFiles = Directory.GetFiles(path, "!auth.conf", AnyCase);
                if(authFiles.Length == 0)
                    continue;
                try
                {
                    string pair = Encoding.UTF8.GetString(Convert.FromBase64String(ReqInfo.ParamAuthorization));
                    return pair.Length > 0 && Array.IndexOf(File.ReadAllLines(authFiles[0]), pair) >= 0;
                }
                catch
                {
                    return false;
                }
            } while(dir.Length > 0);
            return true;
        }
    }
}
