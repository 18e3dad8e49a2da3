/*
 * Static helpers used across the server: creating user classes by name through reflection, copying
 * between maps and dictionaries, checking the runtime version, and detecting the data provider
 * from a type name.
 */
using System;

namespace Briviria.RyServer
{
	internal class Util
	{
		//创建一个类实例
		//如果指定了程序集名，则从该程序集创建类的实例；
		//否则在当前应用程序域已加载的所有程序集中查找Class的类型对象，找到则创建实例，找不到则抛出异常
		internal static object CreateInstance(string assemblyName, string className)
		{
			// A whitespace-only assembly name counts as absent; when one is given, Activator loads
			// the type from that assembly and the handle is unwrapped.
			if (assemblyName != null && !("".Equals(assemblyName.Trim())))
			{
				System.Runtime.Remoting.ObjectHandle h = Activator.CreateInstance(
					assemblyName, className);
				return h.Unwrap();
			}
			else
			{
				System.Reflection.Assembly[] arr = AppDomain.CurrentDomain.GetAssemblies();
				System.Type type = null;
				// Loaded assemblies are searched in GetAssemblies order, and the first one that
				// defines the full class name wins; the type needs a public parameterless
				// constructor.
				foreach (System.Reflection.Assembly ass in arr)
				{
					type = ass.GetType(className);
					if (type != null)
					{
						return Activator.CreateInstance(type);
					}
				}
				throw new Exception("Class " + className + " not found.");
			}
		}

		//把Map中的内容复制到Hashtable中
		internal static void Map2Dict(IMap aMap, System.Collections.IDictionary ht)
		{
			for (int i = 0; i < aMap.Count; i++)
			{
				string key = aMap.get_Names(i);
				ht[key] = aMap[key];
			}
		}

		//把Hashtable中的键值对复制到TMap中
		internal static void Dict2Map(System.Collections.IDictionary ht, TMap map)
		{
			// Each key is cast to string, and SetValue overwrites names already in the map.
			System.Collections.IDictionaryEnumerator enume = ht.GetEnumerator();
			while (enume.MoveNext())
				map.SetValue((string)enume.Key, enume.Value);
		}

		//当前版本是否兼容
		//如果当前运行时版本大于或等于传入版本则返回TRUE
		internal static bool VerCompatible(int major, int minor)
		{
			Version aVersion = new Version(major, minor);
			// new Version(2,0) leaves build and revision undefined, so any 2.0.x runtime compares
			// as equal or greater and passes.
			return (Environment.Version.CompareTo(aVersion) >= 0);
		}

		//判断是不是Oracle连接
		//parameter should be a IDbCommand object
		internal static bool IsOra(object obj)
		{
			string ss = obj.GetType().ToString();
			// Matches anywhere in the full type name regardless of case, as in
			// System.Data.OracleClient.OracleCommand; DBConn also passes connections here.
			return (ss.ToLower().IndexOf("oracleclient") != -1);
		}

		//判断是不是ODBC连接
		//parameter should be a IDbCommand object
		internal static bool IsOdbc(object obj)
		{
			string ss = obj.GetType().ToString();
			return (ss.ToLower().IndexOf("odbc") != -1);
		}
	}
}
