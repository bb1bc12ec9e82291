using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Text;
using MohicanCommon;

namespace MohicanCore
{    
    /// <summary>
    /// This class is the base of the responses - builds the header and sends it and the data
    /// </summary>
    internal abstract class ResponseBase
    {
        /// <summary>
        /// Buffer the content is read into before it is sent
        /// </summary>
        protected byte[] m_ContentData = new byte[32768];

        /// <summary>
        /// Header being built
        /// </summary>
        private StringBuilder m_Header = new StringBuilder();

        /// <summary>
        /// Client socket
        /// </summary>
        private Socket m_Socket;

        /// <summary>
        /// Temporary variable for waiting on the socket
        /// </summary>
        private ArrayList m_SendSelect = new ArrayList();

        /// <summary>
        /// Full path of the requested file
        /// </summary>
        public string FileName;

        /// <summary>
        /// This function serves the request
        /// </summary>
        public abstract SendRetVal DoServe(ModuleDataExchange ModDataExch);

        /// <summary>
        /// Setter for client's socket member
        /// </summary>
        public Socket SetSocket
        {
            set
            {
                m_Socket = value;
            }
        }

        /// <summary>
        /// This function starts a new header
        /// </summary>
        protected void ClearHeader()
        {
            m_Header.Length = 0;
        }

        /// <summary>
        /// This function adds a line to the header
        /// </summary>
        protected void AddStringToHeader(string Line)
        {
            m_Header.Append(Line + "\r\n");
        }

        /// <summary>
        /// This function adds a "Name: Value" line to the header
        /// </summary>
        protected void AddItemToHeader(string Name, string Value)
        {
            AddStringToHeader(Name + ": " + Value);
        }

        /// <summary>
        /// This function closes the header with an empty line
        /// </summary>
        protected void EndHeader()
        {
            m_Header.Append("\r\n");
        }

        /// <summary>
        /// This function sends the header
        /// </summary>
        protected SendRetVal SendHeader()
        {
            byte[] Header = Encoding.ASCII.GetBytes(m_Header.ToString());
            return SendData(Header, Header.Length);
        }

        /// <summary>
        /// This function sends Length bytes of Data on the non-blocking socket,
        /// waiting until the socket can take more when a send would block
        /// </summary>
        protected SendRetVal SendData(byte[] Data, int Length)
        {
            try
            {
                for(int sent = 0; sent < Length; )
                {
                    SocketError error;
                    sent += m_Socket.Send(Data, sent, Length - sent, SocketFlags.None, out error);
                    if(error == SocketError.WouldBlock)
                    {
                        m_SendSelect.Clear();
                        m_SendSelect.Add(m_Socket);
                        Socket.Select(null, m_SendSelect, null, ConfigInformation.ReceiveTimeOutInMilliSeconds * 1000);
                        if(m_SendSelect.Count == 0)
                            return SendRetVal.SocketError;
                    }
                    else if(error != SocketError.Success)
                        return SendRetVal.SocketError;
                }
            }
            catch
            {
                return SendRetVal.SocketError;
            }
            return SendRetVal.Success;
        }

        /// <summary>
        /// This function returns the content type of a file by its extension
        /// </summary>
        protected string GetContentType(string FileName)
        {
            switch(Path.GetExtension(FileName).ToLower())
            {
                case ".html":
                case ".htm":  return "text/html";
                case ".txt":  return "text/plain";
                case ".css":  return "text/css";
                case ".js":   return "application/javascript";
                case ".gif":  return "image/gif";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".png":  return "image/png";
                default:      return "application/octet-stream";
            }
        }

        /// <summary>
        /// This function returns the Connection header value of a connection type
        /// </summary>
        public static string Connection2String(Connection ConnectionType)
        {
            return ConnectionType == Connection.KeepAlive ? "Keep-Alive" : "Close";
        }

        /// <summary>
        /// This function redirects the client to NewLocation, returns true when sent
        /// </summary>
        protected bool ServeMovedPermanentlyWarning(string NewLocation, string Host, string ServerSoftwareName)
        {
            if(Host != "")
                NewLocation = "http://" + Host + NewLocation;
            return ServeStatus("301 Moved Permanently", "Location: " + NewLocation, Host, ServerSoftwareName, Connection.NotSpecified) == SendRetVal.Success;
        }

        /// <summary>
        /// This function answers with a status other than 200 OK ("404 Not Found") and a short HTML page,
        /// ExtraLine is a further header line or null; the answer to a HEAD request has no page
        /// </summary>
        public SendRetVal ServeStatus(string Status, string ExtraLine, string Host, string ServerSoftwareName, Connection ConnectionType)
        {
            byte[] Body = Encoding.ASCII.GetBytes("<HTML><HEAD><TITLE>" + Status + "</TITLE></HEAD><BODY><h2>" + Status + "</h2></BODY></HTML>");

            ClearHeader();
            AddStringToHeader("HTTP/1.1 " + Status);
            if(ExtraLine != null)
                AddStringToHeader(ExtraLine);
            AddItemToHeader("Content-type", "text/html");
            AddItemToHeader("Date", DateTime.Now.ToString("r"));
            AddItemToHeader("Server", ServerSoftwareName);
            if(Host != "")
                AddItemToHeader("Host", Host);
            AddItemToHeader("Connection", Connection2String(ConnectionType));
            AddItemToHeader("Content-length", Body.Length.ToString());
            EndHeader();

            SendRetVal ret = SendHeader();
            if(ret != SendRetVal.Success || this is ResponseHead)
                return ret;
            return SendData(Body, Body.Length);
        }
    }
}
