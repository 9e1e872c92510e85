/*
 * Test components whose console output records what the configuration did to them. ProbeCreator
 * passes its parameters to the Probe constructor, which joins them into Text. Say output therefore
 * shows both the creation parameters and any properties set afterwards. Echo ignores its
 * parameters.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace BOS.Tests
{
	/// <summary>
	/// A component of the test dll that prints what the config did to it.
	/// </summary>
	[Description ("probe")]
	public class Probe
	{
		public Probe (object[] @params)
		{
			// Null parameters give an empty Text, so a probe made without CreateParams prints
			// "c2::". The parameters "made" and 2 give "made,2".
			Text = @params == null ? "" : string.Join (",", @params);
		}

		public string Text { get; set; }

		public string Field;

		public Probe Inner
		{
			get { return Next (); }
		}

		public string this[int i]
		{
			set { Console.WriteLine ("[" + i + "]=" + value); }
		}

		public void Say (string s)
		{
			Console.WriteLine (s + ":" + Text + ":" + Field);
		}

		public void Show (string s, int i, bool b, long l, float f, double d, decimal m)
		{
			Console.WriteLine (string.Format (CultureInfo.InvariantCulture, "{0} {1} {2} {3} {4} {5} {6}", s, i, b, l, f, d, m));
		}

		public void Show (object o)
		{
			Console.WriteLine ("object " + o);
		}

		public void Show<T> (string s)
		{
			Console.WriteLine (typeof (T).Name + " " + s);
		}

		public Probe Next ()
		{
			// Each call returns a new probe whose Text is "next" and whose Field is null, so Say
			// on it prints for example "inner:next:".
			return new Probe (new object[] { "next" });
		}

		public void Take (Probe p)
		{
			p.Say ("taken");
		}

		public void Close ()
		{
			AppBOS.Close ();
		}
	}

	public class ProbeCreator : Creator_<Probe>
	{
		public Probe Do (Object[] @params)
		{
			return new Probe (@params);
		}
	}

	/// <summary>
	/// A second component of the test dll, with no Description.
	/// </summary>
	public class Echo
	{
		public void Say (string s)
		{
			Console.WriteLine ("echo " + s);
		}
	}

	public class EchoCreator : Creator_<Echo>
	{
		public Echo Do (Object[] @params)
		{
			return new Echo ();
		}
	}
}
