using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace CalraTor
{
	/// <summary>
	/// File logger, one instance per folder and name: {dir}/{name}_yyyyMMdd.log.
	/// Callers give Windows-style folders ("...\\Log\\Schx"); the separators are taken as the machine's own.
	/// </summary>
	public class LogSingleton
	{
		private static readonly Dictionary<string, LogSingleton> instances = new Dictionary<string, LogSingleton>();
		private readonly object locker = new object();
		private readonly string logDir;
		private readonly string logName;
		private readonly bool toConsole;
		private bool stopped = false;

		private LogSingleton(string dir, string name, bool echo)
		{
			// Both separator kinds become the machine's own. The full path is fixed here against
			// the current directory, so a later directory change does not move the file.
			logDir = Path.GetFullPath(dir.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar));
			logName = name;
			toConsole = echo;
		}

		public static LogSingleton InitLog(string dir, string name)
		{
			return InitLog(false, dir, name);
		}

		/// <param name="toConsole">true: each line is also written to the console.</param>
		public static LogSingleton InitLog(bool toConsole, string dir, string name)
		{
			// The instance is built before taking the lock. If the key exists, the earlier
			// instance wins and this one, with its console flag, is dropped. Keys use the full
			// path, so "log\\A" and "log/A" share one logger.
			LogSingleton log = new LogSingleton(dir, name, toConsole);
			string key = Path.Combine(log.logDir, name);
			lock (instances)
			{
				LogSingleton found;
				if (instances.TryGetValue(key, out found)) return found;
				instances[key] = log;
			}
			return log;
		}

		public string FileName
		{
			// The date is read on every write, so output rolls to a new name_yyyyMMdd.log at local
			// midnight.
			get { return Path.Combine(logDir, logName + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log"); }
		}

		private void write(string level, string msg)
		{
			string line = string.Format("{0:yyyy/MM/dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, msg);
			lock (locker)
			{
				// Any write clears the stopped flag, so the next Stop writes its mark again.
				stopped = false;
				try
				{
					// The folder is recreated if it has been removed. Failures go only to Trace
					// and never reach the caller.
					Directory.CreateDirectory(logDir);
					File.AppendAllText(FileName, line + Environment.NewLine, Encoding.UTF8);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("LogSingleton: " + ex.Message + " " + line);
				}
			}
			// Console output happens outside the lock, so console lines from different threads may
			// appear in a different order than in the file.
			if (toConsole) Console.WriteLine(line);
		}

		public void Log(string msg) { write("INFO", msg); }
		public void LogLines(string msg) { write("INFO", Environment.NewLine + msg); }
		public void LogErrLines(string msg) { write("ERROR", Environment.NewLine + msg); }
		public void LogErrLines(Exception ex) { write("ERROR", Environment.NewLine + ex); }
		public void LogWarning(string msg) { write("WARN", msg); }
		public void LogWarningLines(string msg) { write("WARN", Environment.NewLine + msg); }

		/// <summary>
		/// A bad format string throws FormatException here, before anything is written.
		/// </summary>
		public void AddInfo(string format, params object[] args) { write("INFO", string.Format(format, args)); }
		public void AddNote(string format, params object[] args) { write("NOTE", string.Format(format, args)); }
		public void AddWarn(string format, params object[] args) { write("WARN", string.Format(format, args)); }
		public void AddError(string format, params object[] args) { write("ERROR", string.Format(format, args)); }
		public void AddError(Exception ex, string format, params object[] args) { write("ERROR", string.Format(format, args) + Environment.NewLine + ex); }

		/// <summary>Marks the end of a run; withMark writes a closing line first.</summary>
		public void Stop(bool withMark = true)
		{
			if (withMark && !stopped) write("INFO", "---- stop ----");
			stopped = true;
		}
	}

	/// <summary>Writes to the event log (source iTe2SMS), as TcpHelper does.</summary>
	public static class Ite2EventLog
	{
		public const string Source = "iTe2SMS";

		private static void write(string msg, EventLogEntryType type, int id)
		{
			// Failures, such as an unregistered source or missing rights, go only to Trace.
			try { EventLog.WriteEntry(Source, msg, type, id); }
			catch (Exception ex) { Trace.WriteLine("Ite2EventLog: " + ex.Message + " " + msg); }
		}

		public static void WriteMsg(string msg) { write(msg, EventLogEntryType.Information, 0); }
		public static void WriteWarning(string msg, int id = 0) { write(msg, EventLogEntryType.Warning, id); }
		public static void WriteError(string msg, int id) { write(msg, EventLogEntryType.Error, id); }
	}
}
