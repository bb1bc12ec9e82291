namespace MohicanCommon
{
    /// <summary>
    /// Return codes of reading a request or its POST data from a socket
    /// </summary>
    public enum ReadRetVal
    {
        OK,
        TimeOutExceeded,
        SocketException,
        NotValidBuffer,
        UnknownException,
        InvalidParameters
    }

    /// <summary>
    /// Return codes of serving a response
    /// </summary>
    public enum SendRetVal
    {
        Success,
        FileError,
        SocketError
    }
}
