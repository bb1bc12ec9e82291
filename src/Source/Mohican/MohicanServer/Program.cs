using System;
using System.Threading;
using MohicanCommon;

namespace MohicanCore
{
    /// <summary>
    /// This class starts the server and stops it on Ctrl+C
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Entry point: returns 1 when the server cannot start
        /// </summary>
        public static int Main()
        {
            Solyomszem server = new Solyomszem();
            if(!server.InitializeHttpService() || !server.StartHttpService())
                return 1;

            Console.WriteLine("Mohican listens on 127.0.0.1:" + ConfigInformation.ServerPort + ", Ctrl+C stops it");

            ManualResetEvent stop = new ManualResetEvent(false);
            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs e)
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();

            server.StopHttpService();
            return 0;
        }
    }
}
