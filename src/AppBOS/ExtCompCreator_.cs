using System;
using System.Xml;

namespace BOS
{
	/// <summary>
	/// Extended component creator.
	/// </summary>
	/// <typeparam name="O">Component type.</typeparam>
	internal class ExtCompCreator_<O> : Creator_<O>
	{
		/// <summary>
		/// The definition node is kept and parsed again on every Do, so each call yields a newly
		/// built object.
		/// </summary>
		public ExtCompCreator_(XmlNode compDef)
		{
			compDef_ = compDef;

			// Just forbid use RefObj, because there is no necessary to do it and it may lead to some problems!
			if (compDef.SelectSingleNode(".//Object/RefObj") != null)
			{
				// Do parses with a plain SubParser, which has no named-object table to resolve
				// RefObj against.
				throw new ApplicationException("BOS: " + "RefObj must not be used in a component definition.");
			}
		}

		/// <summary>
		/// The arguments are ignored; everything comes from the stored definition.
		/// </summary>
		public virtual O Do (Object[] @params)
		{
			SubParser parser = new SubParser();

			return (O)parser.ParseObject (compDef_);
		}

		readonly XmlNode compDef_;
	}
}
