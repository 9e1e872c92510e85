using System;
using System.IO;

namespace BOS
{
	/// <summary>
	/// AppBOSHelper is a helper class to help manage sub central BOS controller named Sys.
	/// Sys is the heart of an application. Any action of the application must be start from Sys.
	/// <para>
	/// Delegation Coupling.
	/// </para>
	/// </summary>
	public class AppBOSHelper : AppBOS
	{
		/// <summary>
		/// Initialize Sys by the specified config file.
		/// </summary>
		/// <param name="configfile">The sys configuration xml file to construct a Sys.</param>
		public static void Init(string configfile)
		{
			// Set only after parsing succeeds, so a call that threw leaves this false and Init can
			// be tried again.
			if (!inited_)
			{
				if (!File.Exists(configfile))
				{
					throw new ApplicationException("BOS: " + "Can not find config File. " + configfile);
				}

				Parser psr = new Parser();

				Center sys = psr.Init(configfile);
				if (sys == null)
				{
					throw new ApplicationException("BOS: " + "Failed to parse the input config file. " + configfile);
				}
				// The Center must be published before Parse runs, because the parser reaches the
				// Center through AppBOS.GetCenter() to register and create components.
				AppBOS.SetCenter(sys);

				psr.Parse();

				inited_ = true;
			}
		}

		static bool inited_ = false;		// Just allowed to initialize Sys once within an app.
	}
}
