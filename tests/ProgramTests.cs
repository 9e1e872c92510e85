/*
 * End-to-end tests that write XML configs into a cfg folder beside the test binaries, start the
 * built program on them under mono, and check what it prints and its exit code. Most configs join
 * shared fragments: Sys chooses the registry, Raw registers the test dll's components, and End
 * closes the application. One test instead calls AppBOSHelper.Init inside the test process and
 * works with the registry from AppBOS.GetCenter directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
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
			// A new GUID name on each call keeps the configs of different tests apart. The
			// returned path is relative to Bin, which Run makes the working directory.
			string file = "cfg/" + Guid.NewGuid () + ".xml";
			// CreateDirectory does nothing when cfg already exists, so repeated calls are fine.
			Directory.CreateDirectory (Path.Combine (Bin, "cfg"));
			// Wrapping the fragments in Root gives the document one element with Sys, Components
			// and Objects as its children.
			File.WriteAllText (Path.Combine (Bin, file), "<Root>" + config + "</Root>");
			return file;
		}

		/// <summary>
		/// Start the built program from its folder as a user does; what it printed.
		/// </summary>
		public static string Run (string args, int exitCode = 0)
		{
			// The args follow Exe.exe, with the config path first.
			ProcessStartInfo info = new ProcessStartInfo ("mono", "Exe.exe " + args);
			info.WorkingDirectory = Bin;
			info.UseShellExecute = false;
			// Both streams are redirected so that the error messages the error tests look for are
			// part of the returned text.
			info.RedirectStandardOutput = info.RedirectStandardError = true;
			// Points Mono's trace listener at standard error, so trace output is captured with the
			// other errors.
			info.EnvironmentVariables["MONO_TRACE_LISTENER"] = "Console.Error";
			// The Show test expects "0.5 1.5 2.5", so under this culture it fails if numbers are
			// parsed with the current culture.
			info.EnvironmentVariables["LC_ALL"] = "de_DE.UTF-8";	// a culture that writes 1,5 for 1.5
			using (Process p = Process.Start (info))
			{
				// Both streams are read asynchronously before waiting. Reading one to its end
				// while the program blocks on the other, full pipe would hang.
				Task<string> output = p.StandardOutput.ReadToEndAsync (), errors = p.StandardError.ReadToEndAsync ();
				// After 30000 ms the process is killed and the test fails, for example when a
				// config never closes the application.
				if (!p.WaitForExit (30000))
				{
					p.Kill ();
					Assert.Fail ("The program did not exit.");
				}

				// Normal runs must exit with 0, and the error tests pass 255.
				Assert.Equal (exitCode, p.ExitCode);
				// Any "Unhandled" text on standard error fails the test. Expected errors must
				// therefore appear as messages without an unhandled-exception report.
				Assert.DoesNotContain ("Unhandled", errors.Result);
				// Standard output comes first, then standard error. The exact Equal in the example
				// test therefore also requires that nothing was written to standard error.
				return output.Result + errors.Result;
			}
		}

		/// <summary>
		/// The test binaries' folder, which also holds Exe.exe and the dlls; "../" from it reaches
		/// the example folder.
		/// </summary>
		static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

		/// <summary>
		/// Sys names the registry's dll by FullName, while the Paths test gives a PathFile instead.
		/// </summary>
		const string Sys = "<Sys><FullName>AppBOSCtr</FullName></Sys>";
		/// <summary>
		/// Raw registers the BOS.Tests dll's components, Probe and Echo, by the dll's name alone.
		/// </summary>
		const string Raw = "<Components><RawComps><RawComp><FullName>BOS.Tests</FullName></RawComp></RawComps></Components>";
		/// <summary>
		/// Equals what CompID(Type) gives for Probe: its full name, its Description text probe and
		/// the assembly version 1.0.0.0.
		/// </summary>
		const string ProbeID = "<CompID><Name>BOS.Tests.Probe</Name><Desc>probe</Desc><Unique>1.0.0.0</Unique></CompID>";
		const string GreeterID = "<CompID><Name>Example.Greeter</Name><Desc>Prints greetings</Desc><Unique>1.0.0.0</Unique></CompID>";
		/// <summary>
		/// End builds one more probe and calls Close on it. It is placed last so that the other
		/// objects are built before the application is closed.
		/// </summary>
		const string End = "<Object><MarkName>end</MarkName>" + ProbeID + "<Calls><Call><Method>Close</Method></Call></Calls></Object>";

		/// <summary>
		/// Run the program on a config that registers the test dll and builds the probe object with the given parts, then closes.
		/// </summary>
		static string RunProbe (string parts)
		{
			// The probe object is marked probe, parts supplies its Properties or Calls, and End
			// follows it.
			return Run (Write (Sys + Raw + "<Objects><Object><MarkName>probe</MarkName>" + ProbeID + parts + "</Object>" + End + "</Objects>"));
		}

		[Theory]
		[InlineData ("")]
		[InlineData ("100000")]
		public void Example_PrintsGreetingsAndExitsOnceClosed (string timeSpan)
		{
			// Runs the example config with and without a second argument. Both runs must give
			// exactly these two lines.
			Assert.Equal ("Hello, world!\nGood day, BOS!\n", Run ("../example/app.xml " + timeSpan));
		}

		[Fact]
		public void Call_WithGenericParams_CallsTheGenericMethod ()
		{
			// GenericParams supplies the type argument Int32, so Show<T> prints the type's Name
			// before its string: "Int32 x".
			Assert.Contains ("Int32 x", RunProbe ("<Calls><Call><Method>Show</Method><GenericParams><P type=\"System.Int32\"/></GenericParams>"
				+ "<Params><P type=\"System.String\">x</P></Params></Call></Calls>"));
		}

		[Fact]
		public void Property_WithIndex_SetsTheValueWithoutTheIndexText ()
		{
			// The Index element gives the indexer argument 1, and the remaining text BOB is the
			// value. The output "[1]=BOB" shows that the index text is not mixed into the value.
			Assert.Contains ("[1]=BOB\n", RunProbe ("<Properties><P name=\"Item\" type=\"System.String\"><Index><P type=\"System.Int32\">1</P></Index>BOB</P></Properties>"));
		}

		[Fact]
		public void Components_RawAndExtended_AreRegisteredWhateverTheirPlaceInTheFile ()
		{
			// Here Objects come before Components, ExtComp A appears before the B it builds on,
			// and Greeter is registered by an explicit CompID with its dll name. So every
			// registration must be complete before any object is built.
			string output = Run (Write (Sys + "<Objects>"
				+ "<Object><MarkName>echo</MarkName><CompID><Name>BOS.Tests.Echo</Name><Desc></Desc><Unique>1.0.0.0</Unique></CompID>"
				+ "<Calls><Call><Method>Say</Method><Params><P type=\"System.String\">implicit</P></Params></Call></Calls></Object>"
				+ "<Object><MarkName>greeter</MarkName>" + GreeterID + "<Properties><P name=\"Greeting\" type=\"System.String\">Hi</P></Properties>"
				+ "<Calls><Call><Method>Greet</Method><Params><P type=\"System.String\">explicit</P></Params></Call></Calls></Object>"
				+ "<Object><MarkName>a</MarkName><CompID><Name>A</Name><Desc>a</Desc><Unique>1</Unique></CompID></Object>"
				+ End + "</Objects><Components><ExtComps><!-- A over B -->"
				+ "<ExtComp><CompID><Name>A</Name><Desc>a</Desc><Unique>1</Unique></CompID><Definition><CompID><Name>B</Name><Desc>b</Desc><Unique>1</Unique></CompID>"
				+ "<Calls><Call><Method>Say</Method><Params><P type=\"System.String\">a</P></Params></Call></Calls></Definition></ExtComp>"
				+ "<ExtComp><CompID><Name>B</Name><Desc>b</Desc><Unique>1</Unique></CompID><Definition>" + ProbeID
				+ "<CreateParams><P type=\"System.String\">pb</P></CreateParams><Properties><P name=\"Field\" type=\"System.String\">fb</P></Properties></Definition></ExtComp>"
				+ "</ExtComps><RawComps><RawComp><FullName>BOS.Tests</FullName></RawComp>"
				+ "<RawComp>" + GreeterID + "<FullName>Greeter</FullName></RawComp></RawComps></Components>"));
			// Echo has no Description attribute, so its id has an empty Desc.
			Assert.Contains ("echo implicit", output);
			// Greeting is set to Hi as a property and Greet is then called with explicit, so the
			// output is "Hi, explicit!".
			Assert.Contains ("Hi, explicit!", output);
			// Object a is made through A and then B. The probe gets Text pb and Field fb, and A's
			// Say call adds a, giving "a:pb:fb".
			Assert.Contains ("a:pb:fb", output);
		}

		[Fact]
		public void Objects_AreMadeWithTheirParamsPropertiesAndCalls ()
		{
			// A Say call template, where {0} is the text printed before Text and Field.
			const string say = "<Call><Method>Say</Method><Params><P type=\"System.String\">{0}</P></Params></Call>";
			// The XML comments inside Objects and inside c2's CompID must be skipped when the
			// sections are read.
			string output = Run (Write (Sys + Raw + "<Objects><!-- c1 -->"
				+ "<Object><MarkName>c1</MarkName>" + ProbeID + "<Properties><P name=\"Text\" type=\"System.String\">prop</P>"
				+ "<P name=\"Field\" type=\"System.String\">set</P><P name=\"Inner\"><Calls>" + string.Format (say, "inner") + "</Calls></P></Properties>"
				+ "<Calls>" + string.Format (say, "c1")
				+ "<Call><Method>Show</Method><Params><P type=\"System.String\">x</P><P type=\"System.Int32\">7</P>"
				+ "<P type=\"System.Boolean\">true</P><P type=\"System.Int64\">9</P><P type=\"System.Single\">0.5</P>"
				+ "<P type=\"System.Double\">1.5</P><P type=\"System.Decimal\">2.5</P></Params></Call>"
				+ "<Call><Method>Show</Method><Params><P type=\"System.Object\">any</P></Params></Call>"
				+ "<Call><Method>Next</Method>" + string.Format (say, "nested") + "</Call>"
				+ "<Call><Method>Take</Method><Params><P type=\"Component\">" + ProbeID + "<CreateParams><P type=\"System.String\">fresh</P></CreateParams></P></Params></Call>"
				+ "<Call><Method>Take</Method><Params><P type=\"Component\">" + ProbeID + "<RefObj>later</RefObj></P></Params></Call></Calls></Object>"
				+ "<Object><MarkName>c2</MarkName>" + ProbeID.Replace ("<Desc>", "<!-- desc --><Desc>") + "<CreateType>Create</CreateType><Calls>" + string.Format (say, "c2") + "</Calls></Object>"
				+ "<Object><MarkName>g1</MarkName>" + ProbeID + "<CreateType>Get</CreateType><CreateParams><P type=\"System.String\">made</P><P type=\"System.Int32\">2</P></CreateParams>"
				+ "<Properties><P name=\"Field\" type=\"System.String\">kept</P></Properties></Object>"
				+ "<Object><MarkName>g2</MarkName>" + ProbeID + "<CreateType>Get</CreateType><CreateParams><P type=\"System.String\">other</P></CreateParams>"
				+ "<Calls>" + string.Format (say, "g2") + "</Calls></Object>"
				+ "<Object><MarkName>later</MarkName>" + ProbeID + "<CreateParams><P type=\"System.String\">later</P></CreateParams></Object>"
				+ End + "</Objects>"));
			// c1 gets Text prop and Field set, so its Say prints "c1:prop:set". Inner and the
			// nested Next call each give a new "next" probe. Take prints the passed probe's Text:
			// fresh for a newly created probe, and later for the object marked later, which is
			// defined after c1. c2 is created without parameters, so it prints "c2::". g1 and g2
			// share one Get object made with "made,2" and Field kept, so g2's own parameter
			// "other" is never used.
			foreach (string line in new[] { "inner:next:", "c1:prop:set", "x 7 True 9 0.5 1.5 2.5", "object any", "nested:next:", "taken:fresh:", "taken:later:", "c2::\n", "g2:made,2:kept" })
			{
				Assert.Contains (line, output);
			}
		}

		[Theory]
		[InlineData ("", "../")]
		[InlineData ("<BasePath>..</BasePath>", "")]
		public void Paths_RelativeToTheConfigsFolderOrBasePath (string basePath, string dir)
		{
			// Without BasePath, each PathFile is resolved from the config's folder cfg, hence
			// "../". With BasePath "..", files are resolved from Bin, so the bare names work.
			Assert.Contains ("Hi, path!", Run (Write (basePath + "<Sys><PathFile>" + dir + "AppBOSCtr.dll</PathFile></Sys>"
				+ "<Components><RawComps><RawComp><PathFile>" + dir + "Greeter.dll</PathFile></RawComp></RawComps></Components><Objects>"
				+ "<Object><MarkName>g</MarkName>" + GreeterID + "<CreateParams><P type=\"System.String\">Hi</P></CreateParams>"
				+ "<Calls><Call><Method>Greet</Method><Params><P type=\"System.String\">path</P></Params></Call><Call><Method>Close</Method></Call></Calls></Object></Objects>")));
		}

		[Theory]
		[InlineData (null, "BOS: Can not find config File.")]
		[InlineData ("", "BOS: The input xml must contain a subroot element named as Sys.")]
		[InlineData ("<Sys><FullName>Greeter</FullName></Sys>", "BOS: The specified AppBOSCtr is not a qualified one.")]
		[InlineData (Sys + "<Components><RawComps><RawComp><CompID><Name>Example.Greeter</Name><Desc>Prints greetings</Desc><Unique>9.9</Unique></CompID>"
			+ "<FullName>Greeter</FullName></RawComp></RawComps></Components>", "does not contain public creator for the specified component.")]
		[InlineData (Sys + Raw + "<Objects><Object>" + ProbeID + "</Object></Objects>", "BOS: Object section must contain a MarkName element.")]
		[InlineData (Sys + "<Objects>" + End + "</Objects>", "BOS: The component is not registered. Name: BOS.Tests.Probe")]
		[InlineData (Sys + Raw + "<Objects><Object><MarkName>m</MarkName>" + ProbeID + "<Calls><Call><Method>Nope</Method></Call></Calls></Object></Objects>",
			"BOS: Can not find matched method from component. Nope")]
		[InlineData (Sys + Raw + "<Objects><Object><MarkName>m</MarkName>" + ProbeID + "<Properties><P name=\"Nope\" type=\"System.String\">x</P></Properties></Object></Objects>",
			"BOS: The requested property (field) does not exist: Nope")]
		public void Errors_AreReportedWithTheirMessage (string config, string message)
		{
			// A null config points at a file that is never written. Every case expects exit code
			// 255 and its message somewhere in the output.
			Assert.Contains (message, Run (config == null ? "cfg/missing.xml" : Write (config), 255));
		}

		[Fact]
		public void Library_InitInTheHostsProcessGivesTheCenter ()
		{
			// Init gets a full path because the test process's working directory need not be Bin.
			AppBOSHelper.Init (Path.Combine (Bin, Write (Sys + "<Components><RawComps><RawComp><FullName>Greeter</FullName></RawComp></RawComps></Components>")));
			Center sys = AppBOS.GetCenter ();
			// This three-text id equals the one CompID(Type) makes for Greeter, since equality
			// compares all three texts.
			CompID greeter = new CompID ("Example.Greeter", "Prints greetings", "1.0.0.0");
			CompID none = new CompID ("None", "", "1.0.0.0");

			Assert.True (sys.IsRegistered (greeter));
			Assert.Equal ("Example.Greeter", sys.GetCompType (greeter).FullName);
			// Create calls the creator every time and gives two objects, while Get keeps the first
			// one it made.
			Assert.NotSame (sys.Create (greeter, null), sys.Create (greeter, null));
			Assert.Same (sys.Get (greeter, null), sys.Get (greeter, null));
			Assert.False (sys.IsRegistered (none));
			Assert.Null (sys.GetCompType (none));
			// Create and Get both report an unknown id with the same message.
			Assert.Contains ("BOS: The component is not registered. Name: None", Assert.Throws<ApplicationException> (() => sys.Create (none, null)).Message);
			Assert.Contains ("BOS: The component is not registered. Name: None", Assert.Throws<ApplicationException> (() => sys.Get (none, null)).Message);

			// A second Init on a config that does not exist leaves the registry from the first
			// Init in place.
			AppBOSHelper.Init ("missing.xml");
			Assert.Same (sys, AppBOS.GetCenter ());
		}
	}
}
