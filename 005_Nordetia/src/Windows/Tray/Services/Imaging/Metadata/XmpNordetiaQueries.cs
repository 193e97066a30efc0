/*
 * Builds, once and from resource strings, the path of a custom metadata struct and the typed
 * queries that read it. Each string depends on the one assigned before it, so the order of
 * assignments matters.
 */
namespace Nordetia.Windows.Tray.Services.Imaging.Metadata;

using System;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;

public static class XmpNordetiaQueries
{
    public static readonly string QueryNamespace;
    public static readonly string QueryStruct;
    public static readonly string QueryStructWithXmp;
    public static readonly MetdataQuery<BitmapMetadata, BitmapMetadata> NordetiaStruct;
    public static readonly MetdataQuery<string, string> SoftwareVersion;
    public static readonly MetdataQuery<string, DateTime> DateLastSave;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static XmpNordetiaQueries()
    {
        QueryNamespace = StringTable.StringTable.GetResourceString(66010);
        // If QueryNamespace were assigned after this line, it would still be null here, and the
        // concatenation would silently leave the namespace out.
        QueryStruct = StringTable.StringTable.GetResourceString(66090) + QueryNamespace + StringTable.StringTable.GetResourceString(66108);
        QueryStructWithXmp = StringTable.StringTable.GetResourceString(66116) + QueryStruct;
        // Only this query uses the prefixed path; the two below use the plain QueryStruct.
        NordetiaStruct = new MetdataQuery<BitmapMetadata, BitmapMetadata>(QueryStructWithXmp, StringTable.StringTable.GetResourceString(27894));
        SoftwareVersion = new MetdataQuery<string, string>(QueryStruct, StringTable.StringTable.GetResourceString(66128));
        DateLastSave = new MetdataQuery<string, DateTime>(QueryStruct, StringTable.StringTable.GetResourceString(66162));
    }
}
