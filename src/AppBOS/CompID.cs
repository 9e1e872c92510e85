using System;
using System.ComponentModel;

namespace BOS
{
	/// <summary>
	/// Identity of a component: its name, description and unique text.
	/// </summary>
	public struct CompID
	{
		public CompID (string name, string desc, string unique)
		{
			name_ = name;
			desc_ = desc;
			unique_ = unique;
		}

		/// <summary>
		/// Identity of a raw component: the type's full name, the text of its Description attribute
		/// (or "" when it has none) and the version of its assembly.
		/// </summary>
		public CompID (Type type)
		{
			DescriptionAttribute desc = (DescriptionAttribute)Attribute.GetCustomAttribute (type, typeof (DescriptionAttribute));

			name_ = type.FullName;
			desc_ = desc == null ? "" : desc.Description;
			unique_ = type.Assembly.GetName ().Version.ToString ();
		}

		public static bool operator == (CompID a, CompID b)
		{
			return a.name_ == b.name_ && a.desc_ == b.desc_ && a.unique_ == b.unique_;
		}

		public static bool operator != (CompID a, CompID b)
		{
			return !(a == b);
		}

		public override bool Equals (object obj)
		{
			return obj is CompID && this == (CompID)obj;
		}

		public override int GetHashCode ()
		{
			// The separators keep name "ab" with desc "c" from building the same string as name
			// "a" with desc "bc". Equal ids always give equal hashes.
			return (name_ + "\n" + desc_ + "\n" + unique_).GetHashCode ();
		}

		public readonly string name_;
		public readonly string desc_;
		public readonly string unique_;
	}
}
