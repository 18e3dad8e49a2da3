/*
 * Provides database connection handlers that build a connection from ConnectionString, close it,
 * derive stored-procedure parameters and list schemas, tables, columns and procedures. The
 * abstract base keeps the shared conn field; each provider subclass creates it lazily in
 * GetConnection and reuses it until Close clears it. The metadata methods read conn directly, so
 * GetConnection must have set it before they are called. Each listed name becomes a key of the
 * caller's IMap with value 0. The Oracle handler reaches its provider only through reflection: the
 * connection is created by type name, and metadata comes from the connection's GetSchema
 * collections.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Web;
using System.Web.SessionState;

namespace Briviria.RyServer
{
	/// <summary>
	/// RyConnectionBase is DefaultConnectionHandler's child class, 
	/// it extends  DefaultConnectionHandler's method by adding some 
	/// public method to connect to the original db.
	/// </summary>
	public abstract class RyConnectionBase : DefaultConnectionHandler
	{
		/// <summary>
		/// class constructs.
		/// </summary>
		protected RyConnectionBase()
		{
		}

		#region IReportServerEventHandler Members

		/// <summary>
		/// Close the current connection.
		/// </summary>
		public override void Close()
		{
			if(conn != null)
			{
				// Clearing conn after closing lets the next GetConnection call in a subclass build
				// a fresh connection instead of returning the closed one.
				conn.Close();
				conn = null;
			}
		}

		#endregion

		/// <summary>
		/// This class describes database internal connection, 
		/// it contains database RDbConnect about to join. 
		/// </summary>
		protected internal IDbConnection conn = null;

		/// <summary>
		/// Return datatable from given arguments.
		/// </summary>
		/// <param name="collectionName"></param>
		/// <param name="restrictions"></param>
		/// <returns></returns>
		[SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId="System.Type.InvokeMember")]
		protected internal DataTable GetSchema(string collectionName, string[] restrictions)
		{
			// Without a connection there is nothing to query, so null is returned instead of a
			// table.
			if(conn == null) return null;
			Type T = conn.GetType();
			Type[] pT = {typeof(string),typeof(string[])};
			// The method is looked up on the runtime connection type by its (string, string[])
			// signature, so any provider connection class that has GetSchema works without a
			// compile-time reference to it.
			MethodInfo MI = T.GetMethod("GetSchema", pT);
			return (DataTable) MI.Invoke(conn, new object[]{collectionName, restrictions});
		}

		[SuppressMessage("Microsoft.Reliability", "CA2001:AvoidCallingProblematicMethods", MessageId="System.Type.InvokeMember")]
		public override bool DeriveParameters(IDbCommand cmd) 
		{
			// Tests run in order: SQL Server and OleDb commands use their builders directly, while
			// the ODBC and Oracle builders are loaded by name from the assembly that holds conn's
			// type and their static DeriveParameters is invoked by reflection.
			if (cmd is SqlCommand)
			{
				SqlCommandBuilder.DeriveParameters(cmd as SqlCommand);
			}
			else if (cmd is OleDbCommand) 
			{
				OleDbCommandBuilder.DeriveParameters(cmd as OleDbCommand);
			}
			else if (Util.IsOdbc(cmd))
			{
				// Passing true to Assembly.GetType makes it throw when the type is absent from
				// that assembly.
				Type T = conn.GetType().Assembly.GetType("System.Data.Odbc.OdbcCommandBuilder", true);
				if (T == null) throw new Exception("OdbcCommandBuilder not found.");
				T.InvokeMember("DeriveParameters", 
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.InvokeMethod, 
					null, null, new object[] {cmd});
			}
			else if (Util.IsOra(cmd))
			{
				Type T = conn.GetType().Assembly.GetType("System.Data.OracleClient.OracleCommandBuilder", true);
				if (T == null) throw new Exception("OracleCommandBuilder not found.");
				T.InvokeMember("DeriveParameters", 
					BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.InvokeMethod, 
					null, null, new object[] {cmd});
			}
			// True is returned whichever branch ran, including when the command matched no branch
			// and nothing was derived.
			return true;
		}
			
		#region Map methods


		/// <summary>
		/// Returns procedure's parameters.
		/// </summary>
		/// <param name="Schema"></param>
		/// <param name="Procedure"></param>
		/// <param name="ProcParams"></param>
		/// <returns></returns>
		public override void GetProcParams(string Schema, string Procedure, IRowSet ProcParams)
		{
			// defines RowSet structure
			ProcParams.AddField("PARAMETER_NAME", RyDataType.dtString, 256, "");
			// Field order here must match the order of values in each row added below: name,
			// direction, type name.
			ProcParams.AddField("PARAMETER_TYPE", RyDataType.dtInteger, 0, "");
			ProcParams.AddField("TYPE_NAME", RyDataType.dtString, 256, "");

			// first, create a sample command to derive parameters.
			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.StoredProcedure;
			// A non-empty schema qualifies the procedure, e.g. schema "dbo" and procedure
			// "GetOrders" give "dbo.GetOrders"; a null or empty schema leaves the bare name.
			string s = Procedure;
			if(Schema != null && !"".Equals(Schema))
				s = Schema + "." + Procedure;
			cmd.CommandText = s;

			// derive parameters
			DeriveParameters(cmd);

			// copy parameter collection to RowSet
			foreach(IDbDataParameter p in cmd.Parameters)
				if(p.Direction == ParameterDirection.Input || p.Direction == ParameterDirection.InputOutput)
				{
					// Only Input and InputOutput parameters become rows, and both are recorded as
					// ptIn; the type column holds the DbType name, e.g. DbType.Int32 becomes
					// "Int32". Output and return-value parameters are skipped.
					object[] rowData = {p.ParameterName, RyParameterType.ptIn, p.DbType.ToString()};
					ProcParams.AddRow(rowData);
				}
				
		}

		#endregion
	}

	/// <summary>
	///  provides SQL Server connection handler.
	/// </summary>
	public sealed class RyConnectionSql : RyConnectionBase
	{
		/// <summary>
		/// Returns sql Connection.
		/// </summary>
		/// <returns></returns>
		public override IDbConnection GetConnection()
		{
			// The SqlConnection is created once from ConnectionString and returned on every later
			// call until Close resets conn.
			if (conn==null)
			{
				conn = new SqlConnection(ConnectionString);
			}
			return conn;
		}

		/// <summary>
		/// Derives current command parameters.
		/// </summary>
		/// <param name="command"></param>
		/// <returns></returns>
		public override bool DeriveParameters(IDbCommand command)
		{
			// The command is cast with "as", so a command that is not a SqlCommand reaches the
			// builder as null.
			SqlCommandBuilder.DeriveParameters(command as SqlCommand);
			return true;
		}

		#region Map methods

		#region IDataHook Members

		public override void GetSchemas(IMap Schemas)
		{
			// DISTINCT in the query returns each schema name once before it is stored in the map.
			SqlDataAdapter dAdapter = new SqlDataAdapter("SELECT DISTINCT SCHEMA_NAME from INFORMATION_SCHEMA.SCHEMATA",conn as SqlConnection);
			DataTable dTable = new DataTable();
			dAdapter.Fill(dTable);
			foreach(DataRow row in dTable.Rows)
			{
				string schema = (string)row["SCHEMA_NAME"];
				Schemas[schema] = 0;
				SystemLog.WriteDebugDetail("Schema name is: " + schema);
			}
		}

		public override void GetTables(string Schema, IMap Tables)
		{
			SqlDataAdapter dAdapter = new SqlDataAdapter("SELECT TABLE_NAME from INFORMATION_SCHEMA.TABLES where TABLE_SCHEMA=@schema",conn as SqlConnection);
			// The schema is sent as a query parameter, and a null schema is replaced by an empty
			// string.
			dAdapter.SelectCommand.Parameters.AddWithValue("@schema", Schema ?? "");
			DataTable dTable = new DataTable();
			dAdapter.Fill(dTable);
			foreach(DataRow row in dTable.Rows)
			{
				string table = (string)row["TABLE_NAME"];
				Tables[table] = 0;
				SystemLog.WriteDebugDetail("Table name is: " + table);
			}
		}

		public override void GetColumns(string Schema, string Table, IMap Columns)
		{
			SqlDataAdapter dAdapter = new SqlDataAdapter("SELECT COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS where TABLE_SCHEMA=@schema and TABLE_NAME=@table",conn as SqlConnection);
			dAdapter.SelectCommand.Parameters.AddWithValue("@schema", Schema ?? "");
			// Both filters are parameters; a null schema or table becomes an empty string.
			dAdapter.SelectCommand.Parameters.AddWithValue("@table", Table ?? "");
			DataTable dTable = new DataTable();
			dAdapter.Fill(dTable);
			foreach(DataRow row in dTable.Rows)
			{
				string column = (string)row["COLUMN_NAME"];
				Columns[column] = 0;
				SystemLog.WriteDebugDetail("Column name is :" + column);
			}
		}

		public override void GetProcedures(string Schema, IMap Procedures)
		{
			SqlDataAdapter dAdapter = new SqlDataAdapter("SELECT ROUTINE_NAME from INFORMATION_SCHEMA.ROUTINES where ROUTINE_SCHEMA=@schema",conn as SqlConnection);
			dAdapter.SelectCommand.Parameters.AddWithValue("@schema", Schema ?? "");
			DataTable dTable = new DataTable();
			dAdapter.Fill(dTable);
			foreach(DataRow row in dTable.Rows)
			{
				string procedure = (string)row["ROUTINE_NAME"];
				Procedures[procedure] = 0;
				SystemLog.WriteDebugDetail("procedure name is :" + procedure);
			}
		}

		#endregion

				#endregion

		#region Utility


		internal static RyParameterType GetPType(string ptype)
		{
			if(ptype == null)
				return RyParameterType.ptUnknown;
			// Matching is exact and case-sensitive, so "IN" gives ptIn but "in" or "IN OUT" falls
			// through to ptUnknown, as does null.
			switch(ptype)
			{
				case "IN" : 
					return RyParameterType.ptIn;
				case "OUT" :
					return RyParameterType.ptOut;
				case "INOUT" : 
					return RyParameterType.ptInOut;
			}
			return RyParameterType.ptUnknown;
		}

		#endregion
	}
	
	/// <summary>
	/// RyConnectionOleDb, extending RyConnectionBase, provides database connection handler 
	/// of mr4.0 style xml and system database . OleDb technology is adopted here, 
	/// it can handle access database, sql server, and oracle.
	/// </summary>
	public sealed class RyConnectionOleDb : RyConnectionBase
	{
		/// <summary>
		/// Returns connection from the connection string.
		/// </summary>
		/// <returns></returns>
		public override IDbConnection GetConnection()
		{
			if (conn==null)
			{
				conn = new OleDbConnection(ConnectionString);
			}
			return conn;
		}


		public override bool DeriveParameters(IDbCommand command)
		{
			OleDbCommandBuilder.DeriveParameters(command as OleDbCommand);
			return true;
		}

		#region Map methods


		public override void GetSchemas(IMap Schemas)
		{
			OleDbConnection oConn = conn as OleDbConnection;
			// Three null restrictions put no filter on the schema rowset, so every schema the
			// provider reports is listed.
			DataTable dTable = oConn.GetOleDbSchemaTable(OleDbSchemaGuid.Schemata, new Object[] {null, null, null});
			foreach(DataRow row in dTable.Rows)
			{
				string schema = (string)row["SCHEMA_NAME"];
				Schemas[schema] = 0;
				SystemLog.WriteDebug("Schema name is :" + schema);
			}
		}

		public override void GetTables(string Schema, IMap Tables)
		{
			OleDbConnection oConn = conn as OleDbConnection;
			// The restrictions are catalog, schema, table name and table type; only the schema is
			// fixed here, and types are filtered below.
			DataTable dTable = oConn.GetOleDbSchemaTable(OleDbSchemaGuid.Tables, new Object[] {null, Schema, null, null});
			foreach(DataRow row in dTable.Rows)
			{
				string type = (string)row["TABLE_TYPE"];
				SystemLog.WriteDebugDetail("Table type is: " + type);
				// Wrapping the type in bars makes the test whole-word, e.g. "VIEW" gives "|VIEW|"
				// and is found, while "SYSTEM TABLE" gives "|SYSTEM TABLE|" and is not.
				if("|TABLE|VIEW|ALIAS|".IndexOf("|"+type+"|") != -1)
				{
					string table = (string)row["TABLE_NAME"];
					Tables[table] = 0;
					SystemLog.WriteDebugDetail("Table name is :" + table);
				}
			}
		}

		public override void GetColumns(string Schema, string Table, IMap Columns)
		{
			OleDbConnection oConn = conn as OleDbConnection;
			DataTable dTable = oConn.GetOleDbSchemaTable(OleDbSchemaGuid.Columns, new Object[] {null, Schema, Table, null});
			foreach(DataRow row in dTable.Rows)
			{
				string column = (string)row["COLUMN_NAME"];
				Columns[column] = 0;
				SystemLog.WriteDebugDetail("Column name is:" + column);
			}
		}

		public override void GetProcedures(string Schema, IMap Procedures)
		{
			OleDbConnection oConn = conn as OleDbConnection;
			DataTable dTable = oConn.GetOleDbSchemaTable(OleDbSchemaGuid.Procedures, new Object[] {null, Schema, null, null});
			foreach(DataRow row in dTable.Rows)
			{
				string procedure = (string)row["PROCEDURE_NAME"];
				if(procedure != null)
				{
					// A name with a ";" suffix is cut before it, e.g. "GetOrders;1" becomes
					// "GetOrders".
					if(procedure.IndexOf(';') != -1)
					{
						procedure = procedure.Substring(0, procedure.IndexOf(';'));
					}
					// A name with a space is wrapped in double quotes, e.g. Order Totals becomes
					// "Order Totals"; a null name skips both steps.
					if(procedure.IndexOf(' ') != -1)
						procedure = "\"" + procedure + "\"";
				}
				SystemLog.WriteDebugDetail("Procedure name is:" + procedure);
				Procedures[procedure] = 0;
			}
		}
		#endregion
	}

	/// <summary>
	/// RyConnectionOdbc, extending RyConnectionsBase, provides database connection 
	/// handler of mr4.0 style xml and system database. Odbc technology is adopted here, 
	/// it can handle access database, sql server, and oracle, in most cases only 
	/// RyConnectionOleDb could achieve this. 
	/// </summary>
	public class RyConnectionOdbc : RyConnectionBase
	{
		/// <summary>
		/// Not supported.
		/// </summary>
		/// <returns></returns>
		public override IDbConnection GetConnection()
		{
			// This handler never yields a connection; every call throws.
			throw new Exception("Not supported.");

		}

	}

	/// <summary>
	/// RyConnectionOracle, extending RyConnectionBase, provides Oracle connection handler.
	/// </summary>
	public class RyConnectionOracle : RyConnectionBase
	{
		/// <summary>
		/// Returns a connection from the connection string.
		/// </summary>
		/// <returns></returns>
		public override IDbConnection GetConnection()
		{
			if (conn==null)
			{
				try
				{
					// Creation is tried first with the named provider assembly, then once more
					// with null instead of the assembly name if the first attempt throws.
					conn = (IDbConnection)Util.CreateInstance("System.Data.OracleClient","System.Data.OracleClient.OracleConnection");
				}
				catch(Exception)
				{
					// maybe Visual Studio.NET environment..
					conn = (IDbConnection)Util.CreateInstance(null,"System.Data.OracleClient.OracleConnection");
				}
				// The connection string is applied only when an instance was created; otherwise
				// the failure is logged and null is returned.
				if (conn != null)
				{
					conn.ConnectionString = ConnectionString;
				}
				else
				{
					SystemLog.WriteError("can not create OracleConnection.");
				}
			}
			return conn;
		}

		#region Map methods

		public override void GetSchemas(IMap Schemas)
		{
			// The "Users" collection supplies schema names from its NAME column.
			DataTable dTable = GetSchema("Users", new string[0]);
			foreach(DataRow row in dTable.Rows)
			{
				string schema = (string)row["NAME"];
				Schemas[schema] = 0;
				SystemLog.WriteDebugDetail("Schema name is:" + schema);
			}
		}

		public override void GetTables(string Schema, IMap Tables)
		{
			DataTable dTable = GetSchema("Tables", new string[]{Schema});
			foreach(DataRow row in dTable.Rows)
			{
				string table = (string)row["TABLE_NAME"];
				Tables[table] = 0;
				SystemLog.WriteDebugDetail("Table name is:" + table);
			}
		}

		public override void GetColumns(string Schema, string Table, IMap Columns)
		{
			DataTable dTable = GetSchema("Columns", new string[]{Schema,Table});
			foreach(DataRow row in dTable.Rows)
			{
				string column = (string)row["COLUMN_NAME"];
				Columns[column] = 0;
				SystemLog.WriteDebugDetail("Column name is:" + column);
			}
		}

		public override void GetProcedures(string Schema, IMap Procedures)
		{
			// Standalone procedures are added first; package members are added below from the
			// argument list.
			DataTable dTable = GetSchema("Procedures", new string[]{Schema});
			foreach(DataRow row in dTable.Rows)
			{
				string procedure = (string)row["OBJECT_NAME"];
				Procedures[procedure] = 0;
				SystemLog.WriteDebugDetail("Procedure name is:" + procedure);
			}


			// Packages and Arguments are read for the same schema and combined: each argument row
			// names a package and a member procedure.
			dTable = GetSchema("Packages", new string[]{Schema});
			if(dTable == null) SystemLog.WriteError("table was not found.");

			DataTable pTable = GetSchema("Arguments",new string[]{Schema});
			if(pTable == null) SystemLog.WriteError("params table was not found.");

			String objectPre = "";

				foreach(DataRow pRow in pTable.Rows)
				{
					string packageName = pRow["PACKAGE_NAME"].ToString();
				
					SystemLog.WriteDebugDetail("Package name is:" + packageName);
					// The package must have a row in the Packages table whose STATUS is VALID;
					// otherwise the argument row is skipped.
					DataRow[] valids = dTable.Select("OBJECT_NAME='" + packageName + "' AND STATUS = 'VALID'");
					if(valids.Length == 0) continue;//ramdom packages
				
					string objectName = pRow["OBJECT_NAME"].ToString();
					SystemLog.WriteDebugDetail("Object name is:" + objectName);
					if(objectName == null) continue; // just a package.

					// Package members are qualified by the package, e.g. package "PKG_SALES" and
					// object "GET_TOTAL" give "PKG_SALES.GET_TOTAL".
					if(packageName != null && !"".Equals(packageName))
						objectName = packageName + "." + objectName;

					// Only the previous name is compared, ignoring case, so consecutive argument
					// rows of one procedure add it once; the same name after a different one is
					// assigned again.
					if(String.Compare(objectName, objectPre, true) != 0)
					{
						Procedures[objectName] = 0;
						objectPre = objectName;
						SystemLog.WriteDebugDetail("Procedure name is:" + objectName);
					}

				}
		}
		#endregion
	}
}
