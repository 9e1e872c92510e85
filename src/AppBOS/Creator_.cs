using System;

namespace BOS
{
	/// <summary>
	/// Creator of a component. A component dll holds a public creator class for each of its components.
	/// </summary>
	/// <typeparam name="O">Component type.</typeparam>
	public interface Creator_<O>
	{
		O Do (Object[] @params);
	}
}
