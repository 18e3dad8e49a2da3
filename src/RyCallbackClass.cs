using System.Web;
using System.Web.SessionState;

namespace Briviria.RyServer
{
	/// <summary>
	/// The handler that a web application maps "*.rq" to: each request goes to
	/// ReportServer.Process, which uses the session.
	/// </summary>
	public class RyCallbackClass : IHttpHandler, IRequiresSessionState
	{
		/// <summary>
		/// A new handler serves each request.
		/// </summary>
		public bool IsReusable
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Hands the request to the report server.
		/// </summary>
		/// <param name="context"></param>
		public void ProcessRequest(HttpContext context)
		{
			new ReportServer().Process();
		}
	}
}
