/*
 * Localized string helpers for this assembly: each static method forwards its id and text to the
 * matching StringManager method, with typeof(S) as the owning type.
 */
#region

using TELTATRO.CoreKit;

#endregion

namespace TELTATRO.CloudWpfKit
{
	abstract class S : StringManager
	{
		public static string Get( int id, string s )
		{
			return StringManager.Get(typeof(S), id, s);
		}

		public static string Get( StringList langs, int id, string s )
		{
			return StringManager.Get(langs, typeof(S), id, s);
		}

		public static string GetSL( int id, string s )
		{
			return StringManager.GetSL(typeof(S), id, s);
		}
	}
}
