// STAND-IN: a plain replacement for the report engine, which is a separate program that cannot be
// had here. It reads reports, connections and roles from the system database (an XML file), runs
// each command through the project's callback and answers as plain text; see README.md.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace Briviria.RyServerProxy
{
	/// <summary>
	/// The engine's sorted name/value map. A nested map or row set is stored under its key and
	/// made on first use.
	/// </summary>
	internal class EngineMap : IMap
	{
		private SortedList items = new SortedList();

		public int Count { get { return items.Count; } }

		public bool BinaryOnly { get { return false; } }

		public void Clear()
		{
			items.Clear();
		}

		public object GetBinary(bool Compress)
		{
			return Encoding.UTF8.GetBytes(GetXML());
		}

		public string GetXML()
		{
			XmlDocument doc = new XmlDocument();
			doc.AppendChild(doc.CreateElement("Map"));
			foreach(DictionaryEntry e in items)
			{
				XmlElement item = doc.CreateElement("Item");
				item.SetAttribute("Name", (string)e.Key);
				item.InnerText = Convert.ToString(e.Value);
				doc.DocumentElement.AppendChild(item);
			}
			return doc.OuterXml;
		}

		public int IndexOfName(string Name)
		{
			return items.IndexOfKey(Name);
		}

		public string get_Names(int Index)
		{
			return (string)items.GetKey(Index);
		}

		public object get_Item(string Name)
		{
			return items[Name];
		}

		public void set_Item(string Name, object Value)
		{
			items[Name] = Value;
		}

		public IMap GetMap(string Key)
		{
			if(!(items[Key] is EngineMap)) items[Key] = new EngineMap();
			return (IMap)items[Key];
		}

		public IRowSet GetRowSet(string Key)
		{
			if(!(items[Key] is EngineRowSet)) items[Key] = new EngineRowSet();
			return (IRowSet)items[Key];
		}

		/// <summary>
		/// Writes "name=value" lines; a nested map or row set follows a "[name]" line.
		/// </summary>
		internal void Write(StringBuilder text)
		{
			foreach(DictionaryEntry e in items)
			{
				if(e.Value is EngineMap || e.Value is EngineRowSet)
				{
					text.Append('[').Append(e.Key).Append("]\n");
					if(e.Value is EngineMap) ((EngineMap)e.Value).Write(text);
					else ((EngineRowSet)e.Value).Write(text);
				}
				else
					text.Append(e.Key).Append('=').Append(e.Value).Append('\n');
			}
		}
	}

	/// <summary>
	/// The engine's row set: field names and a copy of each row.
	/// </summary>
	internal class EngineRowSet : IRowSet
	{
		private List<string> fields = new List<string>();
		private List<object[]> rows = new List<object[]>();

		public void AddField(string fieldName, object fieldType, int fieldSize, string fieldLabel)
		{
			fields.Add(fieldName);
		}

		public int AddRow(object[] rowData)
		{
			rows.Add((object[])rowData.Clone());
			return rows.Count - 1;
		}

		public int FieldCount { get { return fields.Count; } }

		public int RowCount { get { return rows.Count; } }

		/// <summary>
		/// Writes the field names, then each row, tab-separated.
		/// </summary>
		internal void Write(StringBuilder text)
		{
			text.Append(string.Join("\t", fields)).Append('\n');
			foreach(object[] row in rows)
				text.Append(string.Join("\t", row)).Append('\n');
		}
	}

	/// <summary>
	/// A command's context: its parameters are the command's parameter map.
	/// </summary>
	internal class EngineContext : IServerContext
	{
		private IMap parameters;

		internal EngineContext(IMap parameters)
		{
			this.parameters = parameters;
		}

		public string GetParameter(string name)
		{
			object value = parameters.get_Item(name);
			return value == null ? null : value.ToString();
		}

		public void SetParameter(string name, string val)
		{
			parameters.set_Item(name, val);
		}
	}

	/// <summary>
	/// The engine. An unknown command answers 400, an unknown name 404, any other error 500.
	/// </summary>
	public class SysHandlerClass : SysHandler
	{
		private ICallbackHTTP callback = null;
		private string sysDB = null;

		public void SetCallbackInstance(ICallbackHTTP Callback)
		{
			callback = Callback;
		}

		public void SetSysDB(string Path, string Note)
		{
			sysDB = Path;
		}

		public void WriteLog(string Text, sbyte Level)
		{
			Console.Error.WriteLine("[" + Level + "] " + Text);
		}

		public IMap Perform(IMap Params)
		{
			EngineMap result = new EngineMap();
			EngineContext context = new EngineContext(Params);
			try
			{
				if(string.Compare("true", context.GetParameter("MR_BinaryPost"), true) == 0)
					EchoPost(result);
				else
				{
					Run(context.GetParameter("MRCMD") ?? context.GetParameter("MR_Perform"), Params, context, result);
					WriteText(result);
				}
			}
			catch(Exception e)
			{
				int status = e is ArgumentException ? 400 : e is KeyNotFoundException ? 404 : 500;
				result.set_Item("Error", e.Message);
				callback.ResponseClear();
				callback.ResponseSetStatus(status, status == 400 ? "Bad Request" : status == 404 ? "Not Found" : "Internal Server Error");
				callback.ResponseSetContentType("text/plain; charset=utf-8");
				callback.ResponseWrite(e.Message);
			}
			callback.ResponseFlush();
			return result;
		}

		private void WriteText(EngineMap result)
		{
			if(!ClientAlive()) return;
			StringBuilder text = new StringBuilder();
			result.Write(text);
			callback.ResponseSetContentType("text/plain; charset=utf-8");
			callback.ResponseWrite(text.ToString());
		}

		private bool ClientAlive()
		{
			bool alive;
			callback.ResponseIsClientAlive(out alive);
			return alive;
		}

		/// <summary>
		/// Sends the posted body back as it came.
		/// </summary>
		private void EchoPost(EngineMap result)
		{
			MemoryStream body = new MemoryStream();
			while(true)
			{
				object count = 4096;
				object data;
				callback.RequestBinaryRead(ref count, out data);
				if((int)count == 0) break;
				body.Write((byte[])data, 0, (int)count);
			}
			result.set_Item("Length", (int)body.Length);
			if(ClientAlive())
			{
				callback.ResponseSetContentType("application/octet-stream");
				callback.ResponseBinaryWrite(body.ToArray());
			}
		}

		private void Run(string command, IMap p, EngineContext context, EngineMap result)
		{
			string value;
			switch(command)
			{
				case "CM_GetReports":
					IMap list = result.GetMap("ReportList");
					foreach(XmlElement report in Entries("Report"))
						list.set_Item(report.GetAttribute("Name"), report.GetAttribute("Title"));
					break;
				case "Execute":
					Execute(context.GetParameter("MR_Report"), p, context, result);
					break;
				case "CM_ExecuteUpdate":
					XmlElement update = Find("Report", context.GetParameter("MR_Report"));
					Use(update.GetAttribute("Connection"), context, db =>
					{
						int rows;
						db.BeginTrans();
						try
						{
							db.ExecuteUpdate(update.GetAttribute("SQL"), p, out rows);
						}
						catch
						{
							db.RollbackTrans();
							throw;
						}
						db.CommitTrans();
						result.set_Item("RowsAffected", rows);
					});
					break;
				case "CM_TestConnect":
					Use(context.GetParameter("MR_Connection"), context, db =>
					{
						int test;
						db.TestConnect(out test);
						result.set_Item("Value", test);
					});
					break;
				case "CM_GetSchemas":
					Use(context.GetParameter("MR_Connection"), context, db => db.GetSchemas(result.GetMap("Schemas")));
					break;
				case "CM_GetTables":
					Use(context.GetParameter("MR_Connection"), context, db => db.GetTables(context.GetParameter("MR_Schema"), result.GetMap("Tables")));
					break;
				case "CM_GetColumns":
					Use(context.GetParameter("MR_Connection"), context, db => db.GetColumns(context.GetParameter("MR_Schema"), context.GetParameter("MR_Table"), result.GetMap("Columns")));
					break;
				case "CM_GetProcedures":
					Use(context.GetParameter("MR_Connection"), context, db => db.GetProcedures(context.GetParameter("MR_Schema"), result.GetMap("Procedures")));
					break;
				case "CM_GetProcParams":
					Use(context.GetParameter("MR_Connection"), context, db => db.GetProcParams(context.GetParameter("MR_Schema"), context.GetParameter("MR_Procedure"), result.GetRowSet("ProcParams")));
					break;
				case "CM_GetUserList":
					XmlElement role = Find("Role", context.GetParameter("MR_Role"));
					IEventHandler handler;
					callback.GetEventHandler(role.GetAttribute("Assembly"), role.GetAttribute("Handler"), context, out handler);
					handler.GetUserList(role.GetAttribute("Name"), result.GetMap("Users"));
					break;
				case "CM_GetHeader":
					callback.RequestGetHeader(context.GetParameter("MR_Header"), out value);
					result.set_Item("Header", value);
					break;
				case "CM_MapPath":
					callback.ServerMapPath(context.GetParameter("MR_Path"), out value);
					result.set_Item("Path", value);
					break;
				case "CM_GetSession":
					object session;
					callback.SessionGetAttribute(context.GetParameter("MR_Key"), out session);
					result.set_Item("Value", session);
					break;
				case "CM_Logout":
					callback.SessionAbandon();
					break;
				case "CM_ServerExecute":
					callback.ServerExecute(context.GetParameter("MR_Page"), p);
					break;
				default:
					throw new ArgumentException("Unknown command: " + command);
			}
		}

		/// <summary>
		/// Runs a report on its adapter class, or on its connection's SQL or procedure.
		/// </summary>
		private void Execute(string name, IMap p, EngineContext context, EngineMap result)
		{
			XmlElement report = Find("Report", name);
			IRowSet rows = result.GetRowSet("Data");
			if(report.HasAttribute("Adapter"))
				callback.ExecClassAdapter(report.GetAttribute("Assembly"), report.GetAttribute("Adapter"), context, rows);
			else
				Use(report.GetAttribute("Connection"), context, db =>
				{
					int count;
					if(report.HasAttribute("SQL"))
						db.Execute(report.GetAttribute("SQL"), p, rows, out count);
					else
						db.ExecuteProcedure(report.GetAttribute("Procedure"), p, rows);
				});
			result.set_Item("RowCount", rows.RowCount);
			callback.ResponseAddHeader("Content-Disposition", "inline; filename=" + name + ".txt");
		}

		/// <summary>
		/// Gets the named connection from the project, does the work and closes it.
		/// </summary>
		private void Use(string name, IServerContext context, Action<IDBConnection> work)
		{
			XmlElement connection = Find("Connection", name);
			IDBConnection db;
			callback.GetDBConnection(connection.GetAttribute("Assembly"), connection.GetAttribute("Class"), context, connection.GetAttribute("ConnectionString"), out db);
			try
			{
				work(db);
			}
			finally
			{
				db.Close();
			}
		}

		private XmlNodeList Entries(string kind)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(sysDB.Replace('\\', '/'));
			return doc.DocumentElement.GetElementsByTagName(kind);
		}

		private XmlElement Find(string kind, string name)
		{
			foreach(XmlElement entry in Entries(kind))
				if(entry.GetAttribute("Name") == name) return entry;
			throw new KeyNotFoundException("Unknown " + kind + ": " + name);
		}
	}
}
