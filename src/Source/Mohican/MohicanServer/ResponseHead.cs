using System;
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
	    ClearHeader();	
   	   
	    try
	    {
		// HTTP STATUS CODE 300
		string tmp = "HTTP/" + ModDataExch.ReqInfo.CommandHighVerNum + "." + ModDataExch.ReqInfo.CommandLowVerNum + " " +
		    300 + " Found";
		AddStringToHeader(tmp);

		// CONTENT TYPE FOR REDIRECTION
		AddItemToHeader("Content-type", GetContentType(FileName));

		// REDIRECTION DATE
		AddItemToHeader("Date", DateTime.Now.ToString("r"));

		// REDIRECTION SERVER
		AddItemToHeader("Server", ModDataExch.ServerSoftwareName);

		// REDIRECTION HOST - IF ANY
		if(ModDataExch.ReqInfo.ParamHost != "")
	            AddItemToHeader("Host", ModDataExch.ReqInfo.ParamHost);

		// always close persistent HTTP connection after a redirection
		AddItemToHeader("Connection", "Close");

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
