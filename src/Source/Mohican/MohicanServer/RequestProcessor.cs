using System;
using System.Collections;
using System.Net.Sockets;
using MohicanCommon;

namespace MohicanCore
{   
    /// <summary>
    /// This class processes Requests
    /// </summary>
    internal class RequestProcessor
    {		
        /// <summary>
	/// One full http protocol request size
	/// Mohican server internal constant
	/// </summary>
	private const int InternalRequestBufferMaxSize = 5242880;  // 5 MB
	
	/// <summary>
	/// Temporary variable for reading from socket
	/// </summary>
	private ArrayList m_RecvSelect;

	/// <summary>
	/// Index of request buffer start
	/// </summary>
        private int m_InternalRequestBufferStart;

	/// <summary>
	/// Length of buffer
	/// </summary>
        private int m_InternalRequestBufferLength;

	/// <summary>
	/// Request buffer
	/// </summary>
        private byte[] m_InternalRequestBuffer;

	/// <summary>
	/// Extracted request string - if any
	/// </summary>
	private string m_requestString;

	/// <summary>
	/// Incoming data until Content-length is not reached - if any
	/// </summary>
	private byte[] m_postData;

	/// <summary>
	/// Client socket
	/// </summary>
	private Socket m_Socket;

         /// <summary>
	/// Parameterless constructor.
	/// </summary>
    public RequestProcessor()
    {
		//Application buffer
		m_InternalRequestBuffer = new byte[InternalRequestBufferMaxSize];
		//POST data buffer
		m_postData = new byte[0];

		//Start application buffer at its beginning
		m_InternalRequestBufferStart = 0;
		// The 5 MB (5 * 1024 * 1024) buffer is allocated per processor. It holds one header plus
		// any bytes read past it, and is reused across requests on the same socket.
		m_InternalRequestBufferLength = 0;

		//Local variable
		m_RecvSelect = new ArrayList();

		//Current request string
		m_requestString = "";
    }


	/// <summary>
	/// Clears the application buffer
	/// </summary>
	public void ClearBuffer()
	{
	    // Drops any unread bytes, including data the client already sent after the last request.
	    m_InternalRequestBufferStart = 0;
	    m_InternalRequestBufferLength = 0;
	}

	
	/// <summary>
	/// Parses the received data and extracts HTTP protocol primary request
	/// Returns error code if any
	/// </summary>
	public ReadRetVal GetNextQuery()
	{
	    //Variable, whether we have to read or we have a whole \r\n\r\n ended request
	    bool JustReceived = false;

	    //Time struct for timeout
	    DateTime LastRecvBlockTime = DateTime.Now;

		// The timeout counts from the last block received, not from the start of the call, so a
		// client that keeps sending keeps this loop alive.
		try
		{
			while(true)
			{
			    //If time limit of actual receive is already reached return with correspondent error code
			    TimeSpan TotalReceiving = DateTime.Now.Subtract(LastRecvBlockTime);
			    if(TotalReceiving.TotalMilliseconds > ConfigInformation.ReceiveTimeOutInMilliSeconds) 
				    return ReadRetVal.TimeOutExceeded;
					
				if(!JustReceived)
				{
				//We have to do a receive. Waiting half a sec for any activity on socket
				m_RecvSelect.Clear();
				// Select removes the socket from the list unless it is readable. Count below
				// therefore tells whether data or a close arrived within 0.5 s (500000
				// microseconds).
				m_RecvSelect.Add(m_Socket);
				try
				{
				    //Wait 0.5 sec for incoming traffic on the socket)
				    Socket.Select(m_RecvSelect, null, null, 500000);
				}
				catch
				{
					//Select has been failed-> close connection
				    return ReadRetVal.SocketException;
				}
				
				int Available = 0;

				try
				{
				    Available = m_Socket.Available;
				}
				catch
				{
				    //Socket is probably disconnected. Notify caller that has to close socket
				    return ReadRetVal.SocketException;
				}
				
				
				int Received = 0;

				//Select returns false in 2 cases: time limit exceeded or socket error (since it is nonblocking)
				//Very infrequently select returns with no result (!), it could mean that socket is not working properly
				//This case we will consider a socket error -> return SocketException, client should close socket
				if(m_RecvSelect.Count == 1 && Available == 0 )
				    return ReadRetVal.SocketException;
					
				//If there are something to read and select is still valid
				if(m_RecvSelect.Count == 1 && Available > 0)
				{
				    //Update beginning of last reception
				    LastRecvBlockTime = System.DateTime.Now;
				    
				    //Calculate where to write the data
				    int AppBufWrite = m_InternalRequestBufferStart + m_InternalRequestBufferLength;
				    
				    //Check buffer lenght (if it is not yet full), and shrink free place if necessary (to avoid overflow)
				    if(Available >= InternalRequestBufferMaxSize - AppBufWrite)
				    {
						//The remaining place is not more than the received data (but greater than 0)
						//shrink free space to a place smaller than the free space
						Available = InternalRequestBufferMaxSize - AppBufWrite - 1;
				    }
				    
				    //Receive does not garantee any byte number, so some bytes could be
				    //    lost (queued back in network) if newly received data does not help
				    //    to close a request.
				    if(Available > 0)
				    {
						// Available is clamped to leave one byte free. At write position 5242870
						// of 5242880 with 100 bytes waiting, only 9 are read and the rest stays
						// queued in the socket.
						try
						{
						    //Receive (and acknowledge data amount received)
						    Received = m_Socket.Receive(m_InternalRequestBuffer, AppBufWrite, Available, SocketFlags.None);
						}
						catch
						{
						    return ReadRetVal.SocketException;
						}
						
						//Update size of used part of application buffer
						m_InternalRequestBufferLength += Received;
				    }
				}
				} //This is the point where we close if(!JustReceived)

				//We did a receive so there is no newly received byte which is not yet checked
				JustReceived = false;

				// Fewer than four bytes cannot hold the CR LF CR LF terminator.
				if(m_InternalRequestBufferLength >= 4) //Minimum length of request
				{
				    //Searching \r\n\r\n termination string
				    bool RequestGot = false;
				    int i = 0;
				    // i is the offset from the buffer start. Stopping below Length-3 keeps
				    // reqpos+3 inside the filled part.
				    for(int reqpos = m_InternalRequestBufferStart;i < m_InternalRequestBufferLength-3;reqpos++,i++)
				    {
						if(     m_InternalRequestBuffer[reqpos] == 13 && m_InternalRequestBuffer[reqpos+1] == 10 &&
							    m_InternalRequestBuffer[reqpos+2] == 13 && m_InternalRequestBuffer[reqpos+3] == 10)
						{
						    //We've got one -> extract request substring and put into result string
						    RequestGot = true;
						    break;
						}
				    }
				    
				    // Example: "GET / HTTP/1.0\r\n\r\nX" stops at i=14. The request string is 14
				    // bytes, 18 bytes are erased, and the single "X" moves to the front for the
				    // next call or for ReadExtraData.
				    if(RequestGot)
				    {
						//i is the position of the first char of substring containing \r\n\r\n
						//thus i is the length of the client's request to the servers HTTP processor
						//i == 0 is an error -> no request was received
						if(i == 0)
						{
							// A buffer that starts with an empty line yields no request.
							return ReadRetVal.NotValidBuffer;
						}
						
						//Put request substring to member variable
						m_requestString = System.Text.Encoding.ASCII.GetString(m_InternalRequestBuffer, m_InternalRequestBufferStart, i);
						
						//Remove this request from internal buffer
						int EraseLength = m_InternalRequestBufferStart + i + 4;
						JustReceived = true; //We do not need to receive because there are
								    //more bytes in buffer
						
						//Calculate buffer length after erase
						m_InternalRequestBufferLength -= EraseLength;

						//Buffer is starting at its first byte
						m_InternalRequestBufferStart = 0;

						//Move unread data to the beginning of internal application buffer
						for(int j=0; j < m_InternalRequestBufferLength; j++)
						{
						    // A forward copy is correct here because the source index is always
						    // ahead of the destination.
						    m_InternalRequestBuffer[j] = m_InternalRequestBuffer[EraseLength + j];
						}
						
						//We have a primary request -> return with OK
						return ReadRetVal.OK;
				    }
					
				    //If maximum buffer length is already reached but there has not yet been found a request -> the buffer is not valid
				    if(m_InternalRequestBufferLength > InternalRequestBufferMaxSize - 4)
				    {
				        // With no terminator found in almost the whole 5 MB buffer, no request can
				        // fit, so the buffer is rejected instead of waiting forever.
				        return ReadRetVal.NotValidBuffer;
				    }
				}
		        }
		}
		catch
		{
			return ReadRetVal.UnknownException;
		}
    }


	/// <summary>
	/// Reads RequestedLength bytes of extra (POST) data from the socket
	/// </summary>
	public ReadRetVal ReadExtraData(int RequestedLength)
	{
		//Variable, whether we have to read or we have a whole ContentLength long data
		bool JustReceived = false;

		//Time struct for timeout
		DateTime LastRecvBlockTime = DateTime.Now;

        //Variable control (ContentLength should never be greater than buffer)
        if (RequestedLength < 0 || RequestedLength > 5200000)
            return ReadRetVal.InvalidParameters;

		//Special case: ContentLength == 0 -> nothing more to read
		if (RequestedLength == 0) 
		{
			// A zero length returns without touching the socket. Negative lengths and lengths over
			// 5200000 were already rejected.
			m_postData = new byte[0];
			return (ReadRetVal.OK);
		}

		// Bytes left after the header by GetNextQuery count toward the body. A body that arrived
		// with the header therefore completes after one Select wait, even if the client sends
		// nothing more.
		try
		{
			while(true)
			{
				//If time limit of actual receive is already reached return with correspondent error code
				TimeSpan TotalReceiving = DateTime.Now.Subtract(LastRecvBlockTime);
				if(TotalReceiving.TotalMilliseconds > ConfigInformation.ReceiveTimeOutInMilliSeconds) 
					return ReadRetVal.TimeOutExceeded;
					
			    if(!JustReceived)
			    {
					//We have to do a receive. Waiting half a sec for any activity on socket
					m_RecvSelect.Clear();
					m_RecvSelect.Add(m_Socket);
					try
					{
						//Wait 0.5 sec for incoming traffic on the socket)
						Socket.Select(m_RecvSelect, null, null, 500000);
					}
					catch
					{
						//Select has been failed-> close connection
						return ReadRetVal.SocketException;
					}
					
					int Available = 0;
					try
					{
						Available = m_Socket.Available;
					}
					catch
					{
						//Socket is probably disconnected. Notify caller that has to close socket
						return ReadRetVal.SocketException;
					}
					
					int Received = 0;

					//Select returns false in 2 cases: time limit exceeded or socket error (since it is nonblocking)
					//Very infrequently select returns with no result (!), it could mean that socket is not working properly
					//This case we will consider a socket error -> return SocketException, client should close socket
					if(m_RecvSelect.Count == 1 && Available == 0 )
						return ReadRetVal.SocketException;
						
					//If there are something to read and select is still valid
					if(m_RecvSelect.Count == 1 && Available > 0)
					{
						//Update beginning of last reception
						LastRecvBlockTime = System.DateTime.Now;
					    
						//Calculate where to write the data
						int AppBufWrite = m_InternalRequestBufferStart + m_InternalRequestBufferLength;
						
						//Check buffer lenght (if it is not yet full), and shrink free place if necessary (to avoid overflow)
						if(Available >= InternalRequestBufferMaxSize - AppBufWrite)
						{
							//The remaining place is not more than the received data (but greater than 0)
							//shrink free space to a place smaller than the free space
							Available = InternalRequestBufferMaxSize - AppBufWrite - 1;
						}
						
						//Receive does not garantee any byte number, so some bytes could be
						//    lost (queued back in network) if newly received data does not help
						//    to close a request.
						if(Available > 0)
						{
							try
							{
							    //Receive (and acknowledge data amount received)
							    Received = m_Socket.Receive(m_InternalRequestBuffer, AppBufWrite, Available, SocketFlags.None);
							}
							catch
							{
							    return ReadRetVal.SocketException;
							}
							
							//Update size of used part of application buffer
							m_InternalRequestBufferLength += Received;
						}
					}
			    } //End of if(!JustReceived)

				JustReceived = false;

				if(m_InternalRequestBufferLength >= 0) //REAL REQUEST LEN
				{
				    //Looking for ContentLength bytes
					if (m_InternalRequestBufferLength >= RequestedLength)
					{
						// Only RequestedLength bytes are taken. With 10 requested and 15 buffered,
						// the extra 5 move to the front as the start of the next request.
						m_postData  = new Byte[RequestedLength];
						System.Array.Copy(m_InternalRequestBuffer, m_InternalRequestBufferStart, m_postData, 0, RequestedLength);

						//Remove this request from internal buffer
						int EraseLength = m_InternalRequestBufferStart + RequestedLength;
						JustReceived = true; //We do not need to receive because there are more bytes in buffer
						
						//Calculate buffer length after erase
						m_InternalRequestBufferLength -= RequestedLength;

						//Buffer is starting at its first byte
						m_InternalRequestBufferStart = 0;

						//Move unread data to the beginning of internal application buffer
						for(int j=0; j < m_InternalRequestBufferLength; j++)
						{
							m_InternalRequestBuffer[j] = m_InternalRequestBuffer[EraseLength + j];
						}
						
						//We have a POST data -> return with OK
						return ReadRetVal.OK;
					}
				}
			}
		}
		catch
		{
			return ReadRetVal.UnknownException;
		}
    }

	/// <summary>
	/// Getter for request string member
	/// </summary>
	public string RequestString
	{
		get
		{
		    return m_requestString;
		}
	}

	/// <summary>
	/// Getter for POST data member
	/// </summary>
	public byte[] PostData
	{
		get
		{
		    return m_postData;
		}
	}

	/// <summary>
	/// Setter for client's socket member
	/// </summary>
	public Socket SetSocket
	{
	    set
	    {
		    // Must be set before GetNextQuery or ReadExtraData, since both use m_Socket directly.
		    m_Socket = value;
	    }
	}
    }
}
