using System;
using System.Text.RegularExpressions;
using MohicanCommon;


namespace MohicanCore
{
    /// <summary>
    /// This class parses http requests - could be the core of the http server
    /// </summary>
    internal class RequestParser
    {
	
        /// <summary>
        /// All lines of request header
	/// reconstructed lines are parsed using ParseRequest member function
	/// and information is stored in member variables
        /// </summary>
        private string[] m_Lines;

	
        /// <summary>
	/// Regular expression for parsing command line "GET xxx HTTP/n.m"
        /// </summary>
        private Regex CommandParser;

        /// <summary>
	/// Regular expression for parsing parameter lines "Where: value"
	/// </summary>
        private Regex ParameterParser;

	/// <summary>
	/// One object per parser. ParseRequest fills it and ReqInfo hands out this same instance.
	/// </summary>
	private RequestInformation reqInfo;

        /// <summary>
	/// Parent thread id 
        /// </summary>
        private int ParentThreadID;

        /// <summary>
        /// Parametered constructor
        /// </summary>        
        public RequestParser(int parentthreadid)
        {
	    // store parent thread id
	    ParentThreadID = parentthreadid;

	    // allocate regular expression Command line parser
	    CommandParser = new Regex(@"^(?<CommandName>\w+) (?<Query>.+) HTTP/(?<HighVerNum>[0-9]+)\.(?<LowVerNum>[0-9]+)");
	    
	    // allocate regular expression for parameter line parser
	    ParameterParser = new Regex(@"^(?<Name>\w[-\w]*\w): (?<Value>.+)$");

	    // create a request information object
	    reqInfo = new RequestInformation();
	}

        /// <summary>
	/// This function parses request string
	/// </summary>
	public bool ParseRequest(string Request)
	{
	    // Any exception below rejects the request. This includes indexing an empty decoded path,
	    // or a Connection value shorter than five characters.
	    try
	    {
	        // Convert from Microsofts line separator CRLF
		// to the more sensible LF
	        Request = Request.Replace("\r\n", "\n");

	        // split between lines
		m_Lines = Request.Split(new char[] {'\n'});

		// check wether request was read or not
		if(m_Lines.Length == 0)
	            return false;

		// remove whitespaces and tabs from line begin and end
		for(int i=0; i<m_Lines.Length; i++)
		{
		    m_Lines[i] = m_Lines[i].Trim();
		}

		// used for log purposes, info about new Request
            	Logger.WriteLog("[Thread: " + ParentThreadID + "] Request: " + m_Lines[0]);


	        // parse first line
	        Match match = CommandParser.Match(m_Lines[0]);
	        // Example: "GET /a?b=1 HTTP/1.1" gives CommandName GET, Query "/a?b=1", and version
	        // numbers 1 and 1.
	        if(match.Success == false)
		    return false;

                // process command name
		reqInfo.CommandName = match.Groups["CommandName"].Value;

		// only one of 3 accepted command names
		if(reqInfo.CommandName != "GET" && reqInfo.CommandName != "HEAD" && reqInfo.CommandName != "POST")
		    return false;


		// process query data
		Logger.WriteLog("match.Groups[Query].Value: " + match.Groups["Query"].Value);

		// Split on every '?'. Only exactly one '?' yields parameters: "/a?x?y" has three parts and
		// leaves CommandQueryParameters empty.
		string [] Query = match.Groups["Query"].Value.Split(new char[] {'?'});
		Logger.WriteLog("Query[0]: " + Query[0]);
		//decode coded characters
		reqInfo.CommandQueryFile = System.Web.HttpUtility.UrlDecode(Query[0]);
		// The '/' and ".." checks below run on the decoded path, so an encoded "%2e%2e" is caught
		// as ".." too.
		Logger.WriteLog("CommandQueryFile: " + reqInfo.CommandQueryFile);
		
		// No absolute path allowed for request - this is also an indirect security setting
		if(reqInfo.CommandQueryFile[0] != '/')
		    return false;

		// check wether querying of forbidden directory was attempted
		if(reqInfo.CommandQueryFile.IndexOf("..") >= 0)
		    return false;    

                // default value for variables into which data could be put
		reqInfo.CommandQueryParameters = "";

		// check wether this request has parameters loaded to it
		if(Query.Length == 2)
		{
		    reqInfo.CommandQueryParameters = Query[1];
		}	


                // process http version
		try
		{
		    // The regex admits only digits, so conversion fails only on overflow, for example
		    // "HTTP/99999999999.1".
		    reqInfo.CommandHighVerNum = Convert.ToInt32(match.Groups["HighVerNum"].Value);
		    reqInfo.CommandLowVerNum = Convert.ToInt32(match.Groups["LowVerNum"].Value);
		}
                catch
		{
		    return false;
		}

                // only HTTP 1.0 and 1.1 allowed
                if(reqInfo.CommandHighVerNum != 1 || (reqInfo.CommandLowVerNum != 0 && reqInfo.CommandLowVerNum != 1))
		    return false;


                // process other lines						
                reqInfo.ParamUserAgent = "";
		// Defaults for headers the client did not send.
		reqInfo.ParamContentLength = 0;
		reqInfo.ParamConnection = "";
		reqInfo.ParamHost = "";
		reqInfo.ParamReferer = "";
		reqInfo.ParamAccept = "";
		reqInfo.ParamAcceptEncoding = "";
		reqInfo.ParamAcceptLanguage = "";
		reqInfo.ParamAuthorization = "";
		string tmp_ParamContentLength = "";
		for(int i=1; i<m_Lines.Length; i++)
		{
		    // Every line after the request line must look like "Name: value", with a name of at
		    // least two characters. One malformed line rejects the whole request.
		    match = ParameterParser.Match(m_Lines[i]);
		    if(match.Success == false)
		        return false;
                    
		    // Names compare case-insensitively. Unknown headers are ignored, and a repeated header
		    // keeps its last value.
		    switch(match.Groups["Name"].Value.ToLower())
		    {
		        case "user-agent":      reqInfo.ParamUserAgent = match.Groups["Value"].Value;
		            break;

		        case "content-type":    reqInfo.ParamContentType = match.Groups["Value"].Value;
		            break;

		        case "content-length":  tmp_ParamContentLength = match.Groups["Value"].Value;
		            break;

		        case "connection":      reqInfo.ParamConnection = match.Groups["Value"].Value;
		            break;

		        case "referer":         reqInfo.ParamReferer = match.Groups["Value"].Value;
		            break;

		        case "accept":          reqInfo.ParamAccept = match.Groups["Value"].Value;
		            break;

		        case "accept-language": reqInfo.ParamAcceptLanguage = match.Groups["Value"].Value;
		            break;

		        case "accept-encoding": reqInfo.ParamAcceptEncoding = match.Groups["Value"].Value;
		            break;

		        case "authorization":   reqInfo.ParamAuthorization = match.Groups["Value"].Value;
		            break;

			case "host":            reqInfo.ParamHost = match.Groups["Value"].Value;
			    break;
		    }
		}

                // convert ParamContentLength to integer
		if(tmp_ParamContentLength.Length > 0) 
		{
		    try
		    {
		        // A non-numeric value, or one outside the int range, rejects the request.
		        reqInfo.ParamContentLength = Convert.ToInt32(tmp_ParamContentLength);
		    }
		    catch
		    {
			return false;
		    }
		}

                // Lower-cased copy, so "Keep-Alive" and "CLOSE" are accepted as well.
                string tmp_ParamConnection = reqInfo.ParamConnection.ToLower();

                // process connection type - this is needed to return wether client is allowed
		// to send more http queries through current TCP socket connection

                // we only accept "keep-alive" and "close", if parameter "Connection:" was given
		if(tmp_ParamConnection.Length > 0) 
		{
		    // Only a prefix is tested, so "close, foo" passes. The "keep-alive" test runs only
		    // when the value does not start with "close".
		    if(tmp_ParamConnection.Substring(0, 5).CompareTo("close") != 0 &&
		       tmp_ParamConnection.Substring(0, 10).CompareTo("keep-alive") != 0)
			return false;
		}

		// default connection setting
		reqInfo.ConnectionType = Connection.NotSpecified;

		// connection types:
		// HTTP 1.1, connection type is keep-alive if not specified otherwise in Connection parameter
		// HTTP 1.0, connection type is close if not specified otherwise in Connection parameter
		if((reqInfo.CommandHighVerNum == 1 && reqInfo.CommandLowVerNum == 1 && tmp_ParamConnection.CompareTo("close") != 0) ||
		   (reqInfo.CommandHighVerNum == 1 && reqInfo.CommandLowVerNum == 0 && tmp_ParamConnection.CompareTo("keep-alive") == 0))
		{
		    // HTTP/1.1 without a Connection header gives KeepAlive. HTTP/1.0 needs exactly
		    // "keep-alive", so "keep-alive, x" passes the prefix check above but stays
		    // NotSpecified.
		    reqInfo.ConnectionType = Connection.KeepAlive;	
		}
	
		//Extract the basic authentication credentials (if any) from Authorization request-header field
		if(reqInfo.ParamAuthorization != "")
		{
		    //pos is the position of first space character in header (first one is for "Basic" the second one is for credential pair)
		    int pos = reqInfo.ParamAuthorization.IndexOf(' ');
		    //We are accepting only basic authentication and we have only one space character
		    if(pos < 0 || pos != reqInfo.ParamAuthorization.LastIndexOf(' '))
		        return false;
		    //throw away first part of header -> decoding of credential pair has to be faster 
		    reqInfo.ParamAuthorization = reqInfo.ParamAuthorization.Substring(pos+1);
		}

		// HTTP 1.1 requires the Host parameter
		if(reqInfo.CommandHighVerNum == 1 && reqInfo.CommandLowVerNum == 1 && reqInfo.ParamHost.Length == 0)
		    return false;
            }
            catch
	    {
	        return false;
	    }

	    return true;
	}


        /// <summary>
	/// Request Information readonly structure
	/// </summary>
	public RequestInformation ReqInfo
	{
	    get
	    {
	        // Returns the live object, so a later ParseRequest call changes what an earlier caller
	        // holds.
	        return reqInfo;
	    }
	}
    }
}
