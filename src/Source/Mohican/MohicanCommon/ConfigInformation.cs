namespace MohicanCommon
{
    /// <summary>
    /// This class holds the settings the requests and responses read, filled by Configuration.ReadConfigFile
    /// </summary>
    public class ConfigInformation
    {
        /// <summary>
        /// Root directory of the served files, without a trailing separator
        /// </summary>
        public static string WWWRoot;

        /// <summary>
        /// Port the server listens on
        /// </summary>
        public static int ServerPort;

        /// <summary>
        /// Time a connection may stay idle before it is closed
        /// </summary>
        public static int ReceiveTimeOutInMilliSeconds;
    }
}
