using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MohicanCore
{
    /// <summary>
    /// Runs the HTTP service. InitializeHttpService must succeed first because it locates the
    /// service directory, reads the configuration and starts the logger that the later steps write
    /// to. StartHttpService then brings up the dispatcher and its worker threads before it opens a
    /// loopback listener on the configured port. A dedicated listener thread accepts connections
    /// and hands each one to the dispatcher queue as a NewSocket message. StopHttpService tears
    /// these down in reverse order and shuts the logger down last.
    /// </summary>
    public sealed class Solyomszem
    {
        private TcpListener tlistener;

        private Thread     main;

        public Solyomszem()
        {
        }

        public bool InitializeHttpService()
        {
            System.Diagnostics.ProcessModule pm = Process.GetCurrentProcess().MainModule;

            // The directory is cut at whichever separator comes last, '\\' or '/'. For example
            // "/opt/srv/app.exe" yields "/opt/srv", and the check below turns it into "/opt/srv/".
            int pos = pm.FileName.LastIndexOf('\\');
            int pos2 = pm.FileName.LastIndexOf('/');
            if (pos == -1 && pos2 == -1)
            {
                Console.Out.WriteLine("Unable to initialize");
                return false;
            }

            pos = Math.Max(pos, pos2);
            
            string location = pm.FileName.Substring(0, pos);

            // make sure the directory ends with a separator
            if (location.Length > 0)
            {
                if (location[location.Length-1] != '\\' && location[location.Length-1] != '/')
                {
                    location += '/';
                }
            }

            Configuration.ServiceDirectory = location;

            if (!Configuration.ReadConfigFile())
            {
                Console.Out.WriteLine("Unable to load config file");
                return false;
            }
            if (!Logger.Initialize(Configuration.LogFile, Configuration.LoggingEnabled))
            {
                Console.Out.WriteLine("Unable to start logger");
                return false;
            }
            return true;
        }

        public bool StartHttpService()
        {
            // Initialize the Dispatcher
            if(! Dispatcher.Initialize())
            {
                Logger.WriteLog("Unable to start Dispatcher");
                Logger.Shutdown();
                Console.WriteLine("Unable to start dispatcher");
                return false;
            }

            // Start the worker threads
            if(! Dispatcher.StartThreads())
            {
                Logger.WriteLog("Unable to start Worker Threads");
                Logger.Shutdown();
                Console.WriteLine("Unable to start Worker Threads");
                return false;
            }

            try
            {
                // Start the listener thread
                tlistener = new TcpListener(IPAddress.Loopback, MohicanCommon.ConfigInformation.ServerPort);
                tlistener.Start();
                main = new Thread(new ThreadStart(MainThread));
                main.Start();
            }
            catch
            {
                return false;
            }
            return true;
        }

        public void StopHttpService()
        {
            Logger.WriteLog("Stopping all threads...");
            // Try to close socket, in case it has not closed..
            try
            {
                // Stopping the listener makes a pending AcceptSocket throw, which ends
                // MainThread's loop before the thread is aborted and joined.
                tlistener.Stop();
            }
            catch {}
            // Try to close listener thread, in case it has not closed..
            try
            {
                main.Abort();
                main.Join();
            }
            catch {}
            // try to close dispatcher threads, in case they are not closed yet
            try
            {
                // Each shutdown step is wrapped on its own, so a failure in one step does not stop
                // the steps after it. Logger.Shutdown comes last so messages from stopping threads
                // can still be written.
                Dispatcher.StopThreads();    
            }
            catch {}
            Logger.Shutdown();
        }
        
        /// <summary>
        /// This function is the entry point for the listening thread.
        /// </summary>
        private void MainThread()
        {
	
            try
            {
                while(true)
                {		
                    Socket mysock;
                    try
                    {
                        mysock = tlistener.AcceptSocket();
                        // Accepted sockets are switched to non-blocking mode before they are
                        // queued, so the worker threads that pick them up from the queue get them
                        // already in that mode.
                        mysock.Blocking = false;
                    }
                    catch
                    {	
                        // Any accept failure, including the one caused by tlistener.Stop, ends the
                        // accept loop, and the finally block logs that the thread ended.
                        break;
                    }

                    // work is needed, add new command
                    Message msg = new Message();
                    msg.MsgCode = MessageCode.NewSocket;
                    msg.MsgSocket = mysock;
                    // process message
                    Dispatcher.Put(msg);
                }
            }
            finally
            {
                Logger.WriteLog("Main listening thread stopped");
            }
        }
    }
}
