/*
 * Writes messages to the console prefixed by their level name, e.g. "Error: disk full"; info and
 * error are shortcuts for write.
 */
using System;

namespace Allelor.Core.Logger
{
	public enum LoggerType
	{
		Info = 1,
		Warning = 2,
		Error = 3
	}

	public class AllelorLogger
	{


		public void write(LoggerType type, string msg) {
			Console.WriteLine(type + ": " + msg);
		}

		public void info(string msg) 
		{
			write(LoggerType.Info, msg);
		}

		public void error(string msg)
		{
			write(LoggerType.Error, msg);
		}
	}
}
