using System;
using System.IO;
using MohicanCommon;

namespace MohicanCore
{    
    /// <summary>
    /// This class processes HEAD request - sends header data only
    /// </summary>
    internal class ResponseHead : ResponseBase
    {
        public ResponseHead()
        {
        }

        /// <summary>
	/// This function processes a HEAD request and returns the header only
	/// </summary>
        public override SendRetVal DoServe(ModuleDataExchange ModDataExch) 
	{    	
	    // A directory counts only when DirectoryListing is on. Otherwise a missing path and a
	    // directory both give FileError.
	    bool IsFile = File.Exists(FileName);
	    if(!IsFile && !(Configuration.DirectoryListing && Directory.Exists(FileName)))
		return SendRetVal.FileError;
	    // a directory without its closing '/' is moved there, as for a GET
	    if(!IsFile && !FileName.EndsWith("/"))
		return ServeMovedPermanentlyWarning(ModDataExch.ReqInfo.CommandQueryFile + '/', ModDataExch.ReqInfo.ParamHost, ModDataExch.ServerSoftwareName) ? SendRetVal.Success : SendRetVal.FileError;
	    // The headers match a GET response except that no Content-length is sent. A directory
	    // reports text/html, like the listing page.
	    ClearHeader();	
   	   
	    try
	    {
		// HTTP STATUS CODE 200: OK, the header a GET would send
		AddStringToHeader("HTTP/" + ModDataExch.ReqInfo.CommandHighVerNum + "." + ModDataExch.ReqInfo.CommandLowVerNum + " 200 OK");

		// CONTENT TYPE
		AddItemToHeader("Content-type", IsFile ? GetContentType(FileName) : "text/html");

		// DATE
		AddItemToHeader("Date", DateTime.Now.ToString("r"));

		// SERVER
		AddItemToHeader("Server", ModDataExch.ServerSoftwareName);

		// HOST - IF ANY
		if(ModDataExch.ReqInfo.ParamHost != "")
	            AddItemToHeader("Host", ModDataExch.ReqInfo.ParamHost);

		// CONNECTION TYPE
		AddItemToHeader("Connection", ResponseBase.Connection2String(ModDataExch.ReqInfo.ConnectionType));

		// EndHeader needed by ResponseBase
		EndHeader();

		// SEND HEAD QUERY
                SendHeader();
	    }
	    catch
	    {
	    }
	    return SendRetVal.Success;
        }	
    }
}
