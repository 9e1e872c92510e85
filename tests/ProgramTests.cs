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
			Directory.CreateDirectory (Path.Combine (Bin, "cfg"));
			File.WriteAllText (Path.Combine (Bin, file), "<Root>" + config + "</Root>");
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

		const string Sys = "<Sys><FullName>AppBOSCtr</FullName></Sys>";
		const string Raw = "<Components><RawComps><RawComp><FullName>BOS.Tests</FullName></RawComp></RawComps></Components>";
		const string ProbeID = "<CompID><Name>BOS.Tests.Probe</Name><Desc>probe</Desc><Unique>1.0.0.0</Unique></CompID>";
		const string End = "<Object><MarkName>end</MarkName>" + ProbeID + "<Calls><Call><Method>Close</Method></Call></Calls></Object>";

		/// <summary>
		/// Run the program on a config that registers the test dll and builds the probe object with the given parts, then closes.
		/// </summary>
		static string RunProbe (string parts)
		{
			return Run (Write (Sys + Raw + "<Objects><Object><MarkName>probe</MarkName>" + ProbeID + parts + "</Object>" + End + "</Objects>"));
		}

		[Theory]
		[InlineData ("")]
		[InlineData ("100000")]
		public void Example_PrintsGreetingsAndExitsOnceClosed (string timeSpan)
		{
			string output = Run ("../example/app.xml " + timeSpan);
			Assert.Contains ("Hello, world!", output);
			Assert.Contains ("Good day, BOS!", output);
		}

		[Fact]
		public void Call_WithGenericParams_CallsTheGenericMethod ()
		{
			Assert.Contains ("Int32 x", RunProbe ("<Calls><Call><Method>Show</Method><GenericParams><P type=\"System.Int32\"/></GenericParams>"
				+ "<Params><P type=\"System.String\">x</P></Params></Call></Calls>"));
		}

		[Fact]
		public void Property_WithIndex_SetsTheValueWithoutTheIndexText ()
		{
			Assert.Contains ("[1]=BOB\n", RunProbe ("<Properties><P name=\"Item\" type=\"System.String\"><Index><P type=\"System.Int32\">1</P></Index>BOB</P></Properties>"));
		}
	}
}
