using System.Net.Sockets;

namespace MohicanCore
{
    /// <summary>
    /// Codes of the messages the server threads take from the Dispatcher
    /// </summary>
    internal enum MessageCode
    {
        NewSocket,
        StopThread
    }

    /// <summary>
    /// This class is an event message of the Dispatcher's message queue
    /// </summary>
    internal class Message
    {
        /// <summary>
        /// What the server thread has to do
        /// </summary>
        public MessageCode MsgCode;

        /// <summary>
        /// The accepted client socket for NewSocket, null otherwise
        /// </summary>
        public Socket MsgSocket;
    }
}
