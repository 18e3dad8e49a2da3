/*
 * Adapts the engine's RyServerProxy interfaces to the RyServer-side interfaces that user code
 * works with. MapWraper and ServerContextWraper forward each call to the wrapped proxy object, and
 * maps or rowsets reached through a map come back wrapped too. RowSetWraper forwards field and row
 * additions and adds loaders that copy a DataTable or IDataReader into the proxy rowset, mapping
 * .NET column types to RyDataType. UserListHandler goes the other way, exposing a
 * DefaultEventHandler to the engine as a proxy event handler.
 */
using System;
using Briviria.RyServerProxy;

namespace Briviria.RyServer
{
	#region Map Wraper

	
	internal class MapWraper : IMap
	{
		private Briviria.RyServerProxy.IMap map = null;

		internal MapWraper(Briviria.RyServerProxy.IMap map)
		{
			this.map = map;
		}

		#region IMap 成员

		int RyServer.IMap.Count
		{
			get
			{
				return map.Count;
			}
		}

		object RyServer.IMap.this[string Name]
		{
			get
			{
				return map.get_Item(Name);
			}
			set
			{
				map.set_Item(Name,value);
			}
		}

		void RyServer.IMap.Clear()
		{
			map.Clear();
		}

		string RyServer.IMap.get_Names(int Index)
		{
			return map.get_Names(Index);
		}

		int RyServer.IMap.IndexOfName(string Name)
		{
			return map.IndexOfName(Name);
		}

		/// <summary>
		/// Nested maps and rowsets are wrapped on each call, so every call returns a new wrapper
		/// object.
		/// </summary>
		RyServer.IMap RyServer.IMap.GetMap(string Key)
		{
			return new Briviria.RyServer.MapWraper(map.GetMap(Key));
		}

		RyServer.IRowSet RyServer.IMap.GetRowSet(string Key)
		{
			return new Briviria.RyServer.RowSetWraper(map.GetRowSet(Key));
		}

		#endregion
	}
	#endregion

	#region Row Set Wraper


	/// <summary>
	/// 包装传入的数据集
	/// </summary>
	internal class RowSetWraper : IRowSet
	{
		private Briviria.RyServerProxy.IRowSet rowset = null;

	
		internal RowSetWraper(Briviria.RyServerProxy.IRowSet rowset)
		{
			this.rowset = rowset;
		}

		#region IRowSet 成员

		//本方法主要用于 LoadFromDataTable 与 LoadFromDataReader 
		//功能是计算数据类型，并转换
		//返回值，表示转换后的数据类型。
		//aType：字段的 .NET 数据类型，
		private RyDataType TypeToRyType(System.Type aType)
		{
			//文本
			if(aType == typeof(string) || aType == typeof(System.Char))
				return RyDataType.dtString;
			//整期
			if(	aType == typeof(System.Boolean) ||
				aType == typeof(System.Byte)    ||
				aType == typeof(System.SByte)   ||
				aType == typeof(System.Int16)   ||
				aType == typeof(System.Int32)   ||
				aType == typeof(System.Int64)	||
				aType == typeof(System.UInt16)  ||
				aType == typeof(System.UInt32)	||
				aType == typeof(System.UInt64))
				return RyDataType.dtInteger;
			//浮点
			if(	aType == typeof(System.Single) ||
				aType == typeof(System.Decimal)||
				aType == typeof(System.Double))
				return RyDataType.dtDouble;
			//二进制
			if(aType == typeof(System.Byte[]) || 
				aType == typeof(System.SByte[]))
				return RyDataType.dtBlob;
			//日期
			if(aType == typeof(DateTime))
				return RyDataType.dtDateTime;
			//内存数据库跟日期对不上的数据类型,当作文本来处理
			return RyDataType.dtString;
		}

		public void AddField(string fieldName, RyDataType fieldType, int fieldSize, string fieldLabel)
		{
			rowset.AddField(fieldName,fieldType,fieldSize,fieldLabel);
		}

		/// <summary>
		/// The shorter overloads fill in an empty label, and then a size of 0.
		/// </summary>
		public void AddField(string fieldName, RyDataType fieldType, int fieldSize)
		{
			AddField(fieldName,fieldType,fieldSize,"");
		}

		public void AddField(string fieldName, RyDataType fieldType)
		{
			AddField(fieldName,fieldType,0);
		}

		public int AddRow(object[] rowData)
		{
			return rowset.AddRow(rowData);
		}

		/// <summary>
		/// Adds one field per column, using the column's MaxLength as its size and, when labelMap
		/// is given, the label stored under the column name (null if absent). Rows are added until
		/// AddRow returns -1. The result is the rowset's total RowCount, which also includes rows
		/// present before this call.
		/// </summary>
		public int LoadFromDataTable(System.Data.DataTable table, System.Collections.Hashtable labelMap)
		{
			foreach(System.Data.DataColumn column in table.Columns)
			{
				if(labelMap==null)
					AddField(column.ColumnName,TypeToRyType(column.DataType),column.MaxLength);
				else
					AddField(column.ColumnName,TypeToRyType(column.DataType),column.MaxLength,(string)labelMap[column.ColumnName]);
			}

			foreach(System.Data.DataRow row in table.Rows)
			{
				if(AddRow(row.ItemArray)==-1)
					break;
			}

			return rowset.RowCount;
		}

		public int LoadFromDataTable(System.Data.DataTable table)
		{
			return LoadFromDataTable(table,null);
		}

		public int LoadFromDataReader(System.Data.IDataReader reader, System.Collections.Hashtable labelMap)
		{
			// Field definitions come from the reader's schema table, one per row: ColumnName,
			// ColumnSize, and DataType mapped through TypeToRyType, so Int64 gives dtInteger,
			// Decimal gives dtDouble and Guid falls back to dtString.
			System.Data.DataTable meta = reader.GetSchemaTable();

			foreach(System.Data.DataRow row in meta.Rows)
			{
				if(labelMap==null)
					AddField((string)row["ColumnName"],TypeToRyType((System.Type)row["DataType"]),(int)row["ColumnSize"]);
				else
					AddField((string)row["ColumnName"],TypeToRyType((System.Type)row["DataType"]),(int)row["ColumnSize"],(string)labelMap[row["ColumnName"]]);
			}

			// One value buffer, sized to the column count, is refilled for every row.
			object[] rowValue = new object[meta.Rows.Count];

			int rows = 0;
			// rows counts only the rows AddRow accepted: if the third row returns -1, the loop
			// breaks before the increment and 2 is returned.
			for(;reader.Read();rows++)
			{
				//复制数据
				for(int i = 0 ; i < reader.FieldCount ; i++)
				{
					rowValue[i] = reader[i];
				}

				//写入内存数据库
				if(AddRow(rowValue)==-1)
					break;
			}

			return rows;
		}

		public int LoadFromDataReader(System.Data.IDataReader reader)
		{
			return LoadFromDataReader(reader,null);
		}

		public int FieldCount
		{
			get
			{
				return rowset.FieldCount;
			}
		}

		public int RowCount
		{
			get
			{
				return rowset.RowCount;
			}
		}

		#endregion
	}
	#endregion

	#region Server Context Wraper
	internal class ServerContextWraper : IServerContext
	{
		private Briviria.RyServerProxy.IServerContext ctx = null;

		internal ServerContextWraper(Briviria.RyServerProxy.IServerContext ctx)
		{
			this.ctx = ctx;
		}

		#region IServerContext 成员

		string RyServer.IServerContext.GetParameter(string name)
		{
			return ctx.GetParameter(name);
		}

		void RyServer.IServerContext.SetParameter(string name, string val)
		{
			ctx.SetParameter(name,val);
		}

		#endregion
	}
	#endregion

	#region 权限管理事件调用对象
	/// <summary>
	/// Exposes a DefaultEventHandler to the engine; GetUserList passes it the role name and the
	/// user map wrapped as a RyServer map.
	/// </summary>
	public class UserListHandler : Briviria.RyServerProxy.IEventHandler
	{
		private Briviria.RyServerProxy.IServerContext FContext = null;

		private Briviria.RyServer.DefaultEventHandler FHandler = null;

		//其他构造函数
		public UserListHandler(DefaultEventHandler handle)
		{
			FHandler = handle;
		}

		public UserListHandler()
		{
		}

		#region 覆盖父类方法

		public void GetUserList(string RoleName, Briviria.RyServerProxy.IMap Users)
		{
			FHandler.GetUserList(RoleName,new Briviria.RyServer.MapWraper(Users));
		}


		#endregion
	}
	#endregion
}
