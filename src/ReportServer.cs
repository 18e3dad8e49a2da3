using System;
using System.Text;
using System.IO;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Web;
using System.Web.SessionState;
using Briviria.RyServerProxy;

namespace Briviria.RyServer
{
	/// <summary>
	/// This class provides you an entrance to share Miratix Report Server in your 
	/// application. Firstly, in your application, map "*.rq" file extension to 
	/// RyCallbackClass, e.g.file extension name is *.rq,  copy "report.rq" to your 
	/// application directory and modify document root in ".rq" file to fit your 
	/// application, lastly,  use following code to access Miratix Report Server:<br>
	///    <br>
	///    http://localhost/test/report.rq?MR_Perform=Execute&MR_Type=ViewType4&Page=1.<br>
	/// </summary>
	public class ReportServer
	{
		/// <summary>
		/// These are captured from HttpContext.Current at construction and stay null when the
		/// object is built outside a request.
		/// </summary>
		internal HttpResponse response;
		internal HttpSessionState session;
		internal HttpRequest request;
		internal HttpServerUtility server;

		private String cSysDBPath;

		/// <summary>
		/// constructs.
		/// </summary>
		/// <param name="sysDBPath"></param>
		public ReportServer(String sysDBPath)
		{
			HttpContext context = HttpContext.Current;

			if(context != null)
			{
				response = context.Response;
				session = context.Session;
				request = context.Request;
				server = context.Server;
				//Trick:
				if(session != null)
				{
					// Storing any value makes the session non-empty, so ASP.NET keeps the same
					// SessionID across requests.
					session["DOT NET BUG?"] = "UGLY";
				}
			}

			// An empty path makes Process derive it from the request.
			cSysDBPath = sysDBPath;
		}

		/// <summary>
		/// constructs class.
		/// </summary>
		public ReportServer() : this("")
		{

		}
		
		/// <summary>
		/// Converts from map to dictionary.
		/// </summary>
		/// <param name="aMap"></param>
		/// <param name="ht"></param>
		private void Map2Dict(IMap aMap, IDictionary ht)
		{
			// Copies entries by index, in the order given by Count and get_Names. Keys already in
			// ht are overwritten.
			for(int i = 0; i < aMap.Count; i++)
			{
				string key = aMap.get_Names(i);
				ht[key] = aMap[key];
			}
		}

		/// <summary>
		/// converts from map to dictionary.
		/// </summary>
		/// <param name="ht"></param>
		/// <param name="map"></param>
		private void Dict2Map(IDictionary ht, TMap map)
		{
			IDictionaryEnumerator iter = ht.GetEnumerator();
			while(iter.MoveNext())
				map.SetValue((string)iter.Key, iter.Value);
		}

		private IMap ExecCommand(IDictionary Params)
		{
			return ExecCommand(Params, null);
		}

		private IMap ExecCommand(IDictionary Params, Stream output)
		{
			// As Process does for a request: the engine logs through this thread and answers
			// into the given stream.
			SysHandler sysHandler = new SysHandlerClass();
			bool registered = SystemLog.Put(sysHandler);
			try
			{
				sysHandler.SetCallbackInstance(new IAPICallback_SinkHelper(output == null ? Stream.Null : output));
				TMap mrp = new TMap();
				Dict2Map(Params, mrp);
				sysHandler.SetSysDB(cSysDBPath, "Access Miratix Report Server From .NET.");
				return new MapWraper(sysHandler.Perform(mrp));
			}
			finally
			{
				if(registered) SystemLog.Put(null);
			}
		}

		/// <summary>
		/// Returns internal map object.
		/// </summary>
		/// <param name="Params"></param>
		/// <returns></returns>
		public IDictionary ExecuteCommand(IDictionary Params)
		{
			// SortedList returns the keys in sorted order.
			IDictionary result = new SortedList();
			IMap rMap = ExecCommand(Params);
			Map2Dict(rMap, result);
			return result;
		}

		/// <summary>
		/// Returns map object.
		/// </summary>
		/// <param name="Params"></param>
		/// <param name="output"></param>
		/// <returns></returns>
		public IDictionary ExecuteCommand(IDictionary Params, Stream output)
		{
			IDictionary result = new SortedList();
			IMap rMap = ExecCommand(Params, output);
			Map2Dict(rMap, result);
			return result;
		}
		
		/// <summary>
		/// Returns report list.
		/// </summary>
		public IDictionary GetReports()
		{
			IDictionary Params = new SortedList();
			// MRCMD selects the engine command, and the list is read from the nested map
			// "ReportList".
			Params.Add("MRCMD", "CM_GetReports");
			IMap result = ExecCommand(Params);
			IMap reports = result.GetMap("ReportList");

			IDictionary report2 = new SortedList();
			Map2Dict(reports, report2);
			return report2;
		}

		//Important
		/// <summary>
		/// Bridge .Net and Delphi.
		/// </summary>
		public void Process()
		{
			Briviria.RyServerProxy.IMap mrp = null;
			SysHandler sysHandler = null;
			CallbackHttpImpl callback = null;
			try
			{
				// The logger must be registered for this thread before anything logs; earlier
				// messages are dropped because InteralWriteLog finds no entry.
				sysHandler  = new SysHandlerClass();

				//#*After System Handler has been created, we can wrap it with our
				//#* SystemLog class which ligth's up system, we can write log in 
				//#* our class.
				SystemLog.Put(sysHandler);

				//#*New Callback object.
				callback = new CallbackHttpImpl(this);
				// The callback is set before Perform so the engine can reach this request.
				sysHandler.SetCallbackInstance(callback);

				//#*Mapping .NET parameters and environment to System parameters
				//#* and environment.
				mrp = WrapParams(null);
			
				//#*Do important work below.
			
				//#*Trace out debug message.
				SystemLog.WriteDebug ("Using .NET Server...");
				SystemLog.WriteDebug("first system Database path is :" + cSysDBPath);

				//#*Setup System Database.
				//#*1.' 'means that developer didnot assign system database path with value, 
				//#* we need retrieve it from request parameters.
				if("".Equals(cSysDBPath))
				{
					// "C:\web\app" becomes "C:\web\app\SysDB.xml"; an existing trailing backslash
					// is not doubled.
					cSysDBPath = (string)mrp.get_Item("MR_InternalServerDir");
					if(cSysDBPath != null && !cSysDBPath.EndsWith("\\"))
						cSysDBPath += "\\";
					cSysDBPath += "SysDB.xml";
				}

				SystemLog.WriteDebug("At last system Database path is :" + cSysDBPath);

				sysHandler.SetSysDB(cSysDBPath, "Access Miratix Report Server From .NET.");

				//#*Lastly, Delegate control to delphi.system handler object.
				sysHandler.Perform(mrp);
			}
			catch(Exception ex)
			{
				// Errors are written into the page and also logged.
				response.Write("<br>==>Error From Process()!<br>" + ex.ToString());
				SystemLog.WriteError(ex.ToString());
			}
			finally
			{
				//#*This is super key point of below code!
				callback = null;
				// Removes this thread's log entry. Without it, a reused thread would keep the
				// released handler for its next request.
				SystemLog.Put(null);
				sysHandler = null;
				mrp = null;
				//#*explicitly indicates the garbage collector.
				//#* This is aceesory, but not necessay place!
				GC.Collect();
			}
		}

		/// <summary>
		/// convert string to unicode.
		/// </summary>
		/// <param name="src"></param>
		/// <returns></returns>
		private String ConvertToUnicode(String src)
		{
			Encoding encType = request.ContentEncoding;
			byte[] buffer = Encoding.Convert(encType, Encoding.Unicode, encType.GetBytes(src));
			return Encoding.Unicode.GetString(buffer);
		}

		/// <summary>
		/// Convert .Net Request object to Delphi Param map object.
		/// </summary>
		/// <param name="ht"></param>
		/// <returns></returns>
		private Briviria.RyServerProxy.IMap WrapParams(IDictionary ht)
		{
			TMap mrp = null;

			//#*Hold request message in mrp.
			try
			{
				mrp = new TMap(ht);

				//#*Fills in object properties.
				mrp.SetValue("MRIP_SvrURL",MakeURL());
				// PATH_INFO looks like "/test/report.rq"; MRIP_SvrPathInfo keeps the full value.
				String svrpath = request.ServerVariables.Get("PATH_INFO");
				mrp.SetValue("MRIP_SvrPathInfo", svrpath);
				//#*remove filename 
				svrpath = svrpath.Substring(0, svrpath.LastIndexOf("/") + 1);
				string internalServerDir = request.MapPath(svrpath);
				mrp.SetValue("MR_InternalServerDir", internalServerDir);
				mrp.SetValue("MRIP_RemoteAddress", request.ServerVariables.Get("REMOTE_ADDR"));
				Encoding encType = request.ContentEncoding;
				mrp.SetValue("MR_RequestEncoding", encType.WebName);

				//#*Mapping all query strings to TMapHandler.
				// Query values go in first, so a form field overwrites a query parameter with the
				// same name. Form fields are skipped when MR_BinaryPost is "true" in any letter
				// case.
				foreach(string key in request.QueryString.AllKeys)
				{
					mrp.SetValue(key, request.QueryString[key]);
				}
				if(string.Compare("true", request["MR_BinaryPost"], true) != 0)
				{
			
					foreach(string key in request.Form.AllKeys)
					{
						mrp.SetValue(key, request.Form[key]);
					}
				}

				//#*The server directory always comes from the mapped request path.
				foreach(string key in request.QueryString.AllKeys)
				{
					// Keys that differ from MR_InternalServerDir only by case, e.g.
					// "mr_internalserverdir", are overwritten with the mapped folder, and the
					// exact key is set last. A request therefore cannot choose this directory.
					if(key != null && string.Compare("MR_InternalServerDir", key, true) == 0 && !"MR_InternalServerDir".Equals(key))
						mrp.SetValue(key, internalServerDir);
				}
				foreach(string key in request.Form.AllKeys)
				{
					if(key != null && string.Compare("MR_InternalServerDir", key, true) == 0 && !"MR_InternalServerDir".Equals(key))
						mrp.SetValue(key, internalServerDir);
				}
				mrp.SetValue("MR_InternalServerDir", internalServerDir);

				// A session ID supplied in the request is kept; the ASP.NET ID is used only when
				// the value is absent or empty.
				if(mrp["MRIP_SessionID"] == null || "".Equals(mrp["MRIP_SessionID"]))
				{
					if(session != null) mrp.SetValue("MRIP_SessionID", session.SessionID);
				}
			}
			catch(Exception ex)
			{
				response.Write("<br>==>Error From WrapParams!<br>" + ex.ToString() + "<br>");
			}
			return mrp;
		}
	
		/// <summary>
		/// Construct an url of request.
		/// </summary>
		/// <returns></returns>
		private String MakeURL()
		{
			string protocol;
			if("on".Equals(request.ServerVariables.Get("HTTPS")))
				protocol="https://";
			else
				protocol="http://";
			string serverName=request.ServerVariables.Get("SERVER_NAME");
			string serverPort=request.ServerVariables.Get("SERVER_PORT");
			string requesturl=request.ServerVariables.Get("PATH_INFO");
			
			return protocol+serverName+":"+serverPort+requesturl;
		}
	}
}
