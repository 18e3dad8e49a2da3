/*
 * Holds names and values that the engine can read as a RyServerProxy IMap. It is backed by any
 * IDictionary, by default a SortedList, so names are kept in sorted order. Code in this namespace
 * fills it through AddValue, SetValue or the indexer and reads it through GetValue, while the
 * engine reaches it through Count, get_Names and get_Item/set_Item.
 */
using System;

namespace Briviria.RyServer
{
	public class TMap : Briviria.RyServerProxy.IMap
	{
		#region IMap 成员

		//conatins value name and value pairs
		private System.Collections.IDictionary HT = null;

		public TMap()
		{
			HT = new System.Collections.SortedList();
		}
		/// <summary>
		/// A null dictionary is replaced with an empty SortedList. Otherwise the given one is used
		/// directly, so changes made through this map show in it and its key order applies.
		/// </summary>
		public TMap(System.Collections.IDictionary HT)
		{
			if(HT == null)
				this.HT = new System.Collections.SortedList();
			else
				this.HT = HT;
		}

		public void AddValue(string name,object value)
		{
			try
			{
				// Add throws when the name is null or already present.
				HT.Add(name,value);
			}
			catch(Exception e)
			{
				throw new Exception("Hashtable Key is null or Key is exist or HashTable is readonly: "+ e.StackTrace);
			}
		}

		public void SetValue(string name,object value)
		{
			// Unlike AddValue, this overwrites an existing name instead of failing.
			HT[name] = value;
		}

		public bool ContainsKey(string key)
		{
			return HT.Contains(key);
		}

		

		bool Briviria.RyServerProxy.IMap.BinaryOnly
		{
			get
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		void Briviria.RyServerProxy.IMap.Clear()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		int Briviria.RyServerProxy.IMap.Count
		{
			get
			{
				return HT.Count;
			}
		}

		object Briviria.RyServerProxy.IMap.GetBinary(bool Compress)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		string Briviria.RyServerProxy.IMap.GetXML()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		int Briviria.RyServerProxy.IMap.IndexOfName(string Name)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		string Briviria.RyServerProxy.IMap.get_Names(int Index)
		{
			// Keys are copied into a list on each call and indexed by position, so with the
			// default SortedList index 0 is the lowest-sorting name; an out-of-range index throws.
			System.Collections.ArrayList al = new System.Collections.ArrayList(HT.Keys);
			return (string)al[Index];
		}

		internal object GetValue(string Name)
		{
			// With the default SortedList, a missing name yields null rather than throwing.
			return HT[Name];
		}

		object Briviria.RyServerProxy.IMap.get_Item(string Name)
		{
			return GetValue(Name);
		}

		void Briviria.RyServerProxy.IMap.set_Item(string Name, object Value)
		{
			SetValue(Name,Value);
		}

		public object this[string Name]
		{
			get
			{
				return GetValue(Name);
			}
			set
			{
				SetValue(Name,value);
			}
		}

		public Briviria.RyServerProxy.IMap GetMap(string Key)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public Briviria.RyServerProxy.IRowSet GetRowSet(string Key)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		#endregion
	}
}
