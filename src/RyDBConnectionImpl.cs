/*
 * Bridges the engine's IDBConnection calls to a user-supplied DefaultConnectionHandler subclass.
 * DBConn gets its ADO.NET connection lazily from the handler and opens it on demand. For plain SQL
 * it rewrites :name markers into the provider's parameter syntax and fills the parameters from the
 * engine's map; for stored procedures it derives the parameter list and fills the inputs by name.
 * Query results go into the engine's rowset through RowSetWraper, and the handler's virtual hooks
 * let a subclass override the prefix, placeholder, parsing and derivation steps and serve the
 * schema lookups.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using Briviria.RyServerProxy;

namespace Briviria.RyServer
{
	/// <summary>
	/// 数据库连接实现
	/// </summary>
	internal class DBConn : Briviria.RyServerProxy.IDBConnection
	{
		//框架实现的 IDBConnection，调用用户实现的 DefaultConnectionHandler 来实现 IDBConnection 接口
		
		private System.Data.IDbConnection conn = null;
		/// <summary>
		/// Set once in the constructor together with its context and connection string; every other
		/// method calls through it.
		/// </summary>
		private DefaultConnectionHandler handler = null;

		/// <summary>
		/// Anything not derived from DefaultConnectionHandler is logged and rejected with an
		/// exception. Otherwise the handler gets the wrapped context and connection string before
		/// any connection is requested from it.
		/// </summary>
		public DBConn(object handler,Briviria.RyServerProxy.IServerContext context,string ConnectionString)
		{
			string error;

			try
			{
				if(!(handler is DefaultConnectionHandler))
				{
					error = "Class " + handler.GetType() + " must implement " + typeof(DefaultConnectionHandler) + ".";
					SystemLog.WriteError(error);
					throw new Exception(error);
				}
				else
				{
					this.handler = (DefaultConnectionHandler)handler;
					this.handler.svrCtx = new ServerContextWraper(context);
					this.handler.connectionString = ConnectionString;
					SystemLog.WriteDebug("ConnectionString is set.");
				}

			}
			catch(Exception e)
			{
				error = e.ToString();
				SystemLog.WriteError(error);
				throw new Exception(error);
			}
		}

		//打开数据库连接
		private void Open()
		{
			// The connection is requested from the handler only once and is then cached for this
			// DBConn's lifetime. Later calls reuse it and reopen it only when its state is Closed.
			// Each interface operation calls this first, and ParamPrefix relies on conn being set.
			string error;
			//连接 为空
			if(conn==null)
			{
				conn = handler.GetConnection();
				if(conn == null)
				{
					error = "Class " + handler.GetType() + " MUST NOT return null from GetConnection method.";
					SystemLog.WriteError(error);
					throw new Exception(error);
				}
			}
			if(conn.State == ConnectionState.Closed)
				conn.Open();

			SystemLog.WriteDebug("Connection timeout is :" + conn.ConnectionTimeout.ToString());
		}

		//给 SQL 参数赋值
		private void OneParam(System.Data.IDbCommand cmd,string name,object val,char pc)
		{
			//创建 IDataParameter 对象
			System.Data.IDataParameter dp = cmd.CreateParameter();

			// Only the '@' prefix is written into the parameter name: with '@' the name id becomes
			// @id, while with ':' or any other prefix the bare id is used.
			if('@'.Equals(pc))
				dp.ParameterName = "" + pc + name; //Sql&Oledb&Odbc
			else
				dp.ParameterName = name; //C#&VB
			dp.Value = val;

			SystemLog.WriteDebug("Parameter Name is:" + dp.ParameterName);
			SystemLog.WriteDebug("Value is :" + val);
			//创建参数
			cmd.Parameters.Add(dp);
		}

		/// <summary>
		/// Takes the first character of the handler's prefix if it returns one; otherwise it uses
		/// ':' when the connection's type name contains OracleClient, and '@' for all else. conn
		/// must already be set, so Open has to run before this.
		/// </summary>
		private char ParamPrefix()
		{
			string prefix = handler.ParamPrefix();

			//null 或 无长度时判断具体类型
			if(prefix!=null && prefix.Length>0)
				return prefix[0];

			//实现动态匹配ORACLE参数前缀（系统要求）
			if(Util.IsOra(conn))
				return ':';

			return '@';
		}

		/// <summary>
		/// A non-null handler value wins, even an empty string. Otherwise OleDb commands get the
		/// positional '?' and all others get '', which keeps names inline behind the prefix.
		/// </summary>
		private string ParamPlaceHolder(System.Data.IDbCommand cmd)
		{
			//代替 @xxx 中的参数
			string SqlHolder = handler.ParamPlaceHolder();

			//先尝试用户实现的父类函数
			if(SqlHolder!=null)
				return SqlHolder;
			
			//在尝试根据类型判断
			if(cmd is System.Data.OleDb.OleDbCommand)
				return "?";

			//默认为 ""
			return "";
		}

		//处理 SQL 中的参数（本地代码用：xxx,远程用 @xxx）
		private void ProcSqlParams(System.Data.IDbCommand cmd,Briviria.RyServerProxy.IMap Params)
		{
			// The prefix and placeholder are resolved before BeforeParseSql is called. If that
			// hook returns true, the command text and parameters stay as the handler left them and
			// AfterParseSql is not called.
			char pc = ParamPrefix();
			string SqlHolder = ParamPlaceHolder(cmd);

			if(handler.BeforeParseSql(cmd,new MapWraper(Params)))
				return;

			string SQL = cmd.CommandText; //原始 SQL

			char[] arrSqlChar = SQL.ToCharArray();
			System.Text.StringBuilder xParamName = new System.Text.StringBuilder();
			System.Text.StringBuilder xSQL = new System.Text.StringBuilder();

			bool iscap = false; //当前字符处于参数字符状态

			// Scans character by character: a colon starts a name, letters, digits and underscores
			// extend it, and any other character ends it and adds one parameter. With placeholder
			// '' and prefix '@', 'id=:id and n=:n' becomes 'id=@id and n=@n'; with '?' it becomes
			// 'id=? and n=?', with one positional parameter per marker, in order.
			foreach(char xCh in arrSqlChar)
			{
				if(xCh == ':')
				{
					//引用前缀
					iscap = true;
					xParamName.Length = 0;

					//占位字符
					if("".Equals(SqlHolder))
						xSQL.Append(pc);
				}
				else
				{
					if(iscap)
					{
						if((xCh>='0' && xCh<='9') ||
							(xCh>='A' && xCh<='Z') ||
							(xCh>='a' && xCh<='z') ||
							(xCh=='_'))
						{
							xParamName.Append(xCh);

							if("".Equals(SqlHolder))
								xSQL.Append(xCh);
						}
						else
						{
							iscap = false;

							//写入参数
							OneParam(cmd,xParamName.ToString(),Params.get_Item(xParamName.ToString()),pc);

							
							if(!"".Equals(SqlHolder))
								xSQL.Append(SqlHolder);
							xSQL.Append(xCh);//将当前字符插入

						}
					}
					else
					{
						xSQL.Append(xCh);
					}
				}


			}

			//处理最后的参数
			if(iscap)
			{
				// A name that runs to the end of the text has no terminating character, so it is
				// closed here.
				OneParam(cmd,xParamName.ToString(),Params.get_Item(xParamName.ToString()),pc);
				if(!"".Equals(SqlHolder))
					xSQL.Append(SqlHolder);
			}

			cmd.CommandText = xSQL.ToString();
			handler.AfterParseSql(cmd,new MapWraper(Params));

		}

		//处理存储过程中的参数（本地代码用：xxx,远程用 @xxx）
		private void ProcParams(System.Data.IDbCommand cmd,Briviria.RyServerProxy.IMap Params)
		{

			// A handler that returns true has filled cmd.Parameters itself. Otherwise the built-in
			// builders are tried for SqlClient, OleDb, ODBC and Oracle; any other provider gets no
			// derived parameters and the loop below has nothing to fill.
			if(!handler.DeriveParameters(cmd))
			{
				if(cmd is System.Data.SqlClient.SqlCommand)
				{
					System.Data.SqlClient.SqlCommandBuilder.DeriveParameters(cmd as System.Data.SqlClient.SqlCommand);
				}
				else if(cmd is System.Data.OleDb.OleDbCommand)
				{
					System.Data.OleDb.OleDbCommandBuilder.DeriveParameters(cmd as System.Data.OleDb.OleDbCommand);
				}
				else if(Util.IsOdbc(cmd))
				{
					object[] oParams = new object[1];
					oParams[0] = cmd;


					// The ODBC and Oracle builders are found by name in the assembly of the
					// connection's own type and invoked as static methods through reflection, with
					// the command as the single argument.
					Type type = conn.GetType().Assembly.GetType("System.Data.Odbc.OdbcCommandBuilder",true);
					if(type==null)
					{
						SystemLog.WriteError("OdbcCommandBuilder not found.");
						throw new Exception("OdbcCommandBuilder not found.");
					}

					type.InvokeMember("DeriveParameters",System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod,null,null,oParams);
				}
				else if(Util.IsOra(cmd))
				{

					object[] oParams = new object[1];
					oParams[0] = cmd;

					Type type = conn.GetType().Assembly.GetType("System.Data.OracleClient.OracleCommandBuilder",true);
					if(type==null)
					{
						SystemLog.WriteError("OracleCommandBuilder not found.");
						throw new Exception("OracleCommandBuilder not found.");
					}

					type.InvokeMember("DeriveParameters",System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.InvokeMethod,null,null,oParams);
				}


			}

			// Derived names may carry the provider's prefix, e.g. "@id"; the map holds "id".
			char pc = ParamPrefix();
			// Only input and input-output parameters are filled from the map; output and
			// return-value parameters are left as derivation produced them.
			foreach(System.Data.IDbDataParameter parm in cmd.Parameters)
			{
				//只处理输入参数
				if (parm.Direction == ParameterDirection.Input || parm.Direction == ParameterDirection.InputOutput)
				{
					//计算出的名
					string name = parm.ParameterName;
					// Only one leading character equal to the current prefix is removed; a name
					// without it is looked up as it stands.
					if(name.Length>0 && name[0]==pc)
						name = name.Substring(1);
					parm.Value = Params.get_Item(name);
				}
			}
		}


		#region 实现 Briviria.RyServerProxy.IDBConnection 接口

		//执行 SQL 语句(提供给扩展元素)
		void Briviria.RyServerProxy.IDBConnection.Execute(string SQL, Briviria.RyServerProxy.IMap Params, Briviria.RyServerProxy.IRowSet RowSet, out int RowsAffacted)
		{
			try
			{
				Open();

				IDbCommand cmd = conn.CreateCommand();
				cmd.CommandText = SQL;

				ProcSqlParams(cmd,Params);

				RowSetWraper rsWraper = new RowSetWraper(RowSet);

				//让用具实现 DataTable 与直接接收 DataReader 的过程
				IDataReader reader = cmd.ExecuteReader();
				try
				{
					// RowsAffacted here is the number of rows loaded into the rowset, not a
					// database update count.
					RowsAffacted = rsWraper.LoadFromDataReader(reader);
				}
				finally
				{
					// The reader is closed even when loading throws.
					reader.Close();
				}
	
			}
			catch(Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		//执行 SQL 语句
		void Briviria.RyServerProxy.IDBConnection.ExecuteUpdate(string SQL, Briviria.RyServerProxy.IMap Params, out int RowsAffacted)
		{
			try
			{
				Open();

				IDbCommand cmd = conn.CreateCommand();
				cmd.CommandText = SQL;
				ProcSqlParams(cmd,Params);

				// Here the count is whatever the provider's ExecuteNonQuery reports.
				RowsAffacted = cmd.ExecuteNonQuery();
			}
			catch(Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		//执行存储过程
		void Briviria.RyServerProxy.IDBConnection.ExecuteProcedure(string ProcName, Briviria.RyServerProxy.IMap Params, Briviria.RyServerProxy.IRowSet RowSet)
		{
			try
			{
				Open();

				IDbCommand cmd = conn.CreateCommand();
				// The built-in DeriveParameters calls need a stored-procedure command, so the type
				// and name are set before ProcParams.
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = ProcName;

				ProcParams(cmd,Params);

				RowSetWraper rsWraper = new RowSetWraper(RowSet);
				IDataReader reader = cmd.ExecuteReader();
				try
				{
					rsWraper.LoadFromDataReader(reader);
				}
				finally
				{
					reader.Close();
				}
			}
			catch(Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		//开始事务
		void Briviria.RyServerProxy.IDBConnection.BeginTrans()
		{
			//不写事务代码，令客户在扩展元素的事件中自行控制
		}

		//提交事务
		void Briviria.RyServerProxy.IDBConnection.CommitTrans()
		{
			//不写事务代码，令客户在扩展元素的事件中自行控制
		}

		//回滚事务
		void Briviria.RyServerProxy.IDBConnection.RollbackTrans()
		{
			//不写事务代码，令客户在扩展元素的事件中自行控制
		}

		//测试数据库是否可用
		void Briviria.RyServerProxy.IDBConnection.TestConnect(out int Value)
		{
			//用 conn = null 或 conn 未打开判断是不是第一次连接，如果
			//不正确会出现测试把连接关掉的情况 
			bool hadOpen = (conn==null || conn.State==ConnectionState.Closed);

			// hadOpen is true when the connection did not exist or was closed, which means this
			// test opened it, so it is closed again afterwards; an already open connection stays
			// open. Value is 0 on success, and any failure throws instead.
			try
			{
				Open();
				Value = 0;

				if(hadOpen)
				{
					conn.Close();
				}
			}
			catch(Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		//关闭数据库连接
		void Briviria.RyServerProxy.IDBConnection.Close()
		{
			//不关闭 conn，此处只负责引擎的释放
			try
			{
				handler.Close();
			}
			catch(Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		//获取数据库对象定义
		void Briviria.RyServerProxy.IDBConnection.GetColumns(string Schema, string Table, Briviria.RyServerProxy.IMap Columns)
		{
			try
			{
				// Each schema lookup opens the connection first and then leaves the work to the
				// handler, whose default versions only log their arguments or do nothing.
				Open();

				//增加一层以上结构
				handler.GetColumns(Schema,Table,new MapWraper(Columns));

			}
			catch(Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		void Briviria.RyServerProxy.IDBConnection.GetProcParams(string Schema, string Procedure, Briviria.RyServerProxy.IRowSet ProcParams)
		{
			try
			{
				Open();

				handler.GetProcParams(Schema,Procedure,new RowSetWraper(ProcParams));
			}
			catch(Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		void Briviria.RyServerProxy.IDBConnection.GetProcedures(string Schema, Briviria.RyServerProxy.IMap Procedures)
		{
			try
			{
				Open();

				handler.GetProcedures(Schema,new MapWraper(Procedures));
			}
			catch(Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		void Briviria.RyServerProxy.IDBConnection.GetSchemas(Briviria.RyServerProxy.IMap Schemas)
		{
			try
			{
				Open();
				handler.GetSchemas(new MapWraper(Schemas));
			}
			catch(Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		void Briviria.RyServerProxy.IDBConnection.GetTables(string Schema, Briviria.RyServerProxy.IMap Tables)
		{
			try
			{
				Open();
				handler.GetTables(Schema,new MapWraper(Tables));
			}
			catch(Exception e)
			{
				throw new Exception(e.ToString());
			}
		}

		#endregion
	}

	/// <summary>
	/// 设备连接处理类
	/// </summary>
	public abstract class DefaultConnectionHandler
	{
		/// <summary>
		/// Both are filled by DBConn's constructor after the subclass is built, so they still hold
		/// null and "" inside a subclass constructor; subclasses read them through ServerContext
		/// and ConnectionString.
		/// </summary>
		internal IServerContext svrCtx = null;
		internal string connectionString = "";

		#region 构造函数
		public DefaultConnectionHandler()
		{

		}
		#endregion

		/// <summary>
		/// 返回 ServerContext
		/// </summary>
		protected IServerContext ServerContext
		{
			get
			{
				return svrCtx;
			}
		}

		/// <summary>
		/// 当前连接字符串
		/// </summary>
		protected string ConnectionString
		{
			get
			{
				return connectionString;
			}
		}

		//获取数据库连接
		public abstract System.Data.IDbConnection GetConnection();

		#region 设置扩展属性
		/// <summary>
		/// Return true after filling command.Parameters to replace DBConn's built-in derivation;
		/// the default false keeps it.
		/// </summary>
		public virtual bool DeriveParameters(System.Data.IDbCommand command)
		{
			return false;
		}
		#endregion

		//用户实现代码
		public virtual void Close()
		{
			SystemLog.WriteDebug("connection was closed.");
		}


		//读取列名
		public virtual void GetColumns(string Schema, string Table, IMap Columns)
		{
			SystemLog.WriteDebug("Schema name is : " + Schema);
			SystemLog.WriteDebug("Table name is : " + Table);
		}

		//读取过程参数
		public virtual void GetProcParams(string Schema, string Procedure, IRowSet ProcParams)
		{
			SystemLog.WriteDebug("Schema name is : " + Schema);
			SystemLog.WriteDebug("Procedure name is : " + Procedure);
		}

		//读取过程
		public virtual void GetProcedures(string Schema, IMap Procedures)
		{
			SystemLog.WriteDebug("Schema name is : " + Schema);
		}

		//读取数据库集合
		public virtual void GetSchemas(IMap Schemas)
		{
		}

		//读取表
		public virtual void GetTables(string Schema, IMap Tables)
		{
			SystemLog.WriteDebug("Schema name is : " + Schema);
		}

		//参数前缀(返回 null 或 空 采用系统配置)
		public virtual string ParamPrefix()
		{
			// Only the first character of a non-empty result is used.
			return null;
		}

		//参数占位（用于代替 :name 的字符）
		public virtual string ParamPlaceHolder()
		{
			// null lets DBConn choose; "" keeps names inline after the prefix; any other string
			// replaces each :name marker and makes the parameters positional.
			return null;
		}

		//开始解析 SQL 语句
		public virtual bool BeforeParseSql(System.Data.IDbCommand cmd, IMap Params)
		{
			// Returning true skips DBConn's :name rewriting and the AfterParseSql call, leaving
			// the command exactly as the hook set it up.
			return false;
		}

		//分析完 SQL 语句
		public virtual void AfterParseSql(System.Data.IDbCommand cmd, IMap Params)
		{
		}

	}


}
