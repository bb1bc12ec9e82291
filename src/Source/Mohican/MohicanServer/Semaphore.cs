namespace MohicanCore
{    
    /// <summary>
    /// This class is a semaphore for syncronisation
    /// </summary>
    internal class Semaphore
    {
        private int Count;

        public Semaphore(int count)
        {
            Count = count;
        }

        /// <summary>
	/// This function obtains semaphore
	/// </summary>
	public void ObtainResource()
	{
	    lock(this)
	    {
		// A loop, not an if: another thread may take the count between Pulse and this thread
		// reacquiring the lock.
		while(Count == 0)
		{
		    System.Threading.Monitor.Wait(this);
		}
		Count--;
	    }
	}

	/// <summary>
	/// This function releases a semaphore
	/// </summary>
	public void ReleaseResource()
	{
	    lock(this)
	    {
		Count++;
		// Wakes one waiter per released unit.
		System.Threading.Monitor.Pulse(this);
	    }
	}
    }
}
