using System.Collections;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Briviria.RyServerProxy;

namespace Briviria.RyServer
{
	/// <summary>
	/// Defines field type in IDataSet.
	/// </summary>
	public enum RyDataType
	{
		/// <summary>
		/// dtString.
		/// </summary>
		dtString = 0,
		/// <summary>
		/// dtInteger.
		/// </summary>
		dtInteger = 1,
		/// <summary>
		/// dtDouble.
		/// </summary>
		dtDouble = 2,
		/// <summary>
		/// dtDateTime.
		/// </summary>
		dtDateTime = 3,
		/// <summary>
		/// dtClob.
		/// </summary>
		dtClob = 4,
		/// <summary>
		/// dtBlob.
		/// </summary>
		dtBlob = 5
	}

	/// <summary>
	/// IMap, support map operations.
	/// </summary>
	public interface IMap
	{
		/// <summary>
		/// Returns map count.
		/// </summary>
		int Count{get;}

		/// <summary>
		/// Returns value, in some implementations, it is read only.
		/// </summary>
		object this[string Name]{get; set;}

		/// <summary>
		/// Clears all entries.
		/// </summary>
		void Clear();

		/// <summary>
		/// Returns entry name by specified index.
		/// </summary>
		/// <param name="Index"></param>
		/// <returns></returns>
		string get_Names(int Index);

		/// <summary>
		/// Returns entries' index.
		/// </summary>
		/// <param name="Name"></param>
		/// <returns></returns>
		int IndexOfName(string Name);

		/// <summary>
		/// Returns nested map.
		/// </summary>
		/// <param name="Key"></param>
		/// <returns></returns>
		IMap GetMap(string Key);

		/// <summary>
		/// Returns RowSet.
		/// </summary>
		/// <param name="Key"></param>
		/// <returns></returns>
		IRowSet GetRowSet(string Key);
	}

	/// <summary>
	/// IRowSet provides all methods to access its fields and rows.
	/// </summary>
	public interface IRowSet
	{
		/// <summary>
		/// Adds field.
		/// </summary>
		/// <param name="fieldName">specific column name</param>
		/// <param name="fieldType">specific column type</param>
		/// <param name="fieldSize">specific column size</param>
		/// <param name="fieldLabel">specific column label</param>
		void AddField(string fieldName, RyDataType fieldType, int fieldSize, string fieldLabel);

		/// <summary>
		/// Adds field.
		/// </summary>
		/// <param name="fieldName"></param>
		/// <param name="fieldType"></param>
		void AddField(string fieldName, RyDataType fieldType);

		/// <summary>
		/// Adds field.
		/// </summary>
		/// <param name="fieldName"></param>
		/// <param name="fieldType"></param>
		/// <param name="fieldSize"></param>
		void AddField(string fieldName, RyDataType fieldType, int fieldSize);

		/// <summary>
		/// Adds a row of data to row collection.
		/// </summary>
		/// <param name="rowData">A row of object</param>
		int AddRow(object[] rowData);

		/// <summary>
		/// Accepts ADO.NET DataTable.
		/// </summary>
		/// <param name="table"></param>
		/// <returns></returns>
		int LoadFromDataTable(DataTable table);

		/// <summary>
		/// Accepts ADO.NET DataTable.
		/// </summary>
		/// <param name="table"></param>
		/// <param name="labelMap"></param>
		/// <returns></returns>
		int LoadFromDataTable(DataTable table, Hashtable labelMap);

		/// <summary>
		/// Accepts ADO.NET IDataReader.
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		int LoadFromDataReader(IDataReader reader);

		/// <summary>
		/// Accepts ADO.NET IDataReader.
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="labelMap"></param>
		/// <returns></returns>
		int LoadFromDataReader(IDataReader reader, Hashtable labelMap);

		/// <summary>
		/// Returns all columns count.
		/// </summary>
		int FieldCount{get;}

		/// <summary>
		/// Returns all rows count.
		/// </summary>
		int RowCount{get;}
	}

	/// <summary>
	/// IServerContext, define normal internal environment of server.
	/// </summary>
	public interface IServerContext
	{
		/// <summary>
		/// Returns a parameter value by specified name.
		/// </summary>
		/// <param name="name">The name of parameter</param>
		/// <returns></returns>
		string GetParameter(string name);

		/// <summary>
		/// Sets a parameter value.
		/// </summary>
		/// <param name="name"></param>
		/// <param name="val"></param>
		void SetParameter(string name, string val);
	}

	/// <summary>
	/// DefaultEventHandler provides default implementation of reportserver event handler.
	/// </summary>
	public abstract class DefaultEventHandler
	{

		/// <summary>
		/// Set from within this assembly and exposed read-only to subclasses through ServerContext;
		/// it is null until set.
		/// </summary>
		internal IServerContext context = null;
		/// <summary>
		/// constructor.
		/// </summary>
		protected DefaultEventHandler(){}

		/// <summary>
		/// DefaultConnectionHandler.
		/// </summary>
		public void DefaultConnectionHandler(){}

		/// <summary>
		/// Returns user ids form given role.
		/// </summary>
		/// <param name="RoleName"></param>
		/// <param name="IUsers"></param>
		public virtual void  GetUserList(string RoleName, IMap IUsers)
		{
			// The default only logs the role name and adds no users; subclasses fill IUsers.
			SystemLog.WriteDebug("Role name is : "+ RoleName);
		}

		/// <summary>
		/// Returns ServerContext property;
		/// </summary>
		protected IServerContext ServerContext
		{
			get
			{
				return context;
			}
		}

	}
}
