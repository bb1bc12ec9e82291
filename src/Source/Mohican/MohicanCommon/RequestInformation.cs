namespace MohicanCommon
{
    /// <summary>
    /// Connection type of a request: whether the client may send more requests on the same socket
    /// </summary>
    public enum Connection
    {
        NotSpecified,
        KeepAlive
    }

    /// <summary>
    /// This class holds the information the RequestParser extracts from a request
    /// </summary>
    public class RequestInformation
    {
        /// <summary>
        /// Command line: name, requested file, query parameters and http version
        /// </summary>
        public string CommandName;
        public string CommandQueryFile;
        public string CommandQueryParameters;
        public int    CommandHighVerNum;
        public int    CommandLowVerNum;

        /// <summary>
        /// Parameter lines of the request header
        /// </summary>
        public string ParamUserAgent;
        public string ParamContentType;
        public int    ParamContentLength;
        public string ParamConnection;
        public string ParamHost;
        public string ParamReferer;
        public string ParamAccept;
        public string ParamAcceptEncoding;
        public string ParamAcceptLanguage;
        public string ParamAuthorization;

        /// <summary>
        /// Connection type derived from the http version and the Connection parameter
        /// </summary>
        public Connection ConnectionType;
    }
}
