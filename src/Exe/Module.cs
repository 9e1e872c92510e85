/*
 * Initializes BOS from the config file given as the first argument, then polls AppBOS.IsClosed
 * until it reports closed, returning 0, or -1 on bad usage or any exception.
 */
using System;
using System.Diagnostics;
using System.Threading;


class Module
{
	[STAThread]
	internal static int Main(string[] args)
	{
		try
		{

			if (args.Length == 0)
			{
				System.Windows.Forms.MessageBox.Show("Correct usage: exe configFile [timeSpan]");
				return -1;
			}

			BOS.AppBOSHelper.Init(args[0]);

			// Usually, there should be no message loop required by .NET.
			long interval = 5 * 1000;

			if (args.Length >= 2)
			{
				interval = Convert.ToInt64(args[1]) * 10;
			}

			// TimeSpan(long) counts 100-nanosecond ticks, so the default 5000 is half a
			// millisecond and the argument reads as microseconds: "1000" gives 10000 ticks, 1 ms.
			TimeSpan time = new TimeSpan(interval); 

			for (;;)
			{
				if (BOS.AppBOS.IsClosed ())
				{
					break;
				}

				Thread.Sleep(time);
			}
		}
		catch (System.Exception e)
		{
			Trace.TraceError(e.Message);
			Trace.Fail(e.Message);
			return -1;
		}

		return 0;
	}
}
