using System;

namespace BOS
{
	/// <summary>
	/// AppBOS keeps the Sys of the application and whether the application is closed.
	/// </summary>
	public class AppBOS
	{
		protected static void SetCenter (Center center)
		{
			center_ = center;
		}

		public static Center GetCenter ()
		{
			return center_;
		}

		public static bool IsClosed ()
		{
			return closed_;
		}

		/// <summary>
		/// Close the application. A component calls it to end the application.
		/// </summary>
		public static void Close ()
		{
			closed_ = true;
		}

		static Center center_ = null;
		/// <summary>
		/// Volatile so that a read from another thread sees the flag as soon as Close sets it.
		/// </summary>
		static volatile bool closed_ = false;
	}
}
