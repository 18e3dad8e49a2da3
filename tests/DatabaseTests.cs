/*
 * Runs reports, updates, schema browsing and handler variants against a real PostgreSQL database,
 * going through Engine.Run and the connections that SysDB.xml names. Before each test the
 * constructor rebuilds schema ry with fixed order rows and a set-returning function. The tests
 * then compare the plain-text answers, the result maps and PgHandler.LastSql with exact values.
 * The last test checks that connections that cannot serve report their error in "Error".
 */
using System.Collections;
using System.Xml;
using Npgsql;
using Xunit;

namespace Briviria.RyServer.Tests
{
	/// <summary>
	/// Jobs 4 and 5 through the engine, on the PostgreSQL that SysDB.xml's "pg" connection names.
	/// </summary>
	public class DatabaseTests
	{
		/// <summary>
		/// xUnit creates a new instance for each test, so the schema is dropped and rebuilt every
		/// time. This keeps the totals raised by the update test from reaching the other tests.
		/// </summary>
		public DatabaseTests()
		{
			XmlDocument sysDB = new XmlDocument();
			sysDB.Load(Engine.SysDB);
			using(NpgsqlConnection conn = new NpgsqlConnection(((XmlElement)sysDB.SelectSingleNode("//Connection[@Name='pg']")).GetAttribute("ConnectionString")))
			{
				conn.Open();
				// acme has totals 10, 20 and 5, and zeta has 30. stock_levels keeps the rows whose
				// qty is at least min_qty.
				new NpgsqlCommand(@"drop schema if exists ry cascade; create schema ry;
					create table ry.orders(id int primary key, customer text, total int);
					insert into ry.orders values (1, 'acme', 10), (2, 'acme', 20), (3, 'acme', 5), (4, 'zeta', 30);
					create function ry.stock_levels(min_qty int) returns table(item text, qty int) language sql
					as $$ select * from (values ('nut', 5), ('gear', 12), ('bolt', 50)) s(item, qty) where qty >= min_qty $$;", conn).ExecuteNonQuery();
			}
		}

		[Fact]
		public void ExecuteRunsReportSqlAndProcedures()
		{
			string text;
			// With min 10 and customer acme, the report returns ids 1 (10) and 2 (20): id 3 falls
			// below the minimum and id 4 belongs to zeta. "Data" sorts before "RowCount", so the
			// row set comes first in the answer.
			IDictionary result = Engine.Run(out text, "MR_Perform", "Execute", "MR_Report", "orders", "min", "10", "customer", "acme");
			Assert.Equal("[Data]\nid\ttotal\n1\t10\n2\t20\nRowCount=2\n", text);
			Assert.Equal("select id, total from ry.orders where total >= cast(@min as int) and customer = @customer", PgHandler.LastSql);

			// With min_qty 10, the rows are gear 12 and bolt 50; nut 5 is left out.
			result = Engine.Run(out text, "MR_Perform", "Execute", "MR_Report", "stock", "min_qty", 10);
			Assert.Equal("[Data]\nitem\tqty\ngear\t12\nbolt\t50\nRowCount=2\n", text);
			Engine.Run(out text, "MR_Perform", "Execute", "MR_Report", "stockat", "min_qty", 10);
			Assert.Equal("[Data]\nitem\tqty\ngear\t12\nbolt\t50\nRowCount=2\n", text);
		}

		[Fact]
		public void ExecuteUpdateChangesRowsAndTestConnectAnswers()
		{
			string text;
			// Adding 1 to acme's three orders affects 3 rows, and the report that follows shows
			// 11, 21 and 6.
			IDictionary result = Engine.Run(out text, "MRCMD", "CM_ExecuteUpdate", "MR_Report", "raise", "amount", 1, "customer", "acme");
			Assert.Equal(3, result["RowsAffected"]);
			Engine.Run(out text, "MR_Perform", "Execute", "MR_Report", "orders", "min", "0", "customer", "acme");
			Assert.Equal("[Data]\nid\ttotal\n1\t11\n2\t21\n3\t6\nRowCount=3\n", text);

			Assert.Equal(0, Engine.Run(out text, "MRCMD", "CM_TestConnect", "MR_Connection", "pg")["Value"]);
		}

		[Fact]
		public void BrowsingNamesWhatTheDatabaseHolds()
		{
			string text;
			Engine.Run(out text, "MRCMD", "CM_GetSchemas", "MR_Connection", "pg");
			// Uses Contains because other schemas appear as well. The newlines ensure that "ry" is
			// a whole name.
			Assert.Contains("\nry=0\n", text);
			Engine.Run(out text, "MRCMD", "CM_GetTables", "MR_Connection", "pg", "MR_Schema", "ry");
			Assert.Equal("[Tables]\norders=0\n", text);
			Engine.Run(out text, "MRCMD", "CM_GetColumns", "MR_Connection", "pg", "MR_Schema", "ry", "MR_Table", "orders");
			// Columns come back in sorted key order, not in the table's order.
			Assert.Equal("[Columns]\ncustomer=0\nid=0\ntotal=0\n", text);
			Engine.Run(out text, "MRCMD", "CM_GetProcedures", "MR_Connection", "pg", "MR_Schema", "ry");
			Assert.Equal("[Procedures]\nstock_levels=0\n", text);
			Engine.Run(out text, "MRCMD", "CM_GetProcParams", "MR_Connection", "pg", "MR_Schema", "ry", "MR_Procedure", "stock_levels");
			Assert.Equal("[ProcParams]\nPARAMETER_NAME\tPARAMETER_TYPE\tTYPE_NAME\nmin_qty\tptIn\tInt32\n", text);
		}

		[Fact]
		public void HandlerDecidesHowParametersAreWritten()
		{
			string text;
			Engine.Run(out text, "MR_Perform", "Execute", "MR_Report", "qmark", "a", "1", "b", "2");
			Assert.Equal("select ?, ?", PgHandler.LastSql);

			// Cleared here, so the null check below passes only if the takeover run never set it.
			PgHandler.LastSql = null;
			Engine.Run(out text, "MR_Perform", "Execute", "MR_Report", "takeover", "who", "command");
			Assert.Equal("[Data]\nwho\nhandler\nRowCount=1\n", text);
			Assert.Null(PgHandler.LastSql);
		}

		[Theory]
		[InlineData("nullconn", "MUST NOT return null from GetConnection method.")]
		[InlineData("notahandler", "Class System.Text.StringBuilder must implement Briviria.RyServer.DefaultConnectionHandler.")]
		[InlineData("odbc", "Not supported.")]
		public void ConnectionsThatCannotServeAreErrors(string connection, string error)
		{
			string text;
			IDictionary result = Engine.Run(out text, "MRCMD", "CM_TestConnect", "MR_Connection", connection);
			Assert.Contains(error, (string)result["Error"]);
		}
	}
}
