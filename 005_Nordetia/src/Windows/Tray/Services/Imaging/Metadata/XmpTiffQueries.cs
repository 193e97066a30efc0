/*
 * Holds four string-valued queries for TIFF properties in XMP. Each one combines the shared
 * QueryPrefix with a property resource string.
 */
namespace Nordetia.Windows.Tray.Services.Imaging.Metadata
{
	public static class XmpTiffQueries
	{
		public static readonly string QueryPrefix;
		public static readonly MetdataQuery<string, string> Make;
		public static readonly MetdataQuery<string, string> Model;
		public static readonly MetdataQuery<string, string> Orientation;
		public static readonly MetdataQuery<string, string> Software;

		static XmpTiffQueries()
		{
			// QueryPrefix must be assigned before the queries are built, because each one reads
			// it. Moving this line down would pass null to them.
			QueryPrefix = StringTable.StringTable.GetResourceString(85964);
			Make =new MetdataQuery<string, string>(QueryPrefix, StringTable.StringTable.GetResourceString(85988));
			Model =new MetdataQuery<string, string>(QueryPrefix, StringTable.StringTable.GetResourceString(86000));
			Orientation =new MetdataQuery<string, string>(QueryPrefix, StringTable.StringTable.GetResourceString(86014));
			Software =new MetdataQuery<string, string>(QueryPrefix, StringTable.StringTable.GetResourceString(86040));
		}
	}
}
