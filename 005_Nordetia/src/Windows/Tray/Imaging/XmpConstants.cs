namespace Nordetia.Windows.Tray.Imaging
{
    /// <summary>
    /// XMP names the metadata writer uses when it edits the XMP tree (WindowsImageMetadataWriter).
    /// </summary>
    public static class XmpTags
    {
        public const string RdfDescription = "rdf:Description";
    }

    public static class XmpElements
    {
        public const string RdfDescription = "rdf:Description";
        public const string XmpRightsUsageTerms = "xmpRights:UsageTerms";
        public const string MicrosoftPhotoLocationCreated = "MP:LocationCreated";
        /// <summary>
        /// Put after a namespace prefix to name the coordinate element ("exif" + this).
        /// </summary>
        public const string MicrosoftPhotoLocationCreatedLatitude = ":GPSLatitude";
        public const string MicrosoftPhotoLocationCreatedLongitude = ":GPSLongitude";
        public const string MpRegionInfo = "MP:RegionInfo";
        public const string MwgRsRegions = "mwg-rs:Regions";
        public const string MpriRegions = "MPRI:Regions";
    }

    public static class XmpAttributes
    {
        public const string RdfAbout = "rdf:about";
        /// <summary>
        /// Put before a namespace prefix to name its declaration.
        /// </summary>
        public const string XmlnsPrefix = "xmlns:";
    }

    public static class XmpFields
    {
        public const string DcSubject = "dc:subject";
        /// <summary>
        /// The prefix for the coordinate elements when the XMP declares none of its own.
        /// </summary>
        public const string ExifPrefix = "exif";
    }

    public static class XmpNamespaces
    {
        public const string MicrosoftPhotoNamespace = "http://ns.microsoft.com/photo/1.2/";
        public const string MicrosoftPhotoPrefix = "MP";
    }

    public static class XmpTagConsts
    {
        public const string CreatorTool = "xmp:CreatorTool";
        public const string MetadataDate = "xmp:MetadataDate";
        public const string ModifyDate = "xmp:ModifyDate";
    }

    public static class XmpTagValues
    {
        /// <summary>
        /// The xmp:CreatorTool written with every XMP change.
        /// </summary>
        public const string TimeToPicture = "Nordetia";
    }

    /// <summary>
    /// Coordinates in the XMP GPS form "degrees,minutes,seconds" followed by the hemisphere.
    /// </summary>
    public static class XmpFormats
    {
        public const string LatitudeRefFormat = "{0},{1},{2}";
        public const string LatCoordNorth = "N";
        public const string LatCoordSouth = "S";
        public const string LongCoordEast = "E";
        public const string LongCoordWest = "W";
    }

    public static class XmpRdf
    {
        /// <summary>
        /// The RDF element under x:xmpmeta.
        /// </summary>
        public const string RdfRoot = "rdf:RDF";
    }
}
