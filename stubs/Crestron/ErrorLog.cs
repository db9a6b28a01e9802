/*
 * Stand-in for Crestron SIMPL#'s error log and console (Crestron.SimplSharp): each line goes to
 * standard error or standard output instead of the processor's log.
 */
using System;

namespace Crestron.SimplSharp {
	public static class ErrorLog {
		public static void Warn(string message) {
			Console.Error.WriteLine("WARN " + message);
		}

		public static void Exception(string message, Exception ex) {
			Console.Error.WriteLine("EXCEPTION " + message + " | " + ex);
		}
	}

	public static class CrestronConsole {
		public static void PrintLine(string message) {
			Console.WriteLine(message);
		}
	}
}
