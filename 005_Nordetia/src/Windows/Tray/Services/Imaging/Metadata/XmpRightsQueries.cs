/*
 * Holds five string-valued metadata queries for XMP rights fields. Each one is built from a single
 * resource-table path in the static constructor, and the values can't change after the class is
 * first used.
 */
namespace Nordetia.Windows.Tray.Services.Imaging.Metadata
{
	public static class XmpRightsQueries
	{
		public static readonly MetdataQuery<string, string> Certificate;
		public static readonly MetdataQuery<string, string> Marked;
		public static readonly MetdataQuery<string, string> Owner;
		public static readonly MetdataQuery<string, string> UsageTerms;
		public static readonly MetdataQuery<string, string> WebStatement;

		/// <summary>
		/// Every query here takes one full path; none is combined with a shared prefix.
		/// </summary>
		static XmpRightsQueries()
		{
			Certificate =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(85708));
			Marked =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(85762));
			Owner =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(85808));
			UsageTerms =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(85852));
			WebStatement =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(85906));
		}
	}
}
