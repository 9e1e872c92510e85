using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace BOS.Tests
{
	public class ProgramTests
	{
		/// <summary>
		/// Write the config to cfg/ in the program's folder; its path from there.
		/// </summary>
		public static string Write (string config)
		{
			string file = "cfg/" + Guid.NewGuid () + ".xml";
			Directory.CreateDirectory (Bin + "cfg");
			File.WriteAllText (Bin + file, "<Root>" + config + "</Root>");
			return file;
		}

		/// <summary>
		/// Start the built program from its folder as a user does; what it printed.
		/// </summary>
		public static string Run (string args)
		{
			ProcessStartInfo info = new ProcessStartInfo ("mono", "Exe.exe " + args);
			info.WorkingDirectory = Bin;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = info.RedirectStandardError = true;
			info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Error";
			using (Process p = Process.Start (info))
			{
				string output = p.StandardOutput.ReadToEnd () + p.StandardError.ReadToEnd ();
				Assert.True (p.WaitForExit (60000), "The program did not exit.");
				Assert.Equal (0, p.ExitCode);
				Assert.DoesNotContain ("Unhandled", output);
				return output;
			}
		}

		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

		[Theory]
		[InlineData ("")]
		[InlineData ("100000")]
		public void Example_PrintsGreetingsAndExitsOnceClosed (string timeSpan)
		{
			string output = Run ("../example/app.xml " + timeSpan);
			Assert.Contains ("Hello, world!", output);
			Assert.Contains ("Good day, BOS!", output);
		}
	}
}
