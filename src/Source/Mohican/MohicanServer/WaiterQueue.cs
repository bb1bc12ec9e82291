using System;
using System.Collections;
using System.Threading;

namespace MohicanCore
{    
    /// <summary>
    /// This class is a Waiter Queue object - syncronisation and message queue object
    /// </summary>
    internal class WaiterQueue
    {
        private Queue     Q;
        private Semaphore sem;

        public WaiterQueue()
        {
        }

        /// <summary>
	/// This function initializes Waiter Queue object
	/// </summary>
        public bool Initialize()
	{
	    try
	    {
		Q = new Queue();
		// The semaphore count starts at zero and tracks the number of queued messages.
		sem = new Semaphore(0);
	    }
	    catch
	    {
		return false;
	    }
	    return true;
	}	
		
	/// <summary>
	/// This function puts an event message into the message queue
	/// </summary>
	public void Put(Object obj)
	{
	    lock(this) //Monitor object
	    {
	        Q.Enqueue(obj);
		// Released inside the lock, so the count never exceeds the queue length.
		sem.ReleaseResource();
	    }
	}
		
	/// <summary>
	/// This function retrieves an event message from the message queue
	/// </summary>
	public Object Get()
	{
	    // Waits before taking the lock, so a blocked Get never holds the lock that Put needs.
	    sem.ObtainResource();
	    lock(this) //Monitor object
	    {
	        return Q.Dequeue();
	    }
	}
    }
}
