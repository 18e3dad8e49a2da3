// STAND-IN: the report engine's type library, which cannot be had here. These are only the
// members that Briviria.RyServer calls or implements; SysHandlerClass.cs holds the engine.
namespace Briviria.RyServerProxy
{
	/// <summary>
	/// The engine's name/value map.
	/// </summary>
	public interface IMap
	{
		int Count{get;}
		bool BinaryOnly{get;}
		void Clear();
		object GetBinary(bool Compress);
		string GetXML();
		int IndexOfName(string Name);
		string get_Names(int Index);
		object get_Item(string Name);
		void set_Item(string Name, object Value);
		IMap GetMap(string Key);
		IRowSet GetRowSet(string Key);
	}

	/// <summary>
	/// The engine's row set; the field type is the project's own RyDataType.
	/// </summary>
	public interface IRowSet
	{
		void AddField(string fieldName, object fieldType, int fieldSize, string fieldLabel);
		int AddRow(object[] rowData);
		int FieldCount{get;}
		int RowCount{get;}
	}

	/// <summary>
	/// The context of a command.
	/// </summary>
	public interface IServerContext
	{
		string GetParameter(string name);
		void SetParameter(string name, string val);
	}

	/// <summary>
	/// A database connection as the engine uses it.
	/// </summary>
	public interface IDBConnection
	{
		void Execute(string SQL, IMap Params, IRowSet RowSet, out int RowsAffacted);
		void ExecuteUpdate(string SQL, IMap Params, out int RowsAffacted);
		void ExecuteProcedure(string ProcName, IMap Params, IRowSet RowSet);
		void BeginTrans();
		void CommitTrans();
		void RollbackTrans();
		void TestConnect(out int Value);
		void Close();
		void GetColumns(string Schema, string Table, IMap Columns);
		void GetProcParams(string Schema, string Procedure, IRowSet ProcParams);
		void GetProcedures(string Schema, IMap Procedures);
		void GetSchemas(IMap Schemas);
		void GetTables(string Schema, IMap Tables);
	}

	/// <summary>
	/// A role's event handler.
	/// </summary>
	public interface IEventHandler
	{
		void GetUserList(string RoleName, IMap Users);
	}

	/// <summary>
	/// Makes the application's classes for the engine.
	/// </summary>
	public interface IInstanceProvider
	{
		void ExecClassAdapter(string AssemblyName, string ClassName, IServerContext Context, IRowSet RowSet);
		void GetDBConnection(string AssemblyName, string ClassName, IServerContext Context, string ConnectionString, out IDBConnection DBValue);
		void GetEventHandler(string AssemblyName, string HandleClass, IServerContext Context, out IEventHandler HandlerValue);
	}

	/// <summary>
	/// The request and response the engine answers through.
	/// </summary>
	public interface ICallbackHTTP : IInstanceProvider
	{
		void RequestBinaryRead(ref object aCount, out object aData);
		void RequestGetHeader(string HeaderName, out string Value);
		void ResponseAddHeader(string HeaderName, string HeaderValue);
		void ResponseBinaryWrite(object Data);
		void ResponseClear();
		void ResponseFlush();
		void ResponseIsClientAlive(out bool isConnected);
		void ResponseSetContentType(string ContentType);
		void ResponseSetStatus(int StatusCode, string StatusText);
		void ResponseWrite(string Data);
		void ServerExecute(string PagePath, object ContextData);
		void ServerMapPath(string virtualDir, out string realDir);
		void SessionAbandon();
		void SessionGetAttribute(string Key, out object Value);
	}

	/// <summary>
	/// The engine's system handler.
	/// </summary>
	public interface SysHandler
	{
		void SetCallbackInstance(ICallbackHTTP Callback);
		void SetSysDB(string Path, string Note);
		IMap Perform(IMap Params);
		void WriteLog(string Text, sbyte Level);
	}
}
