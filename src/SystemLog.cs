using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Web;
using System.Collections;
using System.Runtime.InteropServices;
using Briviria.RyServerProxy;
/// <summary>
/// This class is a wrap of ISysHandler, providing unified c# interfaces, SystemLog  
/// write message synchronizely by called by different threads, In session, every 
/// session will sustain one of instance.
/// </summary>
public class SystemLog
{
	/// <summary>
	/// The OS thread ID, not the managed thread ID, keys the log list.
	/// </summary>
	[DllImport("kernel32", EntryPoint="GetCurrentThreadId")]
	public static extern uint GetCurrentThreadId();
	internal SysHandler FHandler = null;

	//#* class constructor.
	public SystemLog(SysHandler NewHandler)
	{
		FHandler = NewHandler;
	}

	//# class destructor
	~SystemLog()
	{
		FHandler = null;
	}

	//Require synchronized
	private static Hashtable FLogList = new Hashtable();
	public static Hashtable LogList
	{
		get
		{
			// The table is made with the class, so every thread locks the same one.
			return FLogList;
		}
	}

	//#Get while thread calls writelog.
	private static SystemLog Get()
	{
		// All reads and writes of the table happen under a lock on the table itself.
		lock (LogList)
		{
			uint id = GetCurrentThreadId();
			Object obj = LogList[id];
			if (obj != null)
			{
				return (SystemLog) obj;
			}
			return null;
		}
	}

	//#Put thread's ID in  the threads list.
	public static bool Put(SysHandler AHandler)
	{
		// A non-null handler registers the thread once, and null removes it. Registering an
		// already registered thread, or removing one that is not registered, changes nothing and
		// returns false.
		lock (LogList)
		{
			uint id = GetCurrentThreadId();
			SystemLog aLog = (SystemLog)LogList[id];
			if (aLog == null)
			{
				if (AHandler != null)
				{
					aLog = new SystemLog(AHandler);
					LogList.Add(id, aLog);
					return true;
				}
				return false;
			}
			else
			{
				if (AHandler == null)
				{
					aLog.FHandler = null;
					LogList.Remove(id);
					return true;
				}
				return false;
			}
		}
	}

	//#Write Log calls below funcion.
	private static bool InteralWriteLog(String ALog, sbyte ALogType)
	{
		SystemLog aLog = Get();
		// When this thread has no logger, the message is dropped and false is returned.
		if (aLog != null && aLog.FHandler != null)
		{
			aLog.FHandler.WriteLog(ALog, ALogType);
			return true;
		}
		return false;
	}

	//#The following functions is developer interfaces, encaped above funcion.
	public static bool WriteError(String ALog)
	{
		// Levels passed to the handler are 1 error, 2 warn, 3 debug and 4 debug detail.
		return InteralWriteLog(ALog, 1);
	}

	public static bool WriteWarn(String ALog)
	{
		return InteralWriteLog(ALog, 2);
	}

	public static bool WriteDebug(String ALog)
	{
		return InteralWriteLog(ALog, 3);
	}

	public static bool WriteDebugDetail(String ALog)
	{
		return InteralWriteLog(ALog, 4);
	}

	public static void WriteFile(string fileName,string input)
	{
		FileStream fs = new FileStream(fileName,FileMode.OpenOrCreate,FileAccess.ReadWrite);
		// At the end before the writer is made, so only a new file starts with the UTF-8 mark.
		fs.Seek(0,SeekOrigin.End);
		StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.UTF8);

		// Each entry is a time and date line, the input, then a dashed separator.
		sw.Write("{0} {1} \n",DateTime.Now.ToLongTimeString(),DateTime.Now.ToLongDateString());
		sw.Write(input + "\n");

		sw.Write("------------------------------------\n");
		sw.Flush();
		sw.Close();
	}
}
