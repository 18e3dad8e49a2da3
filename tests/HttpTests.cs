/*
 * Serves the example web.config and nginx.conf from a web folder under the test output. Each test
 * first copies the Briviria assemblies into its bin folder, then starts fastcgi-mono-server4 on
 * port 9000 and nginx on 8080. Requests to report.rq are retried until both servers answer, and
 * Dispose kills both processes after every test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace Briviria.RyServer.Tests
{
	/// <summary>
	/// Job 1 as a browser meets it: the example's web.config and nginx.conf on a web folder of
	/// the tests' own, under fastcgi-mono-server4 behind nginx on 127.0.0.1.
	/// </summary>
	public class HttpTests : IDisposable
	{
		private static readonly string web = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
		private readonly HttpClient client = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8080/") };
		private readonly Process fastcgi;
		private readonly Process nginx;

		public HttpTests()
		{
			Directory.CreateDirectory(Path.Combine(web, "bin"));
			// Overwrites existing files, so a rerun picks up freshly built assemblies.
			foreach(string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "Briviria.*"))
				File.Copy(file, Path.Combine(web, "bin", Path.GetFileName(file)), true);
			fastcgi = Process.Start("fastcgi-mono-server4", "/applications=/:" + web + " /socket=tcp:127.0.0.1:9000");
			// -p makes the relative "-c nginx.conf" resolve inside the web folder.
			nginx = Process.Start("nginx", "-p " + web + "/ -c nginx.conf -e stderr");
		}

		public void Dispose()
		{
			nginx.Kill();
			fastcgi.Kill();
		}

		private async Task<HttpResponseMessage> Get(string query)
		{
			// Retries once a second while nginx answers 502 or refuses the connection. On try 60
			// it returns any response, and the filter lets the exception escape.
			for(int wait = 0; ; wait++)
			{
				try
				{
					HttpResponseMessage response = await client.GetAsync("report.rq?" + query);
					if(response.StatusCode != HttpStatusCode.BadGateway || wait == 60) return response;
				}
				catch(HttpRequestException) when(wait < 60)
				{
				}
				await Task.Delay(1000);
			}
		}

		[Fact]
		public async Task ReportRequestsReachTheEngine()
		{
			string text = await (await Get("MRCMD=CM_GetReports")).Content.ReadAsStringAsync();
			Assert.StartsWith("[ReportList]\necho=Echo\n", text);

			// "%20" arrives as a space, so the Value column reads "hi there".
			HttpResponseMessage response = await Get("MR_Perform=Execute&MR_Report=echo&MR_Type=ViewType4&Page=1&Value=hi%20there");
			Assert.Equal(HttpStatusCode.OK, response.StatusCode);
			Assert.Contains("\nhi there\thttp://127.0.0.1:8080/report.rq\t" + web, await response.Content.ReadAsStringAsync());

			byte[] body = { 0, 1, 2, 255, 13, 10, 128 };
			// Not retried: this relies on the earlier Gets having found both servers up.
			response = await client.PostAsync("report.rq?MR_BinaryPost=true", new ByteArrayContent(body));
			Assert.Equal(body, await response.Content.ReadAsByteArrayAsync());

			response = await Get("MR_Perform=Execute&MR_Report=missing");
			// A report name that is not found gives 404, with the bare message as the body.
			Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
			Assert.Equal("Unknown Report: missing", await response.Content.ReadAsStringAsync());
		}
	}
}
