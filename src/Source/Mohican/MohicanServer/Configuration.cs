using System;
using System.IO;
using MohicanCommon;

namespace MohicanCore
{
    /// <summary>
    /// This class reads the server settings from mohican.conf and holds them
    /// </summary>
    internal static class Configuration
    {
        /// <summary>
        /// Name of the server software - not a setting
        /// </summary>
        public const string ServerSoftwareName = "Mohican";

        /// <summary>
        /// Directory of the service, ending with a separator; mohican.conf is read from here
        /// </summary>
        public static string ServiceDirectory;

        /// <summary>
        /// Log file and whether lines are written to it
        /// </summary>
        public static string LogFile;
        public static bool   LoggingEnabled;

        /// <summary>
        /// Whether a directory without an index is answered with a listing
        /// </summary>
        public static bool   DirectoryListing;

        /// <summary>
        /// Worker thread limits the Dispatcher and its load balancer keep to
        /// </summary>
        public static int    MinimumRunningServerThreads;
        public static int    MaximumRunningServerThreads;
        public static int    MinimumExtraThreads;
        public static int    MaximumExtraThreads;

        /// <summary>
        /// This function reads mohican.conf, lines "Name = Value", '#' starts a comment.
        /// Returns false when the file is missing or a line does not parse
        /// </summary>
        public static bool ReadConfigFile()
        {
            try
            {
                foreach(string line in File.ReadAllLines(ServiceDirectory + "mohican.conf"))
                {
                    string setting = line.Split('#')[0].Trim();
                    if(setting.Length == 0)
                        continue;

                    int pos = setting.IndexOf('=');
                    string value = setting.Substring(pos + 1).Trim();
                    switch(setting.Substring(0, pos).Trim())
                    {
                        case "ServerPort":                   ConfigInformation.ServerPort = Convert.ToInt32(value);
                            break;
                        case "WWWRoot":                      ConfigInformation.WWWRoot = Path.Combine(ServiceDirectory, value).TrimEnd('/', '\\');
                            break;
                        case "ReceiveTimeOutInMilliSeconds": ConfigInformation.ReceiveTimeOutInMilliSeconds = Convert.ToInt32(value);
                            break;
                        case "LogFile":                      LogFile = Path.Combine(ServiceDirectory, value);
                            break;
                        case "LoggingEnabled":               LoggingEnabled = Convert.ToBoolean(value);
                            break;
                        case "DirectoryListing":             DirectoryListing = Convert.ToBoolean(value);
                            break;
                        case "MinimumRunningServerThreads":  MinimumRunningServerThreads = Convert.ToInt32(value);
                            break;
                        case "MaximumRunningServerThreads":  MaximumRunningServerThreads = Convert.ToInt32(value);
                            break;
                        case "MinimumExtraThreads":          MinimumExtraThreads = Convert.ToInt32(value);
                            break;
                        case "MaximumExtraThreads":          MaximumExtraThreads = Convert.ToInt32(value);
                            break;
                        default:
                            return false;
                    }
                }
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
