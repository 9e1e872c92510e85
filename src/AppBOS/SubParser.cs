using System;
using System.Diagnostics;
using System.Globalization;
using System.Xml;
using System.Reflection;

namespace BOS
{
	/// <summary>
	/// SubParser is a super class that can parse component object from specified XPath node.
	/// </summary>
	internal class SubParser
	{
		/// <summary>
		/// Create a component object directly on current node.
		/// The outer xml node should be like this: &lt;Object&gt;.
		/// The inner content of the component may like this: 
		/// CompID, CreateType, CreateParams, Properties and Calls.
		/// </summary>
		/// <param name="node">The object node of an xml document.</param>
		/// <returns>A component object.</returns>
		public virtual Object ParseObject (XmlNode node)
		{
			// The element order inside Object does not matter, since each part is looked up by
			// name.
			XmlNode compIDNode = node.SelectSingleNode ("child::CompID");
			if (compIDNode == null)
			{
				throw new ApplicationException ("BOS: " + "Object section must contain CompID element.");
			}

			CompID compID = ParseCompID (compIDNode);

			XmlNode createTypeNode = node.SelectSingleNode ("child::CreateType");
			// A missing CreateType means Create.
			bool isCreate = true;
			if (createTypeNode != null)
			{
				if (createTypeNode.InnerText == "Create")
				{
					isCreate = true;
				}
				else if (createTypeNode.InnerText == "Get")
				{
					isCreate = false;
				}
				else
				{
					// An unknown CreateType value creates nothing and yields null.
					return null;
				}
			}


			// Without CreateParams the Center receives null, not an empty array.
			XmlNode createParamsNode = node.SelectSingleNode ("child::CreateParams");
			object[] @params = null;
			if (createParamsNode != null)
			{
				@params = ParseParams (createParamsNode);
			}

			Object compObj;

			if (isCreate)
			{
				compObj = GetCenterAndCreate (compID, @params);
			}
			else
			{
				compObj = GetCenterAndGet (compID, @params);
			}

			// Properties are applied before Calls, so calls see the configured state.
			XmlNode setPropsNode = node.SelectSingleNode ("child::Properties");
			if (setPropsNode != null)
			{
				SetProperties (compObj, setPropsNode);
			}

			XmlNode callsNode = node.SelectSingleNode ("child::Calls");
			if (callsNode != null)
			{
				MakeCalls (compObj, callsNode);
			}

			return compObj;
		}

		/// <summary>
		/// These three hooks are the only points that touch the Center, so a subclass can register
		/// components on demand first.
		/// </summary>
		protected virtual Object GetCenterAndCreate (CompID id, object[] @params)
		{
			return AppBOS.GetCenter().Create (id, @params);
		}

		protected virtual Object GetCenterAndGet(CompID id, object[] @params)
		{
			return AppBOS.GetCenter().Get(id, @params);
		}

		protected virtual Type GetCenterAndGetCompType (CompID id)
		{
			return AppBOS.GetCenter().GetCompType (id);
		}

		/// <summary>
		/// Parse and create a CompID object from the specified node.
		/// </summary>
		/// <param name="node">
		/// A node that contains CompID order sub elements: Name, Desc and Unique.
		/// </param>
		/// <returns>A CompID object created from the specified node.</returns>
		protected CompID ParseCompID (XmlNode node)
		{
			// Parts are taken by position, not by name: first Name, then Desc, then Unique. With
			// fewer than three child elements the list yields null and this throws
			// NullReferenceException.
			XmlNodeList parts = node.SelectNodes ("child::*");
			CompID id = new CompID(parts[0].InnerText, parts[1].InnerText, parts[2].InnerText);
			return id;
		}

		/// <summary>
		/// Set order properties of the specified object.
		/// Both readable and writable properties are supported.
		/// </summary>
		/// <param name="obj">The object to set propeties.</param>
		/// <param name="node">The node that contains all the properties details.</param>
		protected void SetProperties (Object obj, XmlNode node)
		{
			Type type = obj.GetType ();
			foreach (XmlNode prop in node.SelectNodes ("child::P"))
			{
				// A P with no content at all, not even text, is skipped, so an empty string cannot
				// be assigned this way.
				if (prop.ChildNodes.Count == 0)
				{
					continue;
				}

				string name = prop.Attributes.GetNamedItem ("name").InnerText;
				// Public properties win over public fields of the same name.
				PropertyInfo info = type.GetProperty (name);
				if (info != null)
				{
					// Set property to object.
					XmlNode indexNode = prop.SelectSingleNode ("child::Index");
					object[] indices = null;
					XmlNode valueNode = prop;
					if (indexNode != null)
					{
						indices = ParseParams (indexNode);
						// The Index element is removed from a copy only, so the value text does
						// not include the index text and the document stays intact.
						valueNode = prop.CloneNode (true);
						valueNode.RemoveChild (valueNode.SelectSingleNode ("child::Index"));
					}

					// With Calls the property is never assigned; the calls run on its current
					// value.
					XmlNode callsNode = prop.SelectSingleNode ("child::Calls");
					if (callsNode != null)
					{
						MakeCalls (info.GetValue (obj, indices), callsNode);
					}
					else
					{
						info.SetValue (obj, ParseParam (valueNode), indices);
					}
				}
				else
				{
					// No public property. Find field.
					FieldInfo finfo = type.GetField (name);
					if (finfo == null)
					{
						throw new ApplicationException ("BOS: " + "The requested property (field) does not exist: " + name);
					}

					// Set field to object.
					XmlNode callsNode = prop.SelectSingleNode ("child::Calls");
					if (callsNode != null)
					{
						MakeCalls (finfo.GetValue (obj), callsNode);
					}
					else
					{
						// Fields take no Index.
						finfo.SetValue (obj, ParseParam (prop));
					}
				}
			}
		}

		protected void MakeCalls (Object obj, XmlNode node)
		{
			// Calls run in document order.
			foreach (XmlNode call in node.SelectNodes ("child::Call"))
			{
				MakeCall(obj, call);
			}
		}

		protected void MakeCall (Object obj, XmlNode node)
		{
			XmlNode methodNode = node.SelectSingleNode ("child::Method");
			if (methodNode == null)
			{
				throw new ApplicationException ("BOS: " + "The Call section must contain Method element.");
			}

			string name = methodNode.InnerText;

			XmlNode paramsNode = node.SelectSingleNode ("child::Params");

			Type[] methodParamTypes = null;
			if (paramsNode != null)
			{
				methodParamTypes = ParseParamTypeList(paramsNode);
			}

			XmlNode genericParamsNode = node.SelectSingleNode ("child::GenericParams");
			Type[] methodGenericParams = null;
			if (genericParamsNode != null)
			{
				methodGenericParams = ParseParamTypeList (genericParamsNode);
			}

			// Only public methods are searched, and the first match in GetMethods order is used.
			MethodInfo[] methods = obj.GetType ().GetMethods ();

			MethodInfo method = null;

			for (int i = 0; i < methods.Length; ++i)
			{
				MethodInfo mi = methods[i];
				if (mi.Name != name)
				{
					continue;
				}

				// GenericParams present matches only open generic methods; absent matches only
				// non-generic ones.
				if ((methodGenericParams != null) == !mi.ContainsGenericParameters)
				{
					continue;
				}

				if (mi.ContainsGenericParameters && methodGenericParams.Length != mi.GetGenericArguments ().Length)
				{
					continue;
				}

				ParameterInfo[] mparams = mi.GetParameters ();

				int len = mparams.Length;
				// No Params element and an empty Params element both match only parameterless
				// methods.
				if ((methodParamTypes == null || methodParamTypes.Length == 0) != (len == 0))
				{
					continue;
				}

				if (methodParamTypes != null && len != methodParamTypes.Length)
				{
					continue;
				}

				int j = 0;
				for (; j < mparams.Length; ++j)
				{
					// Types must be equal exactly; no conversion or base type is accepted, and an
					// unrecognised type (null in the list) never matches.
					if (mparams[j].ParameterType != methodParamTypes[j])
					{
						break;
					}
				}

				if (j == mparams.Length)
				{
					method = mi;
					break;
				}
			}

			if (method == null)
			{
				throw new ApplicationException ("BOS: " + "Can not find matched method from component. " + name);
			}

			if (method.ContainsGenericParameters)
			{
				method = method.MakeGenericMethod (methodGenericParams);
			}

			// A zero-length Type[] is passed as an object[] when the call has no Params.
			object[] args = Type.EmptyTypes;

			if (paramsNode != null)
			{
				args = ParseParams (paramsNode);
			}

			object ret = method.Invoke (obj, args);

			// A nested Call is applied to this call's return value, so chains like a.B().C() work;
			// that return value must not be null.
			XmlNode callNode = node.SelectSingleNode ("child::Call");
			if (callNode != null)
			{
				MakeCall (ret, callNode);
			}
		}

		protected Type[] ParseParamTypeList (XmlNode node)
		{
			XmlNode n;
			Type type;
			XmlNodeList parameters = node.SelectNodes ("child::P");
			Type[] ptypes = new Type[parameters.Count];

			for (int i = 0; i < parameters.Count; ++i)
			{
				// Every P needs a type attribute, or this throws NullReferenceException.
				n = parameters[i].Attributes.GetNamedItem ("type");
				/**
				 * "System.String"
				 * "System.Decimal"
				 * "System.Boolean"
				 * "System.Byte"
				 * "System.SByte"
				 * "System.Int16"
				 * "System.Int32"
				 * "System.Int64"
				 * "System.UInt16"
				 * "System.UInt32"
				 * "System.UInt64"
				 * "System.Single"
				 * "System.Double"
				 * "System.Object"
				 * "Component"
				 */

				if (n.InnerText == "System.String")
				{
					type = typeof(String);
				}
				else if (n.InnerText == "System.Decimal")
				{
					type = typeof(decimal);
				}
				else if (n.InnerText == "System.Boolean")
				{
					type = typeof(bool);
				}
				else if (n.InnerText == "System.Byte")
				{
					type = typeof(byte);
				}
				else if (n.InnerText == "System.SByte")
				{
					type = typeof(sbyte);
				}
				else if (n.InnerText == "System.Int16")
				{
					type = typeof(Int16);
				}
				else if (n.InnerText == "System.Int32")
				{
					type = typeof(Int32);
				}
				else if (n.InnerText == "System.Int64")
				{
					type = typeof(Int64);
				}
				else if (n.InnerText == "System.UInt16")
				{
					type = typeof(UInt16);
				}
				else if (n.InnerText == "System.UInt32")
				{
					type = typeof(UInt32);
				}
				else if (n.InnerText == "System.UInt64")
				{
					type = typeof(UInt64);
				}
				else if (n.InnerText == "System.Single")
				{
					type = typeof(Single);
				}
				else if (n.InnerText == "System.Double")
				{
					type = typeof(double);
				}
				else if (n.InnerText == "System.Object")
				{
					type = typeof(object);
				}
				else if (n.InnerText == "Component")
				{
					// To get the type is the tricky thing!
					XmlNode compIDNode = parameters[i].SelectSingleNode("child::CompID");
					CompID id = ParseCompID(compIDNode);

					// A component's type comes from the Center registration, not from the XML.
					type = GetCenterAndGetCompType(id);
				}
				else
				{
					// Unknown type names give null, which then matches no method parameter.
					type = null;
				}

				ptypes[i] = type;
			}

			return ptypes;
		}

		protected object[] ParseParams (XmlNode node)
		{
			XmlNodeList parameters = node.SelectNodes ("child::P");
			// Values keep the order of the P elements.
			object[] objParams = new object[parameters.Count];
			for (int i = 0; i < parameters.Count; ++i)
			{
				objParams[i] = ParseParam(parameters[i]);
			}

			return objParams;
		}

		/// <summary>
		/// Create an object according to its type and value set with string format.
		/// </summary>
		/// <param name="node">The &lt;P&gt; node.</param>
		protected object ParseParam (XmlNode node)
		{
			XmlNode typeNode = node.Attributes.GetNamedItem ("type");
			object param = null;
			/**
			 * "System.String"
			 * "System.Decimal"
			 * "System.Boolean"
			 * "System.Byte"
			 * "System.SByte"
			 * "System.Int16"
			 * "System.Int32"
			 * "System.Int64"
			 * "System.UInt16"
			 * "System.UInt32"
			 * "System.UInt64"
			 * "System.Single"
			 * "System.Double"
			 * "System.Object"
			 * "Component": The default value can be assigned to Empty if no Component node specified.
			 */

			if (typeNode.InnerText == "System.String")
			{
				param = node.InnerText;
			}
			else if (typeNode.InnerText == "System.Decimal")
			{
				// Decimal, Single and Double use the invariant culture, so "1.5" reads as one and
				// a half on any machine; the integer conversions use the current culture.
				param = Convert.ToDecimal(node.InnerText, CultureInfo.InvariantCulture);
			}
			else if (typeNode.InnerText == "System.Boolean")
			{
				param = Convert.ToBoolean(node.InnerText);
			}
			else if (typeNode.InnerText == "System.Byte")
			{
				param = Convert.ToByte(node.InnerText);
			}
			else if (typeNode.InnerText == "System.SByte")
			{
				param = Convert.ToSByte(node.InnerText);
			}
			else if (typeNode.InnerText == "System.Int16")
			{
				param = Convert.ToInt16(node.InnerText);
			}
			else if (typeNode.InnerText == "System.Int32")
			{
				param = Convert.ToInt32(node.InnerText);
			}
			else if (typeNode.InnerText == "System.Int64")
			{
				param = Convert.ToInt64(node.InnerText);
			}
			else if (typeNode.InnerText == "System.UInt16")
			{
				param = Convert.ToUInt16(node.InnerText);
			}
			else if (typeNode.InnerText == "System.UInt32")
			{
				param = Convert.ToUInt32(node.InnerText);
			}
			else if (typeNode.InnerText == "System.UInt64")
			{
				param = Convert.ToUInt64(node.InnerText);
			}
			else if (typeNode.InnerText == "System.Single")
			{
				param = Convert.ToSingle(node.InnerText, CultureInfo.InvariantCulture);
			}
			else if (typeNode.InnerText == "System.Double")
			{
				param = Convert.ToDouble(node.InnerText, CultureInfo.InvariantCulture);
			}
			else if (typeNode.InnerText == "System.Object")
			{
				// System.Object yields the raw text as a string.
				param = node.InnerText;
			}
			else if (typeNode.InnerText == "Component")
			{
				// node is like <P type="Component">
				Debug.Print("Parse component object.");
				// Parse the component attached to this P node.
				param = ParseObject(node);
			}

			// An unknown type name yields null.
			return param;
		} 
	}
}
