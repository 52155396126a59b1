/*
 * Resolves and creates the data folders a named executable uses, and lazily sets up three shared
 * logs. Init records the executable name, optionally switches the process working directory, then
 * derives BaseSrcDir, SchdDir, TrigrDir and ArchiveDir from the BaseXmlDir app setting or from a
 * resources folder beside the application, creating the last three when absent. These paths are
 * static, so they stay null until Init runs. The file also declares custom service command codes
 * and a schedule mode list.
 */
using System;
using System.IO;
using System.Configuration;


namespace CalraTor
{
	public class SchxConfig
	{
		private static string ExecFname="NXCopy";
		public static string BaseSrcDir{get;private set;}
		public static string SchdDir{get; private set;}
		public static string TrigrDir{get; private set;}
		public static string ArchiveDir{get; private set;}
		private static string argsSrcDir = ConfigurationManager.AppSettings["BaseXmlDir"];
		public static bool    IsMoveExpired=false;
		
		#region Singleton SchxSetting For IIS, Win
		/// <summary>
		/// Schx SingleTon For IIS, Win
		/// </summary>
		private static SchxConfig _schxSetting = null;
		private static Object Locker = new object();
		/// <summary>
		/// Every call, not only the first, overwrites ExecFname and re-derives the folders, so the
		/// latest name wins.
		/// </summary>
		public static SchxConfig Init(string execFname, string execWorkDir=null)
		{
			if(_schxSetting==null) _schxSetting = new SchxConfig();
			lock(Locker)
			{
				ExecFname = execFname;
				if(!string.IsNullOrEmpty(execWorkDir))
				{
					Directory.SetCurrentDirectory(execWorkDir);
				}
				
				SetSchxDataDir(argsSrcDir);
			}
			return _schxSetting;
		}
		#endregion
		
		//每台机器关联路径：{BaseXmlDir}\{exefname}\schd
		/// <summary>
		/// 
		/// Scheduler ServiceStartup
		/// 
		/// </summary>
		private static void SetSchxDataDir(string baseDir)
		{
			try
			{
				// With BaseXmlDir D:\data and name NXCopy, BaseSrcDir becomes D:\data\NXCopy with
				// schd and archive beneath it, while TrigrDir is D:\data\srvcmd\NXCopy, outside
				// BaseSrcDir.
				var srcDir = !string.IsNullOrEmpty(baseDir)? baseDir: Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"resources");
				BaseSrcDir  = Path.Combine(srcDir,ExecFname);//创建程序.exe对应源数据目录
				SchdDir     = Path.Combine(BaseSrcDir,"schd");
				TrigrDir    = Path.Combine(srcDir,@"srvcmd\"+ExecFname);
				ArchiveDir  = Path.Combine(BaseSrcDir,"archive");
				
				if(!Directory.Exists(SchdDir)) Directory.CreateDirectory(SchdDir);
				if(!Directory.Exists(TrigrDir)) Directory.CreateDirectory(TrigrDir);
				if(!Directory.Exists(ArchiveDir)) Directory.CreateDirectory(ArchiveDir);
			}
			catch(Exception ex)
			{
				// Any failure, including folder creation, resurfaces as a plain Exception naming
				// the executable.
				throw new Exception(string.Format("{0}.exe SetSchxDataDir Exception:{1}\r\nSource:{2}\r\nStackTrace:{3}", ExecFname, ex.ToString(), ex.Source, ex.StackTrace));
			}
		}
	}
	
		
	
	public abstract class SrvCustomCommandBase
	{
		//用户自定义服务控制命令：128~～255128 
		public enum ServiceCommand : int 
		{ 
			/// <summary>
			/// Custom service control codes must lie between 128 and 255.
			/// </summary>
			CheckWorker = 128, 
			DeleteWorker = 129 
		} 
	 
		public abstract void ExecuteCommand(int command); 
	}

	public enum ScheduleMode
	{
		Now,
		Day,
		Week,
		Month,
		Auto
	}

	
	public class Utility
	{
		public const string XmlLogFormat = "<Record Id=\"{0}\" Name=\"{1}\" Description=\"{2}\" At=\"{3}\"></Record>";
		
		private static LogSingleton _schxlog = null;
		public static LogSingleton Log
		{
			get{
				// Each log is created on first access under its own folder below the application
				// base directory and then reused.
				if(_schxlog == null)
				{
					_schxlog= LogSingleton.InitLog(AppDomain.CurrentDomain.BaseDirectory+"\\Log\\Schx", "Log");
				}
				return _schxlog;
			}
		}
		private static LogSingleton log2 = null;
		public static LogSingleton Log2{ 
			get{
				if(log2 == null) log2 =LogSingleton.InitLog(AppDomain.CurrentDomain.BaseDirectory+"\\LOG\\Win", "Log2");
				return log2;
			}
		}
		
		private static LogSingleton _histlog = null;
		public static LogSingleton LogRecord{
			get{
				if(_histlog == null) _histlog =LogSingleton.InitLog(AppDomain.CurrentDomain.BaseDirectory+"\\Log\\Record", "LogRecord");
				return _histlog;
			}
		}
		
		public Utility()
		{}
	}
}
