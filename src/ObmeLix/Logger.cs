/*
 * Provides a logger object that keeps a log file name and a stopwatch started when it is built,
 * plus a static field for a shared instance, which stays null until code assigns one.
 */
using System;
using System.IO;
using System.Diagnostics;



namespace ObmeLix
{
	/// <summary>Debug logger for .NET code</summary>
	public class Logger
	{
		/// <summary> The default debug object </summary>
		public static Logger debug = null;

		private string              logFileName = "";
		private Stopwatch           runTime = null;

		/// <summary>Create a Logger object around the specified logfile name.</summary>
		/// <param name="logFile">File name of the log file</param>
		public Logger(string logFile)
		{
			logFileName = logFile;
			// Reset followed by Start makes the stopwatch measure time from construction.
			runTime = new Stopwatch();
			runTime.Reset();
			runTime.Start();
		} //Logger()


		/// <summary>Log a string.</summary>
		/// <remarks>The string may reference optional parameters in the same way as
		/// Console.WriteLine().</remarks>
		/// <param name="format">Format string for this message</param>
		/// <param name="values">Variable values referenced by the format string</param>
		public void dprint(string format, params object[] values)
		{
			lock(this)
			{
				File.AppendAllText(logFileName, string.Format("{0} {1}", runTime.Elapsed, string.Format(format, values)) + Environment.NewLine);
			}
		} //dprint()
	} //Logger
} //namespace
