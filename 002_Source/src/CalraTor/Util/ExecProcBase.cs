/*
 * Base for launching a program: the executable name is fixed at construction, and subclasses
 * supply the service name, the working directory and the command text built from their own data.
 */
using System.Text.RegularExpressions;

namespace CalraTor
{
	public abstract class ExecProcBase
	{
		public const string		BasicCmdFormat		=	"\"{0}\"";

		public abstract string GetServiceName();

		public abstract string GetExeWorkDir();

		public string ExecFname {  get { return _execFname; } private set { _execFname = value; } }
		private string _execFname = string.Empty;

		public ExecProcBase( string fname )
		{
			_execFname = fname;
		}


		public abstract string GetExecCommand<T>(T execData);

		/// <summary>One argument in quotes, read back as it is by the program's argument parser.</summary>
		protected static string QuoteArgument(string value)
		{
			// Doubles backslashes before a quote and escapes that quote, then doubles trailing
			// backslashes: a\"b becomes "a\\\"b", and C:\dir\ becomes "C:\dir\\".
			return "\"" + Regex.Replace(Regex.Replace(value, @"(\\*)""", @"$1$1\"""), @"(\\+)$", "$1$1") + "\"";
		}

		public virtual string GetExecCommandFormat()
		{
			return BasicCmdFormat;
		}

		public string ServiceName { get { return GetServiceName(); } }

		public string ExeWorkDir { get { return GetExeWorkDir(); } }
	}
}
