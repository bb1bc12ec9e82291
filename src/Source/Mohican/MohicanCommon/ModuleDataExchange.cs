namespace MohicanCommon
{
    /// <summary>
    /// This class holds what a response needs to serve a request
    /// </summary>
    public class ModuleDataExchange
    {
        /// <summary>
        /// The parsed request
        /// </summary>
        public RequestInformation ReqInfo;

        /// <summary>
        /// Name of the server software, sent in the Server header item
        /// </summary>
        public string ServerSoftwareName;
    }
}
