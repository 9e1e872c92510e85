/*
 * Implements the component registry as a dictionary from CompID to an entry holding the component
 * type and a delegate that calls its creator. Create runs that delegate on every call, while Get
 * runs it once and keeps the result. Looking up an unknown id throws an ApplicationException that
 * names all three parts of the id.
 */
using System;
using System.Collections.Generic;

namespace BOS
{
	/// <summary>
	/// The Center implementation: keeps the creator of each registered component.
	/// </summary>
	internal class AppBOSCtr : Center
	{
		class Comp
		{
			public Type type_;
			public Func<object[], object> create_;
			public object obj_;
			public bool made_;
		}

		public override void Register<O> (CompID id, Creator_<O> creator)
		{
			Comp comp = new Comp();
			comp.type_ = typeof (O);
			// Wrapping the generic creator in a non-generic delegate lets entries for any
			// component type share one dictionary.
			comp.create_ = delegate (object[] @params) { return creator.Do (@params); };
			// Registering an id again replaces its entry, together with any object Get had already
			// made.
			comps_[id] = comp;
		}

		public override object Create (CompID id, object[] @params)
		{
			return Find (id).create_ (@params);
		}

		public override object Get (CompID id, object[] @params)
		{
			Comp comp = Find (id);
			if (!comp.made_)
			{
				comp.obj_ = comp.create_ (@params);
				comp.made_ = true;
			}

			return comp.obj_;
		}

		public override Type GetCompType (CompID id)
		{
			Comp comp;
			return comps_.TryGetValue (id, out comp) ? comp.type_ : null;
		}

		public override bool IsRegistered (CompID id)
		{
			return comps_.ContainsKey (id);
		}

		Comp Find (CompID id)
		{
			Comp comp;
			if (!comps_.TryGetValue (id, out comp))
			{
				throw new ApplicationException ("BOS: " + "The component is not registered. Name: " + id.name_
					+ " Desc: " + id.desc_ + " Unique: " + id.unique_);
			}

			return comp;
		}

		readonly Dictionary<CompID, Comp> comps_ = new Dictionary<CompID, Comp>();
	}

	/// <summary>
	/// Creator of the Sys, found by the parser in this dll.
	/// </summary>
	public class AppBOSCtrCreator : Creator_<Center>
	{
		public Center Do (Object[] @params)
		{
			return new AppBOSCtr();
		}
	}
}
