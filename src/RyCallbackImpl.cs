/*
 * Supplies the callback objects the report engine calls through the RyServerProxy interfaces.
 * CallbackBase builds user classes by reflection (data adapters, connection handlers and event
 * handlers), gives each a wrapped server context, and hands back proxy-facing objects such as
 * DBConn and UserListHandler. CallbackHttpImpl adds the HTTP side by forwarding reads, writes,
 * headers, session lookups and page execution to the ASP.NET request, response, session and server
 * objects taken from a ReportServer at construction. IAPICallback_SinkHelper implements the same
 * HTTP interface over a plain output stream, where only written bytes, written text and flushes
 * reach the stream.
 */
using System;
using System.IO;
using Briviria.RyServerProxy;

namespace Briviria.RyServer
{
	internal class CallbackBase : Briviria.RyServerProxy.IInstanceProvider
	{
		#region IInstanceProvider Members

		/// <summary>
		/// Creates the named class, which must derive from DefaultDataAdapter or the cast fails,
		/// then sets its context and rowset wrappers before calling Execute so the adapter sees
		/// both when it runs.
		/// </summary>
		public void ExecClassAdapter(string AssemblyName, string ClassName, Briviria.RyServerProxy.IServerContext Context, Briviria.RyServerProxy.IRowSet RowSet)
		{
			try
			{

				DefaultDataAdapter adapter = (DefaultDataAdapter)Util.CreateInstance(AssemblyName, ClassName);

				adapter.svrCtx = new ServerContextWraper(Context);
				adapter.rowset = new RowSetWraper(RowSet);

				adapter.Execute();
			}
			catch(Exception e)
			{
				// Any failure, a bad cast included, is rethrown as a plain Exception whose message
				// is the full text of the original, stack trace and all; each method of
				// CallbackBase does the same.
				throw new Exception(e.ToString());
			}
		}

		public void GetDBConnection(string AssemblyName, string ClassName, Briviria.RyServerProxy.IServerContext Context, string ConnectionString,
			out Briviria.RyServerProxy.IDBConnection DBValue)
		{
			try
			{
				

				object obj = null;
				// On a runtime of version 2.0 or later the four built-in connection class names
				// are constructed directly and AssemblyName is ignored; any other name, or an
				// older runtime, falls through to reflection.
				if(Util.VerCompatible(2,0))
				{
					if("Briviria.RyServer.RyConnectionSql".Equals(ClassName))
					{
						obj = new Briviria.RyServer.RyConnectionSql();
					}
					else if("Briviria.RyServer.RyConnectionOracle".Equals(ClassName))
					{
						obj = new Briviria.RyServer.RyConnectionOracle();
					}
					else if("Briviria.RyServer.RyConnectionOleDb".Equals(ClassName))
					{
						obj = new Briviria.RyServer.RyConnectionOleDb();
					}
					else if("Briviria.RyServer.RyConnectionOdbc".Equals(ClassName))
					{
						obj = new Briviria.RyServer.RyConnectionOdbc();
					}
				}
				if(obj == null)
				{
					obj = Util.CreateInstance(AssemblyName,ClassName);
				}
				// The type check happens in DBConn, which rejects objects that are not
				// DefaultConnectionHandler subclasses.
				DBValue = new DBConn(obj,Context,ConnectionString);
			}
			catch(Exception e)
			{
				DBValue = null;
				GC.Collect();
				throw new Exception(e.ToString());
			}
		}

		public void GetEventHandler(string AssemblyName, string HandleClass, Briviria.RyServerProxy.IServerContext Context,
			out Briviria.RyServerProxy.IEventHandler HandlerValue)
		{
			try
			{
				// The created class must derive from DefaultEventHandler; the engine receives it
				// wrapped in UserListHandler, which forwards GetUserList to it.
				DefaultEventHandler handler = (DefaultEventHandler)Util.CreateInstance(AssemblyName, HandleClass);
				handler.context = new ServerContextWraper(Context);
				HandlerValue = new UserListHandler(handler);
			}
			catch(Exception e)
			{
				HandlerValue = null;
				throw new Exception(e.ToString());
			}
		}
		#endregion
	}


	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	internal class CallbackHttpImpl:CallbackBase,Briviria.RyServerProxy.ICallbackHTTP
	{
		public int m_dwCookie;

		private System.Web.HttpResponse response = null;
		private System.Web.SessionState.HttpSessionState session = null;
		private System.Web.HttpRequest request = null;
		private System.Web.HttpServerUtility server = null;

		/// <summary>
		/// The four ASP.NET objects are copied out of the server here, so this instance stays bound
		/// to the objects the server held at that moment.
		/// </summary>
		internal CallbackHttpImpl(ReportServer svr):base()
		{
			m_dwCookie=0;
			response = svr.response;
			session = svr.session;
			request = svr.request;
			server = svr.server;
		}

		#region ICallbackHTTP 成员

		/// <summary>
		/// Does a single Read of at most aCount bytes and returns only the bytes actually read. For
		/// example, asking for 4096 when 100 remain sets aCount to 100 and returns a 100-byte
		/// array; at end of stream the count is 0 and the array is empty.
		/// </summary>
		public void RequestBinaryRead(ref object aCount, out object aData)
		{
			int count = (int)aCount;
			byte[] data = new byte[count];
			Stream inputStream = request.InputStream;

			int actualcount = inputStream.Read(data,0,count);
			byte[] result = new byte[actualcount];
			Array.Copy(data,result,actualcount);

			aCount = actualcount;
			aData = result;
		}

		public void ResponseAddHeader(string HeaderName, string HeaderValue)
		{
			response.AddHeader(HeaderName,HeaderValue);
		}

		public void ResponseBinaryWrite(object Data)
		{
			Stream output = response.OutputStream;
			byte[] bytes = (byte[])Data;
			output.Write(bytes,0,bytes.Length);
		}

		public void ResponseClear()
		{
			response.Clear();
		}

		public void ResponseFlush()
		{
			response.Flush();
		}

		public void ResponseIsClientAlive(out bool isConnected)
		{
			isConnected = response.IsClientConnected;
		}

		public void ResponseSetContentType(string ContentType)
		{
			response.ContentType = ContentType;
		}

		public void ResponseWrite(string Data)
		{
			response.Output.Write(Data);
		}

		public void ServerExecute(string PagePath, object ContextData)
		{
			// The context data is in session under this key only while the executed page runs, and
			// is removed once Execute returns.
			session["MR_ReportContext"] = ContextData;
			server.Execute(PagePath);
			session.Remove("MR_ReportContext");
		}

		public void ServerMapPath(string virtualDir, out string realDir)
		{
			realDir = server.MapPath(virtualDir);
		}

		public void SessionAbandon()
		{
			session.Abandon();
		}

		public void SessionGetAttribute(string Key, out object Value)
		{
			Value = session[Key];
		}

		public void RequestGetHeader(string HeaderName, out string Value)
		{
			// Looks the name up as a server variable first and, if that is null or empty, again
			// with the HTTP_ prefix; for example, if ACCEPT yields nothing, HTTP_ACCEPT is tried.
			Value = request.ServerVariables[HeaderName];
			if(Value == null || Value.Length==0)
			{
				Value = request.ServerVariables["HTTP_"+HeaderName];
			}
		}


		public void ResponseSetStatus(int StatusCode, string StatusText)
		{
			response.StatusCode = StatusCode;
			response.StatusDescription = StatusText;
		}
		#endregion
	}

	[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
	internal class IAPICallback_SinkHelper:CallbackBase,Briviria.RyServerProxy.ICallbackHTTP
	{
		private Stream output = null;

		internal IAPICallback_SinkHelper(Stream output):base()
		{
			this.output = output;
		}

		#region ICallbackHTTP 成员

		public void RequestBinaryRead(ref object aCount, out object aData)
		{
			// There is no request behind this stream, so reads report zero bytes and no data.
			aCount = 0;
			aData = null;
		}

		public void ResponseAddHeader(string HeaderName, string HeaderValue)
		{
		}

		public void ResponseBinaryWrite(object Data)
		{
			byte[] bytes = (byte[])Data;
			output.Write(bytes,0,bytes.Length);
		}

		public void ResponseClear()
		{
		}

		public void ResponseFlush()
		{
			output.Flush();
		}

		public void ResponseIsClientAlive(out bool isConnected)
		{
			// With no HTTP client behind the stream, the caller is always told it is connected.
			isConnected = true;
		}

		public void ResponseSetContentType(string ContentType)
		{
		}


		public void ResponseSetStatus(int StatusCode, string StatusText)
		{
		}

		public void ResponseWrite(string Data)
		{
			// A new writer wraps the stream on every call and is flushed but not disposed, because
			// disposing it would close the shared output stream. Text goes out in the writer's
			// default UTF-8 encoding.
			System.IO.StreamWriter writer = new System.IO.StreamWriter(output);
			writer.Write(Data);
			writer.Flush();
		}

		public void ServerExecute(string PagePath, object ContextData)
		{
		}

		public void ServerMapPath(string virtualDir, out string realDir)
		{
			realDir = "";
		}

		public void SessionAbandon()
		{
		}

		public void SessionGetAttribute(string Key, out object Value)
		{
			Value = null;
		}

		public void RequestGetHeader(string HeaderName, out string Value)
		{
			Value = "";
		}

		#endregion
	}
}
