/*
 * Builds the application's Center from an XML config file. Init loads the document, sets the base
 * directory used for relative dll paths, then loads the Sys dll and runs its public
 * Creator_<Center> to get the Center. Whenever a Center lookup needs a CompID that is not
 * registered yet, MakeSureCompExist searches the document for a matching ExtComp and registers it
 * on demand. Named objects are built once and cached in objs_, and parsedNodes_ keeps any
 * component or object node from being processed twice. Init must run first, because rootNode_ and
 * basePath_ are set only there.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Reflection;

namespace BOS
{
	partial class Parser : SubParser
	{
		public Center Init (string configPathFile)
		{
			string path = configPathFile;
			if (!File.Exists (configPathFile))
			{
				throw new ApplicationException ("BOS: " + "Can not find config File. " + configPathFile);
			}

			XmlDocument doc = new XmlDocument();
			doc.Load (configPathFile);
			rootNode_ = doc.DocumentElement;
		
			// A relative config path is joined to the working directory so the base path below is
			// a full directory.
			if (!Path.IsPathRooted (configPathFile))
			{
				path = Directory.GetCurrentDirectory () + Path.DirectorySeparatorChar + configPathFile;
			}

			// Keeps everything up to and including the last separator, so "C:\run\cfg\app.xml"
			// yields "C:\run\cfg\".
			basePath_ = path.Remove (path.LastIndexOf(Path.DirectorySeparatorChar) + 1);

			// BasePath is read before ParseSys so that the Sys dll path is already resolved
			// against it.
			XmlNode node = rootNode_.SelectSingleNode ("child::BasePath");
			if (node != null)
			{
				ParseBasePath (node);
			}

			return ParseSys ();
		}

		/// <summary>
		/// A RefObj child replaces the whole object definition with a named object from GetRefObj,
		/// and the node's other children are then ignored.
		/// </summary>
		public override Object ParseObject(XmlNode node)
		{
			XmlNode refObjNode = node.SelectSingleNode ("child::RefObj");
			if (refObjNode != null)
			{
				return GetRefObj (refObjNode.InnerText);
			}

			return base.ParseObject (node);
		}

		/// <summary>
		/// Each Center lookup first makes sure the component is registered, which may parse and
		/// register its ExtComp definition from the document.
		/// </summary>
		protected override Object GetCenterAndCreate(CompID id, object[] @params)
		{
			MakeSureCompExist (id);

			return base.GetCenterAndCreate(id, @params);
		}

		protected override Object GetCenterAndGet(CompID id, object[] @params)
		{
			MakeSureCompExist (id);

			return base.GetCenterAndGet (id, @params);
		}

		protected override Type GetCenterAndGetCompType(CompID id)
		{
			MakeSureCompExist (id);

			return base.GetCenterAndGetCompType (id);
		}

		bool IsValidBOSCfgFile (XmlDocument doc)
		{
			// this function will validate if the xml is valid BOS config file
			return true;
		}

		/// <summary>
		/// The Sys node's FullName or PathFile picks the dll, and its first public type assignable
		/// to Creator_&lt;Center&gt; is built with a parameterless constructor; Do(null) on it
		/// yields the Center.
		/// </summary>
		Center ParseSys ()
		{
			// Find AppBOSCtr
			XmlNode sysNode = rootNode_.SelectSingleNode ("child::Sys");
			if (sysNode == null)
			{
				throw new ApplicationException ("BOS: " + "The input xml must contain a subroot element named as Sys.");
			}

			string fullName = null;
			string pathFile = null;
			Type[] types = ParseDllNode (sysNode, ref fullName, ref pathFile).GetTypes();
			int i = 0;
			for (; i < types.Length; ++i)
			{
				// Any Component must implement Creator_ class.
				if (types[i].IsPublic && typeof (Creator_<Center>).IsAssignableFrom (types[i]))
				{
					break;
				}
			}

			// CenterHintAndAbort always throws, so types[i] is never read past the end of the
			// array.
			if (i == types.Length)
			{
				CenterHintAndAbort();
			}

			return ((Creator_<Center>)types[i].GetConstructor(Type.EmptyTypes)
				.Invoke(Type.EmptyTypes)).Do (null);
		}

		/// <summary>
		/// Only ExtComps children are handled; all other child elements of the node are skipped.
		/// </summary>
		void ParseComponents (XmlNode node)
		{
			foreach (XmlNode n in node.ChildNodes)
			{
				if (n.LocalName == "ExtComps")
				{
					foreach (XmlNode ec in n.SelectNodes ("child::*"))
					{
						ParseExtComponent (ec);
					}
				}
			}
		}

		/// <summary>
		/// A node is added to parsedNodes_ only after parsing succeeds, so a node whose parsing
		/// threw is tried again on a later call.
		/// </summary>
		void ParseRawComponent (XmlNode node)
		{
			if (parsedNodes_.Contains(node))
			{
				return;
			}

			XmlNode compIDNode = node.SelectSingleNode("child::CompID");
			if (compIDNode != null)
			{
				// <RawComp>
				//    <CompID>
				//       <Name></Name>
				//       <Desc></Desc>
				//       <Unique></Unique>
				//    </CompID>
				//    <Dll>
				//      <FullName></FullName>
				//      <PathFile></PathFile>
				//    </Dll>
				// </RawComp>
				CompID id = ParseCompID (compIDNode);
				ParseExplicitRawComp(node, id);
			}
			else
			{
				// <RawComp>
				//    <Dll>
				//       <FullName></FullName>
				//       <PathFile></PathFile>
				//    </Dll>
				// </RawComp>
				ParseImplicitRawComp(node);
			}

			// Mark node as parsed.
			parsedNodes_.Add(node);
		}

		void ParseExplicitRawComp (XmlNode node, CompID compID)
		{
			// Create Dll class from dll file. try to create Creator_<O> class
			// and get matched interface.

			string fullName = null;
			string pathFile = null;

			// Load assembly
			Type[] types = ParseDllNode(node, ref fullName, ref pathFile).GetTypes ();

			Type type = null;

			// Find Creator_<O> class
			// Do not load assemblies here!!!
			for (int i = 0; i < types.Length; ++i)
			{
				// The generic interface is matched by its metadata name "BOS.Creator_`1"; its
				// single type argument is the component type.
				if (types[i].IsPublic && types[i].GetInterface("BOS.Creator_`1") != null)
				{
					Type[] ts = types[i].GetInterface("BOS.Creator_`1").GetGenericArguments();
					// Only the first public creator whose component CompID equals the requested
					// one is registered; later ones are ignored.
					CompID id = new CompID(ts[0]);
					if (id == compID)
					{
						type = ts[0];
						break;
					}
				}
			}

			if (type == null)
			{
				throw new ApplicationException("BOS: " + "The dll " + pathFile + " " + fullName + " "
					+ "does not contain public creator for the specified component. \n"
					+ ShowCompID(compID));
			}
			else
			{
				RegisterRawComp(type, fullName, pathFile);
			}
		}

		/// <summary>
		/// Registers every public type implementing Creator_`1, each under the CompID built from
		/// its component type, all with the same dll location.
		/// </summary>
		void ParseImplicitRawComp (XmlNode node)
		{
			string fullName = null;
			string pathFile = null;

			// Load assembly
			Type[] types = ParseDllNode(node, ref fullName, ref pathFile).GetTypes ();

			// Find Creator_<O> class
			// Do not load assemblies here!!!
			for (int i = 0; i < types.Length; ++i)
			{
				if (types[i].IsPublic)
				{
					Type type = types[i].GetInterface("BOS.Creator_`1");
					if (type != null)
					{
						Type[] ts = type.GetGenericArguments();
						RegisterRawComp(ts[0], fullName, pathFile);
					}
				}
			}
		}

		/// <summary>
		/// The ref strings are only overwritten when the element exists, so callers pass them in as
		/// null. A relative PathFile is prefixed with basePath_: "lib\a.dll" under "C:\run\cfg\"
		/// becomes "C:\run\cfg\lib\a.dll".
		/// </summary>
		Assembly ParseDllNode (XmlNode node, ref string dllFullName, ref string dllPathFile)
		{
			XmlNode dllFullNode = node.SelectSingleNode ("child::FullName");
			if (dllFullNode != null)
			{
				dllFullName = dllFullNode.InnerText;
			}

			XmlNode dllPathNode = node.SelectSingleNode ("child::PathFile");
			if (dllPathNode != null)
			{
				dllPathFile = dllPathNode.InnerText;
			}

			if (dllFullName == null && dllPathFile == null)
			{
				throw new ApplicationException ("BOS: " + "Dll must be specified by FullName or PathFile. ");
			}
			else
			{
				if (dllPathFile != null)
				{
					// Assure path.
					if (!Path.IsPathRooted (dllPathFile))
					{
						dllPathFile = this.basePath_ + dllPathFile;
					}
				}
			}

			return DoLoadAssembly(dllFullName, dllPathFile);
		}

		/// <summary>
		/// The outer CompID is the name to register under; the Definition's CompID names an
		/// existing component whose type becomes O of ExtCompCreator_&lt;O&gt;. Resolving that type
		/// may itself register further ExtComps through MakeSureCompExist. The creator keeps the
		/// Definition node and parses it anew on each Do call.
		/// </summary>
		void ParseExtComponent (XmlNode node)
		{
			if (parsedNodes_.Contains(node))
			{
				return;
			}

			// <ExtComp>
			//    <CompID>
			//       <Name></Name>
			//       <Desc></Desc>
			//       <Unique></Unique>
			//    </CompID>
			//    <Definition>
			//       Object definition in a ExtComp.
			//    </Definition>
			// </ExtComp>

			// Register it to Center.
			XmlNode compIDNode = node.SelectSingleNode ("child::CompID");
			if (compIDNode == null)
			{
				throw new ApplicationException ("BOS: " + "ExtComp section must contain a CompID element. ");
			}

			CompID regCompID = ParseCompID(compIDNode);

			XmlNode defNode = node.SelectSingleNode ("child::Definition");
			if (defNode == null)
			{
				throw new ApplicationException ("BOS: " + "ExtComp section must contain a Definition element. ");
			}

			XmlNode defCompIDNode = defNode.SelectSingleNode ("child::CompID");
			if (defCompIDNode == null)
			{
				throw new ApplicationException ("BOS: " + "Definition section must contain a CompID element. ");
			}

			CompID refCompID = this.ParseCompID (defCompIDNode);
		
			Type refCompType = GetCenterAndGetCompType(refCompID);
			if (refCompType == null)
			{
				throw new ApplicationException ("BOS: " 
					+ "Failed to create an object of the following component.\n"
					+ ShowCompID(regCompID)
					+ "\nReason: "
					+ "The following component it depends may not registered or mismatched CompID used. \n"
					+ ShowCompID(refCompID));
			}

			// The component type is known only from the config, so the creator's generic type is
			// closed at runtime.
			Type creatorType = typeof (ExtCompCreator_<>).MakeGenericType (refCompType);

			ConstructorInfo ctor = creatorType.GetConstructor (new Type[] {typeof (XmlNode)});
		
			object creator = ctor.Invoke (new object[] {defNode});

			this.RegisterComp(refCompType, regCompID, creator);

			// Mark node as parsed.
			parsedNodes_.Add(node);
		}

		void ParseObjects (XmlNode objsNode)
		{
			XmlNodeList nodes = objsNode.SelectNodes ("child::*");
			for (int i = 0; i < nodes.Count; ++i)
			{
				XmlNode node = nodes[i];
				// Every child of the Objects node must carry a MarkName, otherwise parsing stops
				// with an exception.
				if (node.SelectSingleNode("child::MarkName") != null)
				{
					ParseNamedObject(node);
				}
				else
				{
					throw new ApplicationException ("BOS: " + "Object section must contain a MarkName element.");
				}
			}
		}

		Object ParseNamedObject (XmlNode node)
		{
			XmlNode nameNode = node.SelectSingleNode ("child::MarkName");
			if (nameNode == null)
			{
				throw new ApplicationException ("BOS: " + "The specified node is not named object node.");
			}

			Object obj;
			// The cache is used only when this exact node was parsed before. A different node with
			// the same MarkName reaches objs_.Add, which throws because Dictionary.Add rejects a
			// duplicate key.
			if(parsedNodes_.Contains(node) && objs_.TryGetValue(nameNode.InnerText, out obj))
			{
				return obj;
			}

			obj = ParseObject (node);

			objs_.Add (nameNode.InnerText, obj);

			// Mark node as parsed.
			parsedNodes_.Add(node);

			return obj;
		}

		/// <summary>
		/// A relative value is appended to the current base directory and a trailing separator is
		/// added, so "lib" under "C:\run\cfg\" becomes "C:\run\cfg\lib\".
		/// </summary>
		void ParseBasePath (XmlNode node)
		{
			// We will not decline an invalid path value.
			string path;

			// Assume the path is valid.
			if (Path.IsPathRooted (node.InnerText))
			{
				path = node.InnerText;
			}
			else
			{
				path = basePath_ + node.InnerText;
			}

			if (path[path.Length - 1] != Path.DirectorySeparatorChar)
			{
				path = path + Path.DirectorySeparatorChar;
			}

			basePath_ = path;		// Accept the path variable.
		}

		/// <summary>
		/// Looks in the cache first, then for an Object with that MarkName under any Objects
		/// element, building and caching it; null is returned when neither has it.
		/// </summary>
		Object GetRefObj (string objName)
		{
			// First, Find in objs_
			Object obj;
			if(objs_.TryGetValue(objName, out obj))
			{
				return obj;
			}

			// If not found ,then find in configuration file.
			if (rootNode_ != null)
			{
				string str = ".//Objects/Object[MarkName='" + objName + "']";
				XmlNode node = rootNode_.SelectSingleNode(str);
				if (node != null)
				{
					// Register object to objs_.
					return ParseNamedObject(node);
				}

				return null;
			}
			else
			{
				// Not found.
				return null;
			}
		}

		/// <summary>
		/// The RawCompCreator_ stores only the dll name and path; the assembly is loaded again and
		/// its creator invoked each time Do runs.
		/// </summary>
		void RegisterRawComp (Type compType, string dllFullName, string dllPathFile)
		{
			// Create RawCompCreator_<Type O> object. 
			Type creatorType = typeof (RawCompCreator_<>).MakeGenericType (compType);

			ConstructorInfo ctor = creatorType.GetConstructor (new Type[] {typeof(string), typeof(string)});

			object creator = ctor.Invoke (new object[] {dllFullName, dllPathFile});

			CompID id = new CompID(compType);

			RegisterComp(compType, id, creator);
		}

		void RegisterComp (Type compType, CompID compID, object creator)
		{
			// Register is generic, so it is fetched by name and closed over compType at runtime
			// before being invoked on the current Center.
			MethodInfo method = typeof (Center).GetMethod ("Register");	// On the top level.
			if (method == null)
			{
				throw new ApplicationException ("BOS: " + "Can not find correct Register method from BOS::Center.");
			}

			method = method.MakeGenericMethod (compType);

			method.Invoke (AppBOS.GetCenter(), new object[] {compID, creator});
		}

		/// <summary>
		/// Check if id exist in center. If failed to find, try to parse it on root xml.
		/// </summary>
		/// <param name="id"></param>
		void MakeSureCompExist (CompID id)
		{
			// Only ExtComp definitions are searched, and the XPath needs Name, Desc and Unique all
			// to match. If nothing matches, nothing is registered and the following Center call
			// decides the outcome.
			if(!AppBOS.GetCenter ().IsRegistered(id) && rootNode_ != null)
			{
				// Try to find the corresponding creator from root node.
				//< ?xml version="1.0" encoding="utf-8" ?>
				//<Root> 
				//  <Components>
				//    <ExtComps>
				//      <ExtComp>
				//        <CompID>
				//          <Name>BOS.Test</Name>
				//          <Desc>This is a test extend component</Desc>
				//          <Unique>1.0.0.1</Unique>
				//        </CompID>

				string str_end = "']";
				string str = ".//Components/ExtComps/ExtComp"
					+ "[CompID/Name='" + id.name_ + str_end
					+ "[CompID/Desc='" + id.desc_ + str_end
					+ "[CompID/Unique='" + id.unique_ + str_end;

				XmlNode node = rootNode_.SelectSingleNode(str);

				if (node != null)
				{
					ParseExtComponent(node);
				}
			}
		}

		/// <summary>
		/// PathFile is tried first and any load exception is swallowed; FullName is then tried, and
		/// if only a path was given and it failed, an ApplicationException is thrown.
		/// </summary>
		Assembly DoLoadAssembly (string fullname, string pathfile)
		{
			Assembly asb = null;
			if (pathfile != null)
			{
				try
				{
					asb = Assembly.LoadFrom(pathfile);
				}
				catch (Exception) 
				{ }
			}

			if (asb == null)
			{
				if (fullname != null)
				{
					asb = Assembly.Load(fullname);
					if (asb == null)
					{
						throw new ApplicationException("BOS: " + "Failed to load assembly: " + fullname);
					}
				}
				else
				{
					throw new ApplicationException("BOS: " + "Failed to load assembly: " + pathfile);
				}
			}

			return asb;
		}

		void CenterHintAndAbort ()
		{
			throw new ApplicationException ("BOS: "
				+ "The specified AppBOSCtr is not a qualified one. \n"
				+ "A qualified AppBOSCtr impl dll must contain a creator class derived from BOS.Creator_<BOS.Center>");
		}

		/// <summary>
		/// Formats a CompID as three indented lines for error messages.
		/// </summary>
		static string ShowCompID (CompID compid)
		{
			return "  Name: " + compid.name_ + "\n" +
				"  Desc: " + compid.desc_ + "\n" +
				"  Unique: " + compid.unique_ + "\n";
		}

		/// <summary>
		/// Maps each MarkName to the object built for it.
		/// </summary>
		readonly Dictionary<String, Object> objs_ = new Dictionary<string, Object>();
					// name, object
		readonly List <XmlNode> parsedNodes_ = new List<XmlNode>();
		/// <summary>
		/// Null until Init loads the document; GetRefObj and MakeSureCompExist skip searching the
		/// document while it is null.
		/// </summary>
		XmlNode rootNode_ = null;

		string basePath_ = null;	// Should not use static variable, although its easy.
	}
}
