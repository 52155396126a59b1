/*
 * Runs schtasks.exe or xcopy as hidden child processes and returns their standard output. A run
 * counts as successful only when it wrote to standard output and nothing to standard error. Failed
 * runs are repeated after a pause.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace CalraTor
{
	public class ProcessUtil
	{
		private const string schtkFname = @"schtasks.exe";
		private const string xcopyFname = @"xcopy";

		/// <summary>
		/// Placeholders are the task name, the command to run and the start time; the task runs
		/// once as SYSTEM at the highest run level.
		/// </summary>
		public const string SchtasksCommandFormat	=	@"/create /ru ""system"" /rl highest /sc once /tn ""{0}"" /tr ""{1}"" /st {2}";
		public const string QuerySchtasksCommandFormat = @"/query /tn ""{0}"" /xml";
		public const string DeleteSchtasksCommandFormat = @"/delete /tn ""{0}"" /f";
		public const string XcopyCommandFormat		=	@"xcopy '{0}' '{1}' /e /h /y /i";
		/// <summary>
		/// /e copies subfolders including empty ones, /h includes hidden and system files, /y
		/// overwrites without prompting, and /i treats the destination as a folder.
		/// </summary>
		public const string XcopyCommand			=	@"""{0}"" ""{1}"" /e /h /y /i";

		public static string Execute(string tnFname, string command)
		{
			string ret = string.Empty;
			int retry = 0;
			Process proc = null;
			
			while(true)
			{
				try
				{
					proc = new Process();
					proc.StartInfo = new ProcessStartInfo(tnFname, command);
					proc.StartInfo.UseShellExecute = false;						//シェルを使用しないように設定
					proc.StartInfo.RedirectStandardInput = true;				//入力をリダイレクト
					proc.StartInfo.CreateNoWindow = true;						// コンソール・ウィンドウを開かない
					proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
					proc.StartInfo.RedirectStandardOutput = true;				// 標準出力をリダイレクト
					proc.StartInfo.RedirectStandardError = true;

					proc.Start();												//アプリケーションの実行開始
					// Standard error is drained asynchronously while standard output is read to
					// the end, so a child that fills one pipe cannot block the other.
					var errorReading = proc.StandardError.ReadToEndAsync();
					string processOutput = proc.StandardOutput.ReadToEnd();
					string processError = errorReading.Result;

					if( string.IsNullOrEmpty(processOutput) == false && string.IsNullOrEmpty(processError) == true )
					{
						ret = processOutput;
						Utility.Log.AddInfo("Execute process done with {0}. command:{1}\r\noutput:{2}", tnFname, command, processOutput);
					}
					else
					{
						Utility.Log.AddError("Execute process Err:{0}\r\ncommand:{1} {2}\r\noutput:{3}", processError, tnFname, command, processOutput);

						Thread.Sleep(1000);
						++retry;
						// The first three failures loop back after a 1 s pause, and the fourth
						// falls through, so a command runs at most four times and returns "" if
						// none succeed.
						if(retry<=3)	continue;
					}

					proc.WaitForExit();
					proc.Close();
					proc.Dispose();
				}
				catch(Exception ex)
				{
					Utility.Log.AddError(ex, "Execute process Exception, command:{0}, result:{1}", command, ret);
				}
				finally
				{
					if (proc != null) proc.Dispose();
				}
				break;
			}
			return ret;
		}

		public static string ExecuteSchtasks(string command)
		{
			return Execute(schtkFname, command);
		}

		public static string ExecuteXcopy(string command)
		{
			return Execute(xcopyFname, command);
		}
	}
}
