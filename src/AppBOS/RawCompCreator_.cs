using System;
using System.Reflection;

namespace BOS
{
	/// <summary>
	/// RawCompCreator_ will load specified dll and invoke BOS::Creator_.Do method 
	/// If the dll is not located in the specified place, it will try GAC.
	/// Use BOS::AppBOSHelper.Init method to load a configuration file.
	/// </summary>
	internal class RawCompCreator_<O> : Creator_<O>
	{
		public RawCompCreator_(string dllFullName, string dllPathFile)
		{
			dllFullName_ = dllFullName;
			dllPathFile_ = dllPathFile;
		}

		public virtual O Do (Object[] @params)
		{
			Type[] types = LoadAssembly().GetTypes();

			Type creatorType = typeof(Creator_<O>);

			// Find Creator_<O> class
			for (int i = 0; i < types.Length; ++i)
			{
				// The first public type that implements Creator_<O> is used, so a dll should hold
				// only one creator per component type.
				if (types[i].IsPublic && creatorType.IsAssignableFrom(types[i]))
				{
					// The creator needs a public parameterless constructor; otherwise
					// GetConstructor returns null and Invoke throws.
					object creator = types[i].GetConstructor(Type.EmptyTypes)
						.Invoke(Type.EmptyTypes);

					return ((Creator_<O>)creator).Do(@params);
				}
			}

			throw new ApplicationException("BOS: " + "The dll " + dllPathFile_ + " " + dllFullName_ + " "
				+ "does not contain public creator for component " + typeof(O).FullName);
		}

		Assembly LoadAssembly ()
		{
			// first use local, second use GAC
			if (dllPathFile_ == null && dllFullName_ == null)
			{
				throw new ApplicationException("BOS: " + "Internal error.");
			}

			Assembly asb = null;
			if (dllPathFile_ != null)
			{
				// A failed load from the path is swallowed so that loading by full name can still
				// be tried.
				try
				{
					asb = Assembly.LoadFrom(dllPathFile_);
				}
				catch (Exception) 
				{ }
			}

			if (asb == null)
			{
				if (dllFullName_ != null)
				{
					asb = Assembly.Load (dllFullName_);
					if (asb == null)
					{
						throw new ApplicationException ("BOS: " + "Failed to load assembly: " + dllFullName_);
					}
				}
				else
				{
					throw new ApplicationException ("BOS: " + "Failed to load assembly: " + dllPathFile_);
				}
			}

			return asb;
		}

		readonly string dllFullName_;
		readonly string dllPathFile_;
	}
}
