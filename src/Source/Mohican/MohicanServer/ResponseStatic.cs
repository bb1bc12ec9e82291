/*
 * Serves a request either as a file streamed from disk or, when the file cannot be opened, as a
 * generated HTML listing of the matching directory under the web root. DoServe builds the response
 * header with the ResponseBase helpers (ClearHeader, AddStringToHeader, AddItemToHeader,
 * EndHeader) and only then sends the header and the body. It falls back to ServeDirectoryListing
 * only when directory listing is enabled in the configuration and the path's attributes mark it as
 * a directory. Every send result that is not Success is handed straight back to the caller.
 */
using System;
using System.IO;
using MohicanCommon;

namespace MohicanCore
{    
    /// <summary>
    /// This class serves static files
    /// </summary>
    internal class ResponseStatic : ResponseBase
    {
        public ResponseStatic()
        {
        }

        /// <summary>
	/// This function serves static file
	/// </summary>
        public override SendRetVal DoServe(ModuleDataExchange ModDataExch) 
	{
	    FileStream file = null;
	    try
	    {
	        // because module core couldn't find the data, try to open it as static
		file = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.Read);
	    }
	    catch
	    {
		// The fallback path is rebuilt from the web root plus the decoded request path, so
		// directory checks look at the same location the client asked for.
		string FilePath = ConfigInformation.WWWRoot + ModDataExch.ReqInfo.CommandQueryFile;

		FileAttributes fatr = FileAttributes.Normal;
		try
		{
		    fatr = File.GetAttributes(FilePath);
		}
		catch
		{
		    return SendRetVal.FileError;
		}

		// Every other failure to open, such as a missing file or listing turned off, ends as
		// FileError.
		if(Configuration.DirectoryListing && (fatr & FileAttributes.Directory) > 0) 
		{
                    return ServeDirectoryListing(ModDataExch.ReqInfo, FilePath, ModDataExch.ServerSoftwareName);
		}
		else
		{	    		
		    return SendRetVal.FileError;
		}
	    }
		
	    // CLEAR HEADER
	    ClearHeader();

	    SendRetVal ret;
	    try
	    {
		// HTTP STATUS CODE 200: OK
		AddStringToHeader("HTTP/" + ModDataExch.ReqInfo.CommandHighVerNum + "." + ModDataExch.ReqInfo.CommandLowVerNum + " 200 OK");

		// CONTENT TYPE
		AddItemToHeader("Content-type", GetContentType(FileName));

                // CACHE CONTROL
	        AddItemToHeader("Cache-Control", "no-cache");
	        AddItemToHeader("Pragma", "no-cache");
		
	    	// DATE
		AddItemToHeader("Date", DateTime.Now.ToString("r"));

		// SERVER
		AddItemToHeader("Server", ModDataExch.ServerSoftwareName);


		// Host
		if(ModDataExch.ReqInfo.ParamHost != "")
	    	    AddItemToHeader("Host", ModDataExch.ReqInfo.ParamHost);

		// CONNECTION TYPE
		AddItemToHeader("Connection", ResponseBase.Connection2String(ModDataExch.ReqInfo.ConnectionType));

	  	// CONTENT LENGTH
		AddItemToHeader("Content-length", file.Length.ToString());

		// END OF HEADER
		EndHeader();

		// SEND HEADER
		ret = SendHeader();	
		// When the header cannot be sent, the file is closed here and no body is sent.
		if(ret != SendRetVal.Success)
		{
		    try
		    {
			file.Close();
		    }
		    catch
		    {}
		    return ret;
		}
	    }
	    catch
	    {
		try
		{
		    file.Close();
		}
		catch
		{}
		return SendRetVal.SocketError;
	    }

	
	    try
	    {
		//send file
		for(int i=0; i<file.Length; )
		{
		    // Each pass reads at most one content buffer or whatever is left of the file. For
		    // example, a 32768-byte buffer and a 70000-byte file give reads of 32768, 32768 and
		    // then 4464 bytes.
		    int readlength = m_ContentData.Length;  // read 32 k buffers
		    if(file.Length - i < readlength)
			readlength = (int)file.Length - i;

		    // read from file
		    int readok = file.Read(m_ContentData, 0, readlength);

		    // send data
		    ret = SendData(m_ContentData, readok);
		    if(ret != SendRetVal.Success)
		    {
			try
			{
			    file.Close();
			}
			catch
			{}
			return ret;
		    }

		    // The loop advances by the bytes actually read, not by the bytes asked for, so a short
		    // read is followed by another read.
		    i += readok;
		}
	    }
	    catch
	    {
		return SendRetVal.SocketError;
	    }
	    finally
	    {
		// The finally block closes the file on every exit after the header, including when sending
		// fails partway through the body.
		if(file != null)
		{
		    file.Close();
		}
	    }

            return SendRetVal.Success;
	}

	/// <summary>
	/// This function returns directory list page
	/// </summary>
	public SendRetVal ServeDirectoryListing(RequestInformation ReqInfo, string DirectoryName, string ServerSoftwareName) 
	{
	    string response_path = ReqInfo.CommandQueryFile;
	    //at least one '/'
	    if(response_path.Length > 1 && response_path[response_path.Length-1] != '/') 
	    {
		// A directory path without a trailing '/' gets a redirect to the same path with '/' added,
		// so the relative links below resolve inside that directory. The root "/" is exempt
		// because its length is 1.
		if(!ServeMovedPermanentlyWarning(response_path + '/', ReqInfo.ParamHost, ServerSoftwareName))
		    return SendRetVal.FileError;
		else
		    return SendRetVal.Success;
	    }

	    // Paths and entry names are HTML-encoded before they go into the page, so characters such
	    // as '<' or '"' cannot break the markup or the href attributes.
	    string html_path = System.Web.HttpUtility.HtmlEncode(response_path);
	    string DirList = "<HTML>\r\n<HEAD><TITLE>Directory Listing of " + html_path + "</TITLE></HEAD>\r\n<BODY>\r\n<BR>\r\n";
	    DirList        += "<h2>Directory Listing of " + html_path + "</h2><hr>\r\n";
	    DirList        += "<table width=80%>\r\n";
	    DirList        += "<tr><td>Name</td><td>Last modified</td><td>Size</td></tr>\r\n";

	    try
	    {
		// The parent link drops the trailing '/' and then cuts at the last remaining '/'. For
		// example "/a/b/" becomes "/a/b" and then "/a". "/a/" and "/" both end up as "" and are
		// mapped to the root "/".
		string parent_path = response_path;

		// path might end with directory: by default (parent_path.Length > 1)
		if(parent_path.Length > 1)
		    parent_path = parent_path.Substring(0, parent_path.Length-1);

		// cut path to some point
		string parent_path_directory_name = parent_path.Substring(0, parent_path.LastIndexOf('/'));
		
		// this is the root of the website
		if(parent_path_directory_name == "")
		    parent_path_directory_name = "/";

		// store directory information into DirectoryInfo 
		DirectoryInfo DirectoryData = new DirectoryInfo(DirectoryName);

		// parent directory entry
		DirList   += "<tr><td><a href=\"" + System.Web.HttpUtility.HtmlEncode(parent_path_directory_name) + "\">Parent directory</a></td><td>" + 
		    DirectoryData.LastWriteTime.ToShortDateString() + "</td><td>-</td></tr>\r\n";
	
		DirectoryInfo [] subdirs = DirectoryData.GetDirectories();
		for(int i=0; i<subdirs.Length; i++)	
		{
		        DirectoryInfo subdir = subdirs[i];
			string ls_name = System.Web.HttpUtility.HtmlEncode(subdir.Name);
			DirList    += "<tr><td><a href=\"" + ls_name + "\">" +  ls_name + "</a></td><td>" + 
			subdir.LastWriteTime.ToShortDateString() + "</td><td>DIR</td></tr>\r\n";
		}

		FileInfo [] files = DirectoryData.GetFiles();
		for(int i=0; i<files.Length; i++)
		{
		    FileInfo filedata = files[i];

		    string ls_name = filedata.Name;

		    //No protected files are listed
		    if(ls_name.ToLower() == "!auth.conf")
			continue;

		    string html_name = System.Web.HttpUtility.HtmlEncode(ls_name);
		    DirList       += "<tr><td><a href=\"" + html_name + "\">" + html_name + "</a></td><td>" + 
		        filedata.LastWriteTime.ToShortDateString() + "</td><td>" + filedata.Length + "</td></tr>\r\n";
		}
	    }
	    catch
	    {
		return SendRetVal.FileError;
	    }

	    DirList += "</table>\r\n<hr>\r\n";
	    DirList +=  "Generated by " + Configuration.ServerSoftwareName + "<br>\r\n";
	    DirList += "</BODY></HTML>";

	    byte[] DirListByte = null;
	    try
	    {
		// ASCII encoding turns any non-ASCII character in names or paths into '?', and
		// Content-length is taken from these bytes, not from the string length.
		DirListByte = System.Text.Encoding.ASCII.GetBytes(DirList);
	    }
	    catch
	    {
		return SendRetVal.FileError;
	    }

	    ClearHeader();

	    try
	    {
		AddStringToHeader("HTTP/" + ReqInfo.CommandHighVerNum + "." + ReqInfo.CommandLowVerNum + " 200 OK");

		AddItemToHeader("Content-type", "text/html");
		AddItemToHeader("Date", DateTime.Now.ToString("r"));

		AddItemToHeader("Server", ServerSoftwareName);

		// Host
		if(ReqInfo.ParamHost != "")
	    	    AddItemToHeader("Host", ReqInfo.ParamHost);

		AddItemToHeader("Connection", ResponseBase.Connection2String(ReqInfo.ConnectionType));

	  	// content length
		AddItemToHeader("Content-length", DirListByte.Length.ToString());

		EndHeader();

		SendRetVal ret = SendHeader();	
		if(ret != SendRetVal.Success)
		{
		    return ret;
		}

		ret = SendData(DirListByte, DirListByte.Length);
		if(ret != SendRetVal.Success)
		{
		    return ret;
		}
	    }
	    catch
	    {
		return SendRetVal.SocketError;
	    }

	    return SendRetVal.Success;
	}
    }
}
