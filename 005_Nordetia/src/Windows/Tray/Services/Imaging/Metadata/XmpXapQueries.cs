/*
 * Holds the XMP basic-schema queries, which combine a shared QueryPrefix with a property path.
 */
namespace Nordetia.Windows.Tray.Services.Imaging.Metadata
{
	public static class XmpXapQueries
	{
		public static readonly string QueryPrefix;
		public static readonly MetdataQuery<string, string> CreatorTool;
		public static readonly MetdataQuery<string, double> Rating;

		static XmpXapQueries()
		{
			// Assigned first because both queries below read it.
			QueryPrefix = StringTable.StringTable.GetResourceString(86060);
			CreatorTool =new MetdataQuery<string, string>(QueryPrefix, StringTable.StringTable.GetResourceString(86144));
			// Rating is the only query here whose second type argument is double rather than
			// string.
			Rating =new MetdataQuery<string, double>(QueryPrefix, StringTable.StringTable.GetResourceString(86170));
		}
	}
}
