using System;
using System.Xml;

namespace BOS
{
	partial class Parser
	{
		/// <summary>
		/// Register raw components first, then extended components, then build the named objects.
		/// </summary>
		public void Parse ()
		{
			// Raw components are registered before the Components section is parsed, so extended
			// components and objects may refer to them in any file order.
			foreach (XmlNode node in rootNode_.SelectNodes ("child::Components/RawComps/RawComp"))
			{
				ParseRawComponent (node);
			}

			XmlNode compsNode = rootNode_.SelectSingleNode ("child::Components");
			if (compsNode != null)
			{
				ParseComponents (compsNode);
			}

			XmlNode objsNode = rootNode_.SelectSingleNode ("child::Objects");
			if (objsNode != null)
			{
				ParseObjects (objsNode);
			}
		}
	}
}
