/*
 * Defines the WIC metadata query paths for XMP face and area regions. The string constants hold
 * the regions schema namespace and WIC query-language prefixes, written as {wstr=namespace-uri},
 * which bind that namespace or the Area struct namespace. The query objects take their paths from
 * the resource table and are built once, in the static constructor. RegionAppliedToDimensions and
 * RegionArea use BitmapMetadata as their first type argument, while all the other queries use
 * string. Regions and RegionList are built from two resource strings, and every other query is
 * built from one. A second set of width, height and unit queries for the applied-to-dimensions
 * struct is built from different resource strings than the first set.
 */
using System.Windows.Media.Imaging;

namespace Nordetia.Windows.Tray.Services.Imaging.Metadata
{
	public static class XmpMwgQueries
	{
		/// <summary>
		/// This is the bare schema URI, without WIC query syntax, for cases where a namespace is
		/// needed rather than a path.
		/// </summary>
		public const string RegionsQueryNamespace = "http://www.metadataworkinggroup.com/schemas/regions";
		/// <summary>
		/// In WIC query syntax, {wstr=...} names a schema by its URI string, and a property name
		/// written after the trailing colon completes the path segment.
		/// </summary>
		public const string RegionQueryStruct = "/{wstr=http://www.metadataworkinggroup.com/schemas/regions}:";
		/// <summary>
		/// The leading /xmp selects the XMP block, so this prefix suits a query that starts from
		/// the image's metadata root rather than from inside XMP.
		/// </summary>
		public const string RegionsQueryStructWithXmp = "/xmp/{wstr=http://www.metadataworkinggroup.com/schemas/regions}:";
		/// <summary>
		/// This prefix binds the namespace of the Area struct, whose fields are addressed by
		/// appending their names after the colon.
		/// </summary>
		public const string AreaQueryStruct = "/{wstr=http://ns.adobe.com/xmp/sType/Area#}:";

		public static readonly MetdataQuery<string, string> Regions;
		public static readonly MetdataQuery<BitmapMetadata, string> RegionAppliedToDimensions;
		public static readonly MetdataQuery<string, string> RegionList;
		public static readonly MetdataQuery<string, string> RegionAppliedToDimensionsWidth;
		public static readonly MetdataQuery<string, string> RegionAppliedToDimensionsHeight;
		public static readonly MetdataQuery<string, string> RegionAppliedToDimensionsUnit;
		public static readonly MetdataQuery<string, string> RegionAppliedToDimensionsWidthPicasa;
		public static readonly MetdataQuery<string, string> RegionAppliedToDimensionsHeightPicasa;
		public static readonly MetdataQuery<string, string> RegionAppliedToDimensionsUnitPicasa;
		public static readonly MetdataQuery<string, string> RegionName;
		public static readonly MetdataQuery<string, string> RegionType;
		public static readonly MetdataQuery<BitmapMetadata, string> RegionArea;
		public static readonly MetdataQuery<string, string> RegionAreaHeight;
		public static readonly MetdataQuery<string, string> RegionAreaWidth;
		public static readonly MetdataQuery<string, string> RegionAreaX;
		public static readonly MetdataQuery<string, string> RegionAreaY;
		public static readonly MetdataQuery<string, string> RegionAreaUnit;

		/// <summary>
		/// The static constructor runs once, before any field is first read. If a resource lookup
		/// here throws, the first access surfaces a TypeInitializationException.
		/// </summary>
		static XmpMwgQueries()
		{
			Regions =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(84346), StringTable.StringTable.GetResourceString(84478));
			// RegionAppliedToDimensions and RegionList share the first resource string, 84496, and
			// differ only in their second one.
			RegionAppliedToDimensions =new MetdataQuery<BitmapMetadata, string>(StringTable.StringTable.GetResourceString(84496), StringTable.StringTable.GetResourceString(84620));
			RegionList =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(84496), StringTable.StringTable.GetResourceString(84662));
			RegionAppliedToDimensionsWidth =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(84686));
			RegionAppliedToDimensionsHeight =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(84706));
			RegionAppliedToDimensionsUnit =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(84726));
			// These three queries parallel the width, height and unit queries above but use
			// separate resource paths.
			RegionAppliedToDimensionsWidthPicasa =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(84752));
			RegionAppliedToDimensionsHeightPicasa =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(84778));
			RegionAppliedToDimensionsUnitPicasa =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(84804));
			RegionName =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(84836));
			RegionType =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(84968));
			// Both area queries and their fields are built from single resource paths, with no
			// shared prefix argument.
			RegionArea =new MetdataQuery<BitmapMetadata, string>(StringTable.StringTable.GetResourceString(85100));
			RegionAreaHeight =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(85232));
			RegionAreaWidth =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(85326));
			RegionAreaX =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(85420));
			RegionAreaY =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(85514));
			RegionAreaUnit =new MetdataQuery<string, string>(StringTable.StringTable.GetResourceString(85608));
		}
	}
}
