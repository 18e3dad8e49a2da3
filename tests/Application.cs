/*
 * Supplies the application classes that the tests' commands reach by assembly and class name.
 * EchoAdapter stores the "Value" parameter in Init and later builds a two-row table from it,
 * loading that table into the row set in one of three ways. LogAdapter writes one message at each
 * log level, and RoleHandler fills the user map. PgHandler opens PostgreSQL, records the parsed
 * SQL and lists schemas, tables, columns and functions. Its subclasses change only the
 * placeholder, the parameter names or the pre-parse step, and NullHandler hands back no
 * connection.
 */
using System.Collections;
using System.Data;
using Npgsql;

// The application's side: the classes that the tests' SysDB.xml names by assembly and class.
namespace Briviria.RyServer.Tests
{
	/// <summary>
	/// Loads the command's values, read through ServerContext, as the "Load" value says.
	/// </summary>
	public class EchoAdapter : DefaultDataAdapter
	{
		/// <summary>
		/// Set in Init and read in PrepareData, so the first row holds the command's Value only if
		/// Init runs first; the tests expect "v1" there.
		/// </summary>
		private string value;

		protected override void Init()
		{
			value = ServerContext.GetParameter("Value");
		}

		protected override void PrepareData(IRowSet rowset)
		{
			DataTable table = new DataTable();
			table.Columns.Add("Value");
			table.Columns.Add("Url");
			table.Columns.Add("Dir");
			// Run through ExecuteCommand, the tests expect Url and Dir to be empty ("hello\t\t").
			// Over HTTP they expect the request URL without its query, and the web folder.
			table.Rows.Add(value, ServerContext.GetParameter("MRIP_SvrURL"), ServerContext.GetParameter("MR_InternalServerDir"));
			table.Rows.Add("second", "", "");
			// "labels" adds a label for the Value column, and "reader" goes through a data reader.
			// Any other value, including "table" or none, loads the table directly. The tests
			// expect the same "Value\tUrl\tDir" header in all three cases.
			switch(ServerContext.GetParameter("Load"))
			{
				case "labels":
					rowset.LoadFromDataTable(table, new Hashtable { { "Value", "The value" } });
					break;
				case "reader":
					rowset.LoadFromDataReader(table.CreateDataReader());
					break;
				default:
					rowset.LoadFromDataTable(table);
					break;
			}
		}
	}

	public class LogAdapter : DefaultDataAdapter
	{
		protected override void PrepareData(IRowSet rowset)
		{
			// The tests expect these four messages at levels 1 to 4, in this order.
			SystemLog.WriteError("an error");
			SystemLog.WriteWarn("a warning");
			SystemLog.WriteDebug("a debug note");
			SystemLog.WriteDebugDetail("a detail");
		}
	}

	public class RoleHandler : DefaultEventHandler
	{
		public override void GetUserList(string RoleName, IMap IUsers)
		{
			// For role "managers" with Dept "sales", the answer is "ann=managers" and "bob=sales".
			IUsers["ann"] = RoleName;
			IUsers["bob"] = ServerContext.GetParameter("Dept");
		}
	}

	public class PlainRoleHandler : DefaultEventHandler
	{
	}

	/// <summary>
	/// PostgreSQL through Npgsql; keeps the last SQL that DBConn parsed.
	/// </summary>
	public class PgHandler : RyConnectionBase
	{
		/// <summary>
		/// This field is static, so every handler and subclass shares it. Tests set it to null to
		/// tell whether AfterParseSql ran.
		/// </summary>
		public static string LastSql;

		public override IDbConnection GetConnection()
		{
			// The connection is made on the first call and reused on later calls of the same
			// instance.
			if(conn == null) conn = new NpgsqlConnection(ConnectionString);
			return conn;
		}

		public override bool DeriveParameters(IDbCommand command)
		{
			NpgsqlCommandBuilder.DeriveParameters((NpgsqlCommand)command);
			return true;
		}

		public override void AfterParseSql(IDbCommand cmd, IMap Params)
		{
			LastSql = cmd.CommandText;
		}

		public override void GetSchemas(IMap Schemas)
		{
			Fill(Schemas, GetSchema("Schemata", new string[0]), "schema_name");
		}

		public override void GetTables(string Schema, IMap Tables)
		{
			Fill(Tables, GetSchema("Tables", new string[] { null, Schema }), "table_name");
		}

		public override void GetColumns(string Schema, string Table, IMap Columns)
		{
			Fill(Columns, GetSchema("Columns", new string[] { null, Schema, Table }), "column_name");
		}

		public override void GetProcedures(string Schema, IMap Procedures)
		{
			// Uses conn directly, so GetConnection must already have made it and the connection
			// must be open.
			NpgsqlCommand cmd = new NpgsqlCommand("select routine_name from information_schema.routines where routine_schema = @schema", (NpgsqlConnection)conn);
			cmd.Parameters.AddWithValue("schema", Schema);
			DataTable table = new DataTable();
			table.Load(cmd.ExecuteReader());
			Fill(Procedures, table, "routine_name");
		}

		private static void Fill(IMap names, DataTable table, string column)
		{
			foreach(DataRow row in table.Rows)
				names[(string)row[column]] = 0;
		}
	}

	public class PlaceHolderHandler : PgHandler
	{
		public override string ParamPlaceHolder()
		{
			// With "?" as the placeholder, the tests expect two parameters to parse as "select ?,
			// ?".
			return "?";
		}
	}

	/// <summary>
	/// Names the derived parameters with '@', as SQL Server's provider does.
	/// </summary>
	public class AtPrefixHandler : PgHandler
	{
		public override bool DeriveParameters(IDbCommand command)
		{
			// The base class derives the names first; each then gets a prefix, so min_qty becomes
			// @min_qty. The tests expect the same rows as without the prefix.
			base.DeriveParameters(command);
			foreach(IDataParameter p in command.Parameters)
				p.ParameterName = "@" + p.ParameterName;
			return true;
		}
	}

	public class TakeOverHandler : PgHandler
	{
		public override bool BeforeParseSql(IDbCommand cmd, IMap Params)
		{
			// With this parameter added and true returned, the tests expect the row "handler"
			// rather than the command's "who" value, and no AfterParseSql call.
			cmd.Parameters.Add(new NpgsqlParameter("who", "handler"));
			return true;
		}
	}

	public class NullHandler : DefaultConnectionHandler
	{
		public override IDbConnection GetConnection()
		{
			// The tests expect the error "MUST NOT return null from GetConnection method." for
			// this handler.
			return null;
		}
	}
}
