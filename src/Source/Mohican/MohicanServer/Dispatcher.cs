using System.Threading;

namespace MohicanCore
{    
    /// <summary>
    /// This class is the program core which is responsible for 
    /// processing http requests, sending back http pages. 
    /// This class is the only one being able to recieve event messages.
    /// Every thread has a Dispatcher object, however one Dispatcher object per thread will use the same
	/// static variables as all other Dispatcher objects
    /// </summary>
    internal class Dispatcher
    {
        /// <summary>
        /// Waiter Queue object - a message queue object
        /// </summary>	
        private static WaiterQueue wQueue;

        /// <summary>
        /// Threads currently handling a request. Only the server threads change it, through
        /// Interlocked, and the load balancer reads it without locking.
        /// </summary>
        private static int WorkingThreadCount;

        /// <summary>
        /// Threads alive, whether working or idle. StopThreads keeps posting stop messages until
        /// this reaches zero.
        /// </summary>
        private static int StartedThreadCount;

        private static System.Threading.Timer lbtimer;

        public Dispatcher()
        {
        }

        /// <summary>
	/// This function initializes the Dispatcher environment
	/// Every Dispatcher object will use the same message queue
	/// </summary>
	public static bool Initialize()
	{
	    // One queue is shared by every Dispatcher user, so Put and Get must not be called before
	    // this returns true.
	    wQueue = new WaiterQueue();
	    Logger.WriteLog("Initializing Dispatcher...");

	    if(! wQueue.Initialize())
		return false;

	    WorkingThreadCount = 0;
	    StartedThreadCount = 0;

	    return true;
	}


        /// <summary>
	/// Initializes the server threads, creates first MinimumRunningServerThreads threads,
	/// and Load Balancer thread for future load balancing. 
	/// </summary>
	public static bool StartThreads()
	{
	    Logger.WriteLog("Starting Worker Threads...");
    
            try
	    {
		// start first worker threads
	        for(int i=0; i<Configuration.MinimumRunningServerThreads; i++)
	        {
		    ServerThread svrThread = new ServerThread(); // all threads use same msg queue
		    svrThread.StartProcessing();
	        }
	    }
	    catch
	    {
	        return false;
	    }

	    // The first tick comes after 5 s and then every 5 s. The timer is created only after the
	    // minimum threads have started.
	    lbtimer = new System.Threading.Timer(new TimerCallback(LoadBalancer), null, 5000, 5000);
	    return true;
	}

	/// <summary>
	/// This function stops server threads
	/// </summary>
	public static bool StopThreads()
	{
	    // Disposed first so the balancer cannot start a new thread while shutdown drains the
	    // count.
	    lbtimer.Dispose();
	    lbtimer = null;

	    // stop threads until threadcount is not zero, because teard down happens asyncron
	    do
	    {
		// A stop message is queued every 10 ms until StartedThreadCount reaches zero, so more stop
		// messages than threads can be posted. Whichever thread reads the queue next takes each
		// one.
		Message msg = new Message();
		msg.MsgCode = MessageCode.StopThread;
		msg.MsgSocket = null;
		Dispatcher.Put(msg);
		Thread.Sleep(10);  // wait a few milliseconds
	    }while(StartedThreadCount > 0);
    
	    Logger.WriteLog("All server threads stopped.");
	    return true;
	}


        /// <summary>
	/// This is an automatic callback function, gets called once per every 5 seconds
	/// Makes necessary actions! 
	/// </summary>
	private static void LoadBalancer(object par)
	{
	    // If server threads are tied up, start a new thread (up to the configured maximum)
	    if(StartedThreadCount - WorkingThreadCount < Configuration.MinimumExtraThreads &&
	       StartedThreadCount < Configuration.MaximumRunningServerThreads)
	    {
	        // Idle threads are Started minus Working. Example: 4 started, 3 working and
	        // MinimumExtraThreads 2 gives 1 idle, which is below 2, so a fifth thread starts. At
	        // most one thread is added or removed per tick.
	        ServerThread svrThread = new ServerThread(); // all threads use same msg queue
	        svrThread.StartProcessing();
		Logger.WriteLog("Load Balancer: New thread started because of big load");
	    }
	    else if(StartedThreadCount > Configuration.MinimumRunningServerThreads &&
	            StartedThreadCount - WorkingThreadCount > Configuration.MaximumExtraThreads)
	    {
	        // Reached only when above the minimum and the idle count exceeds MaximumExtraThreads.
	        // One thread stops per tick, whichever takes the message.
	        Message msg = new Message();
		msg.MsgCode = MessageCode.StopThread;
		msg.MsgSocket = null;
		Dispatcher.Put(msg);

		Logger.WriteLog("Load Balancer: Thread Stopped because of little load");
	    }
	    else
		Logger.Flush();
	}
	

        /// <summary>
	/// This function puts a message to the message queue
	/// </summary>
	public static void Put(Message msg)
	{
	    wQueue.Put(msg);    
	}


        /// <summary>
	/// This function gets a message from the message queue
	/// Returns blocked until there are no messages
	/// </summary>
	public static Message Get()
	{
	    // Blocks until a message is available. The cast assumes only Message objects are put.
	    return (Message)wQueue.Get();
	}


        /// <summary>
	/// Increases working thread count
	/// called by server thread objects
	/// </summary>
	public static void IncreaseWorkingThreadCount()
	{
	    Interlocked.Increment(ref WorkingThreadCount);
	}

	/// <summary>
	/// Decreases working thread count
	/// called by server thread objects
	/// </summary>
	public static void DecreaseWorkingThreadCount()
	{
	    Interlocked.Decrement(ref WorkingThreadCount);
	}


	/// <summary>
	/// Increases started thread count
	/// called by server thread objects
	/// </summary>
	public static void IncreaseStartedThreadCount()
	{
	    Interlocked.Increment(ref StartedThreadCount);
	}

	/// <summary>
	/// Decreases started thread count
	/// called by server thread objects
	/// </summary>
	public static void DecreaseStartedThreadCount()
	{
	    Interlocked.Decrement(ref StartedThreadCount);
	}
    }
}
