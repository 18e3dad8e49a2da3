/*
 * Drives ReportServer without a web server. Engine.Run turns alternating name and value arguments
 * into a Hashtable and runs ExecuteCommand on SysDB.xml. It returns the result map and the answer
 * as UTF-8 text. The tests cover the report list, adapters, errors, role handlers and logging
 * during a command, plus the dated entries of a log file.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Briviria.RyServer.Tests
{
	/// <summary>
	/// Runs a command through ReportServer on the tests' SysDB.xml.
	/// </summary>
	public static class Engine
	{
		public static readonly string SysDB = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SysDB.xml");

		public static IDictionary Run(out string text, params object[] pairs)
		{
			Hashtable values = new Hashtable();
			// Each later pair with the same name overwrites the earlier one. With an odd count of
			// arguments, the last name has no value and reading pairs[i + 1] throws.
			for(int i = 0; i < pairs.Length; i += 2)
				values[pairs[i]] = pairs[i + 1];
			MemoryStream output = new MemoryStream();
			IDictionary result = new ReportServer(SysDB).ExecuteCommand(values, output);
			text = Encoding.UTF8.GetString(output.ToArray());
			return result;
		}
	}

	public class EngineTests
	{
		[Fact]
		public void GetReportsListsTheSysDBReports()
		{
			IDictionary reports = new ReportServer(Engine.SysDB).GetReports();

			Assert.Equal("Orders", reports["orders"]);
			Assert.Equal("Echo", reports["echo"]);
			// The count has to match the Report entries in SysDB.xml.
			Assert.Equal(9, reports.Count);
		}

		[Fact]
		public void ExecuteCommandAnswersIntoTheStreamAndReturnsTheMap()
		{
			string text;
			IDictionary result = Engine.Run(out text, "MR_Perform", "Execute", "MR_Report", "echo", "Value", "hello");

			Assert.Equal(2, result["RowCount"]);
			Assert.Equal("[Data]\nValue\tUrl\tDir\nhello\t\t\nsecond\t\t\nRowCount=2\n", text);

			Hashtable values = new Hashtable { { "MRCMD", "CM_GetHeader" }, { "MR_Header", "Accept" } };
			// When no request comes in, the tests expect the Accept header to read as "".
			Assert.Equal("", new ReportServer(Engine.SysDB).ExecuteCommand(values)["Header"]);

			result = Engine.Run(out text, "MRCMD", "CM_Nothing");
			Assert.Equal("Unknown command: CM_Nothing", result["Error"]);
			// On an error, the answer text is the message alone.
			Assert.Equal("Unknown command: CM_Nothing", text);
		}

		[Theory]
		[InlineData("table")]
		[InlineData("labels")]
		[InlineData("reader")]
		public void AdapterFillsTheRowSetAfterInit(string load)
		{
			string text;
			IDictionary result = Engine.Run(out text, "MR_Perform", "Execute", "MR_Report", "echo", "Value", "v1", "Load", load);

			Assert.Null(result["Error"]);
			Assert.Contains("[Data]\nValue\tUrl\tDir\nv1\t\t\nsecond\t\t\n", text);
		}

		[Fact]
		public void AClassThatIsNotAnAdapterIsAnError()
		{
			string text;
			IDictionary result = Engine.Run(out text, "MR_Perform", "Execute", "MR_Report", "wrong");

			// The error text must carry the exception's type name.
			Assert.Contains("InvalidCastException", (string)result["Error"]);
		}

		[Fact]
		public void RoleHandlerNamesTheUsers()
		{
			string text;
			Engine.Run(out text, "MRCMD", "CM_GetUserList", "MR_Role", "managers", "Dept", "sales");
			Assert.Equal("[Users]\nann=managers\nbob=sales\n", text);

			Engine.Run(out text, "MRCMD", "CM_GetUserList", "MR_Role", "nobody");
			Assert.Equal("[Users]\n", text);
		}

		[Fact]
		public void LogReachesTheEngineOnlyWhileACommandRuns()
		{
			// The engine writes "[level] text" to standard error. The writer is restored in
			// finally so that a failing assertion cannot leave it redirected.
			TextWriter stderr = Console.Error;
			StringWriter log = new StringWriter();
			Console.SetError(log);
			try
			{
				string text;
				Engine.Run(out text, "MR_Perform", "Execute", "MR_Report", "log");
				// Outside a command, WriteError returns false and nothing reaches the log.
				Assert.False(SystemLog.WriteError("no handler"));
			}
			finally
			{
				Console.SetError(stderr);
			}
			// Removes "\r" so the check holds whichever line ending WriteLine uses.
			Assert.Contains("[1] an error\n[2] a warning\n[3] a debug note\n[4] a detail\n", log.ToString().Replace("\r", ""));
			Assert.DoesNotContain("no handler", log.ToString());
		}

		[Fact]
		public void WriteFileAppendsDatedEntries()
		{
			string file = Path.GetTempFileName();
			SystemLog.WriteFile(file, "first");
			SystemLog.WriteFile(file, "second");

			string[] lines = File.ReadAllLines(file);
			Assert.Equal(-1, File.ReadAllText(file).IndexOf('\uFEFF'));
			File.Delete(file);
			// Each entry takes three lines: a line ending in the date and a space, the message,
			// and a dashed line. Two entries therefore give 6 lines.
			Assert.Equal(6, lines.Length);
			Assert.EndsWith(DateTime.Now.ToLongDateString() + " ", lines[3]);
			Assert.Equal(new[] { "first", "second" }, new[] { lines[1], lines[4] });
			Assert.Equal("------------------------------------", lines[5]);
		}
	}
}
