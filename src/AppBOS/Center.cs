using System;

namespace BOS
{
	/// <summary>
	/// Center is the central component registry of an application, named Sys.
	/// </summary>
	public abstract class Center
	{
		/// <summary>
		/// Register the creator of component O under id.
		/// </summary>
		public abstract void Register<O> (CompID id, Creator_<O> creator);

		/// <summary>
		/// Create a new object of the component registered under id.
		/// </summary>
		public abstract object Create (CompID id, object[] @params);

		/// <summary>
		/// Get the one object kept for id, made with the params at the first Get.
		/// </summary>
		public abstract object Get (CompID id, object[] @params);

		/// <summary>
		/// The component type registered under id, or null when there is none.
		/// </summary>
		public abstract Type GetCompType (CompID id);

		/// <summary>
		/// True once Register has run for an id equal in name, description and unique text.
		/// AppBOSCtr's Create and Get throw otherwise.
		/// </summary>
		public abstract bool IsRegistered (CompID id);
	}
}
