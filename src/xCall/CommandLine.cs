using System;

namespace xCall
{
	/// <summary>
	/// xCall [number | tel:number | callto:number] [/settings:file] [/debug:file]
	///       [/autodial:number] [/autoanswer] [/multi]
	/// The settings file is taken relative to %APPDATA%\xCall\. Unknown options are ignored.
	/// </summary>
	public static class CommandLine
	{
		public static string number;
		public static string SettingsFile;
		public static string debugFile;
		public static string autoDial;
		public static bool AutoAnswer;
		public static bool MultipleInstances;

		public static void Init()
		{
			string[] args = Environment.GetCommandLineArgs();
			string[] rest = new string[args.Length - 1];
			Array.Copy(args, 1, rest, 0, rest.Length);
			Parse(rest);
		}

		/// <summary>
		/// Parses the arguments without the program name. Arguments that are not options make up
		/// the number (links may come URL-escaped, spaces are dropped).
		/// </summary>
		public static void Parse(string[] args)
		{
			number				= null;
			SettingsFile		= null;
			debugFile			= @"C:\debug\xCall.log";	// Log writes only when C:\debug exists
			autoDial			= null;
			AutoAnswer			= false;
			MultipleInstances	= false;
			foreach (string arg in args)
			{
				string lower = arg.ToLower();
				if (lower.StartsWith("/settings:"))
					SettingsFile = arg.Substring(10);
				else if (lower.StartsWith("/debug:"))
					debugFile = arg.Substring(7);
				else if (lower.StartsWith("/autodial:"))
					autoDial = arg.Substring(10);
				else if (lower == "/autoanswer")
					AutoAnswer = true;
				else if (lower == "/multi")
					MultipleInstances = true;
				else if (!arg.StartsWith("/"))
					number += Uri.UnescapeDataString(arg).Replace(" ", "");
			}
		}
	}
}
