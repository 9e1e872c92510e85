/*
 * A greeting component and its creator: the creator sets Greeting from the first creation
 * parameter when parameters are given, Greet prints it with the name, and Close ends the
 * application.
 */
using System;
using System.ComponentModel;

namespace Example
{
	/// <summary>
	/// A component that prints greetings to the console.
	/// </summary>
	[Description("Prints greetings")]
	public class Greeter
	{
		public string Greeting { get; set; }

		public void Greet (string name)
		{
			Console.WriteLine (Greeting + ", " + name + "!");
		}

		public void Close ()
		{
			BOS.AppBOS.Close ();
		}
	}

	public class GreeterCreator : BOS.Creator_<Greeter>
	{
		public Greeter Do (Object[] @params)
		{
			Greeter greeter = new Greeter();
			if (@params != null)
			{
				greeter.Greeting = (string)@params[0];
			}

			return greeter;
		}
	}
}
