/*
 * Reads XMP metadata from an image file through a Chilkat Xmp object and offers static helpers
 * that build or edit XMP trees. The constructor loads the file once and records whether an
 * embedded packet exists. Each reader then opens packet 0 again, walks its rdf:RDF and
 * rdf:Description nodes, and falls back to null or an empty result when the file is not valid. The
 * Create methods return detached Xml trees for the caller to insert. WriteDescription and
 * WriteTitle edit the given document in place by pruning the old element and appending a new one.
 * Readers need the Xmp object, so they belong before Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;

using Chilkat;

using NLog;

using Nordetia.Core.Imaging.Metadata;

namespace Nordetia.Windows.Tray.Services.Imaging.Metadata
{
    /// <summary>
    /// Xmp Service provider of the NORDETIA application
    /// </summary>
    public class NordetiaXmpProvider : IDisposable
    {
        /// <summary>
        /// Logging mechanism of our class
        /// </summary>
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The chilkat xmp instance
        /// </summary>
        Xmp mXmp;

        /// <summary>
        /// The file path of the xmp/file
        /// </summary>
        private string mFilePath;

        /// <summary>
        /// true if the xmp/file has a xmp header
        /// </summary>
        private bool mIsValid;

        #region NAMESPACES

        public const string NS_XMP_EXIF = @"http://ns.adobe.com/exif/1.0/";

        /// <summary>
        /// Namespace that ReadIptcExtAddressShown compares against description attribute values to
        /// find the node holding Iptc4xmpExt:LocationShown.
        /// </summary>
        public const string NS_IPTC4XMPEXT = @"http://iptc.org/std/Iptc4xmpExt/2008-02-29/";

        /// <summary>
        /// Dublin Core namespace. It locates the description holding dc:description when reading,
        /// and it is bound to the prefix of new description nodes when a description or title is
        /// written.
        /// </summary>
        public const string NS_DCPURL = @"http://purl.org/dc/elements/1.1/";

        /// <summary>
        /// Declared on each rdf:Alt that WriteDescription and WriteTitle create, so the detached
        /// subtree carries its own rdf prefix binding before it is attached.
        /// </summary>
        public const string NS_RDF = @"http://www.w3.org/1999/02/22-rdf-syntax-ns#";

        #endregion NAMESPACES

        #region Constructor

        /// <summary>
        /// Creates the provider and loads the xmp data of the file.
        /// </summary>
        /// <param name="filePath">
        /// a valid file <see cref="System.IO.File"/> path.</param>
        public NordetiaXmpProvider(string filePath)
        {
            mFilePath = filePath;
            mXmp = new Xmp();

            // parse the xmp header from the file
            bool success = mXmp.LoadAppFile(filePath);

            // On a load failure both warnings are logged, including Chilkat's LastErrorText. The
            // instance stays invalid, so every reader returns its empty default instead of
            // touching the packet list.
            if (!success)
            {
                Logger.Warn(@"xmp data could not be loaded from file '{0}'", filePath);
                Logger.Warn(@"error text: {0}", mXmp.LastErrorText);
                mIsValid = false;
                return;
            }
            // A file that loads but holds no embedded XMP packet counts as invalid. The readers
            // only ever open packet 0, so one packet is enough.
            mIsValid = (mXmp.NumEmbedded > 0);
        }

        #endregion Constructor

        #region Read xmp packet information

        /// <summary>
        /// Read the modified date
        /// </summary>
        /// <returns></returns>
        public DateTime? ReadMetadataDate()
        {
            // The first packet is fetched on each call and disposed by the using block, so every
            // call works on its own Xml object.
            if (!mIsValid) return null;
            using (var xml = mXmp.GetEmbedded(0))
            {
                var modDate = mXmp.GetSimpleStr(xml, @"xmp:ModifyDate");
                // An absent or empty xmp:ModifyDate returns null here, before GetSimpleDate is
                // asked to turn the same property into a date.
                if (string.IsNullOrEmpty(modDate)) return null;
                return mXmp.GetSimpleDate(xml, @"xmp:ModifyDate");
            }
        }

        /// <summary>
        /// Read the Creator Tool
        /// </summary>
        /// <returns></returns>
        public string ReadCreatorTool()
        {
            // Returns null when the file is invalid; otherwise it returns whatever string the Xmp
            // object reports for xmp:CreatorTool.
            if (!mIsValid) return null;
            using (var xml = mXmp.GetEmbedded(0))
            {
                return mXmp.GetSimpleStr(xml, @"xmp:CreatorTool");
            }
        }

        /// <summary>
        /// Read a description
        /// </summary>
        /// <returns></returns>
        public string ReadDescription()
        {
            if (!mIsValid) return null;
            string description = null;
            using (var xml = mXmp.GetEmbedded(0))
            {
                // The description that declares the Dublin Core namespace is searched for under
                // rdf:RDF. A packet without that declaration yields null.
                var rdfRoot = FindRdfRootNodeOrDefault(xml);
                var rdfDescription = FindRdfDescriptionNodeMatchingNamespace(rdfRoot, NordetiaXmpProvider.NS_DCPURL);
                if (rdfDescription != null)
                {
                    var rdfDesElm = rdfDescription.FindChild(@"dc:description");
                    if (rdfDesElm != null)
                    {
                        // FirstChild2 moves this Xml object to its first child, so the two calls
                        // step from dc:description to its rdf:Alt and then to the first rdf:li,
                        // and Content is that item's text. If either step finds no child, the
                        // description stays null.
                        if (rdfDesElm.FirstChild2() && rdfDesElm.FirstChild2())
                        {
                            description = rdfDesElm.Content;
                        }
                        // The nodes obtained here are disposed explicitly, innermost first,
                        // because only the packet itself is covered by the using block.
                        rdfDesElm.Dispose();
                    }
                    rdfDescription.Dispose();
                }
                rdfRoot.Dispose();
            }
            return description;
        }

        /// <summary>
        /// Reads regions defined in the metadata.
        /// </summary>
        /// <returns></returns>
        public MwgRegions ReadMwgRegions()
        {
            // The container is created up front and returned in every case. Callers get an empty
            // region list for an invalid file, for a packet without regions, or after a parse
            // error part-way through.
            var regionContainer = new MwgRegions();
            try
            {
                if (mIsValid)
                {
                    using (Xml xml = mXmp.GetEmbedded(0))
                    {
                        Xml rdfRoot = FindRdfRootNodeOrDefault(xml);
                        if (rdfRoot != null)
                        {
                            // Each rdf:Description under rdf:RDF is tried in order, and the loop
                            // stops at the first one that has an mwg-rs:Regions child. Later
                            // descriptions are not examined.
                            int rdfDescCount = rdfRoot.NumChildrenHavingTag(@"rdf:Description");
                            // def identify node
                            Xml regionDefNode = null;
                            for (int i = 0; i < rdfDescCount; i++)
                            {
                                regionDefNode = rdfRoot.GetNthChildWithTag(@"rdf:Description", i).FindChild(@"mwg-rs:Regions");
                                if (regionDefNode != null)
                                    break;
                            }

                            if (regionDefNode != null)
                            {
                                // get applied to dimensions element
                                Xml appliedToDimensionRoot = regionDefNode.GetChildWithTag(@"mwg-rs:AppliedToDimensions");
                                // The mwg-rs tag is preferred; the rdf-prefixed tag is used only
                                // when it is absent.
                                if (appliedToDimensionRoot == null)
                                {
                                    appliedToDimensionRoot = regionDefNode.GetChildWithTag(@"rdf:AppliedToDimensions");
                                }
                                if (appliedToDimensionRoot != null)
                                {
                                    // The stDim:unit attribute decides the layout. If it is
                                    // present, width, height and unit are read as attributes of
                                    // this node. If not, they are read as child elements, and
                                    // nothing is set when no stDim:unit child exists either.
                                    bool appliedToDimAsTagAttributes = appliedToDimensionRoot.HasAttribute(@"stDim:unit");

                                    if (appliedToDimAsTagAttributes)
                                    {
                                        // The int values are cast to uint, so a negative number
                                        // wraps; for example, -1 becomes 4294967295.
                                        regionContainer.AppliedToDimensions.Width = (uint)appliedToDimensionRoot.GetAttrValueInt(@"stDim:w");
                                        regionContainer.AppliedToDimensions.Height = (uint)appliedToDimensionRoot.GetAttrValueInt(@"stDim:h");
                                        regionContainer.AppliedToDimensions.Unit = appliedToDimensionRoot.GetAttrValue(@"stDim:unit");
                                    }
                                    else
                                    {
                                        Xml appliedToDimensionUnitRoot = appliedToDimensionRoot.GetChildWithTag(@"stDim:unit");
                                        if (appliedToDimensionUnitRoot != null)
                                        {
                                            regionContainer.AppliedToDimensions.Unit = appliedToDimensionUnitRoot.Content;
                                            // The width and height children are dereferenced
                                            // directly. If either is missing, the resulting
                                            // exception ends the read in the outer catch, with the
                                            // unit already set.
                                            regionContainer.AppliedToDimensions.Width = (uint)appliedToDimensionRoot.GetChildWithTag(@"stDim:w").ContentInt;
                                            regionContainer.AppliedToDimensions.Height = (uint)appliedToDimensionRoot.GetChildWithTag(@"stDim:h").ContentInt;
                                            appliedToDimensionUnitRoot.Dispose();
                                        }
                                    }
                                    appliedToDimensionRoot.Dispose();
                                }
                                // get specific or generic region list
                                /* specific mwg-rs:RegionList
                                 * generic: rdf:RegionList
                                 */
                                Xml regionListRoot = regionDefNode.GetChildWithTag(@"mwg-rs:RegionList");
                                // As with the dimensions, the mwg-rs:RegionList child is preferred
                                // and rdf:RegionList is the fallback.
                                if (regionListRoot == null)
                                {
                                    regionListRoot = regionDefNode.GetChildWithTag(@"rdf:RegionList");
                                }

                                // check if a region list was found
                                if (regionListRoot != null)
                                {
                                    // number of list items in root region list
                                    int numListItems = regionListRoot.NumChildrenAt(@"mwg-rs:RegionList");

                                    // The item count is taken from the mwg-rs path first. A count
                                    // of zero or less makes it retry with the rdf path, and if
                                    // that is also zero the loop below does nothing.
                                    if (numListItems <= 0)
                                    {
                                        numListItems = regionListRoot.NumChildrenAt(@"rdf:RegionList");
                                    }

                                    for (int i = 0; i < numListItems; ++i)
                                    {
                                        regionListRoot.I = i;
                                        // The i-th rdf:li child is taken. When none exists at this
                                        // index, a child found as List_li is used instead, and if
                                        // that also fails the generic branch below runs.
                                        Xml regionListItemRoot = regionListRoot.GetNthChildWithTag(@"rdf:li", i);
                                        if (regionListItemRoot == null)
                                        {
                                            regionListItemRoot = regionListRoot.FindChild("List_li");
                                        }

                                        if (regionListItemRoot != null)
                                        {
                                            MwgRegion region = new MwgRegion();
                                            // Name and type are read from attributes through
                                            // GetAttributeContentOrDefault, which accepts any
                                            // prefix with the same local name and HTML-decodes the
                                            // value. A missing attribute gives null.
                                            region.Name = this.GetAttributeContentOrDefault(regionListItemRoot, @"mwg-rs:Name");
                                            region.Type = this.GetAttributeContentOrDefault(regionListItemRoot, @"mwg-rs:Type");
                                            // specific area node
                                            Xml areaRoot = regionListItemRoot.FindChild(@"mwg-rs:Area");
                                            if (areaRoot != null)
                                            {
                                                // get unit
                                                string unit = this.GetAttributeContentOrDefault(areaRoot, @"stArea:unit");
                                                // A missing stArea:unit attribute defaults to
                                                // normalized.
                                                if (unit == null)
                                                {
                                                    unit = @"normalized";
                                                }
                                                // get x,y,w,h
                                                double x = Double.Parse(this.GetAttributeContentOrDefault(areaRoot, @"stArea:x"), CultureInfo.InvariantCulture);
                                                double y = Double.Parse(this.GetAttributeContentOrDefault(areaRoot, @"stArea:y"), CultureInfo.InvariantCulture);
                                                double w = Double.Parse(this.GetAttributeContentOrDefault(areaRoot, @"stArea:w"), CultureInfo.InvariantCulture);
                                                double h = Double.Parse(this.GetAttributeContentOrDefault(areaRoot, @"stArea:h"), CultureInfo.InvariantCulture);

                                                // MwgArea takes width and height before x and y, the
                                                // reverse of the order they are read in.
                                                region.Area = new MwgArea(w, h, x, y, unit);

                                                // add to region container
                                                regionContainer.RegionList.Add(region);
                                                areaRoot.Dispose();
                                            }
                                            else
                                            {
                                                // Items without an mwg-rs:Area node are logged and
                                                // skipped, so the region list can hold fewer entries
                                                // than the count above.
                                                Logger.Warn(@"No Region area node found. Region '{0}' will be ommitted", i);
                                            }
                                        }
                                        else
                                        {
                                            // check for generic tags
                                            // The generic mwg tags could cause problems.Used in later exiftool exports
                                            Logger.Info(@"No Regions defined node found in. Try generic search. Details : there are '{0}'", i);
                                            // In this branch, name, type, coordinates and unit are
                                            // read from child element content rather than
                                            // attributes. A missing name, type or coordinate child
                                            // throws on Content and ends the read through the
                                            // outer catch.
                                            regionListItemRoot = regionListRoot.FindChild(@"rdf:li");
                                            if (regionListItemRoot != null)
                                            {
                                                MwgRegion region = new MwgRegion();
                                                region.Name = regionListItemRoot.FindChild(@"mwg-rs:Name").Content;
                                                region.Type = regionListItemRoot.FindChild(@"mwg-rs:Type").Content;
                                                // area
                                                Xml areaRoot = regionListItemRoot.FindChild(@"mwg-rs:Area");
                                                if (areaRoot != null)
                                                {
                                                    double x = double.Parse(areaRoot.FindChild(@"stArea:x").Content, CultureInfo.InvariantCulture);
                                                    double y = double.Parse(areaRoot.FindChild(@"stArea:y").Content, CultureInfo.InvariantCulture);
                                                    double w = double.Parse(areaRoot.FindChild(@"stArea:w").Content, CultureInfo.InvariantCulture);
                                                    double h = double.Parse(areaRoot.FindChild(@"stArea:h").Content, CultureInfo.InvariantCulture);
                                                    // The unit again defaults to normalized and is
                                                    // replaced only when an stArea:unit child exists.
                                                    string unit = @"normalized";
                                                    Xml unitXml = areaRoot.FindChild(@"stArea:unit");
                                                    if (unitXml != null)
                                                    {
                                                        unit = unitXml.Content;
                                                        unitXml.Dispose();
                                                    }

                                                    region.Area = new MwgArea(w, h, x, y, unit);

                                                    // add to region container
                                                    regionContainer.RegionList.Add(region);
                                                    areaRoot.Dispose();
                                                }
                                                else
                                                {
                                                    Logger.Warn(@"No Region area node found. Region '{0}' will be ommitted", i);
                                                }
                                            }
                                        }

                                        // dispose child list item
                                        if (regionListItemRoot != null)
                                        {
                                            // Each list item node is disposed at the end of its
                                            // iteration, whichever branch produced it.
                                            regionListItemRoot.Dispose();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed. The returned container keeps any dimensions and
                // regions filled in before the failure.
                Logger.Error(ex, @"Error reading mwg regions");
            }
            return regionContainer;
        }

        /// <summary>
        /// Reads grouped keywords of a file.
        /// </summary>
        /// <returns></returns>
        public List<string> ReadSubjects()
        {
            // Entries from the digiKam tags list come first, then the dc:subject entries not
            // already present. Each value is HTML-decoded before it is compared or stored.
            var subjects = new List<string>();
            try
            {
                if (mIsValid)
                {
                    using (var xml = mXmp.GetEmbedded(0))
                    {
                        // dicrete properties
                        var names = mXmp.GetArray(xml, @"Xmp.digiKam.TagsList");
                        if (names != null && names.Count > 0)
                        {
                            for (int i = 0; i < names.Count; i++)
                            {
                                // Tags list entries are added without a duplicate check, so
                                // repeated names within that array are kept.
                                subjects.Add(HttpUtility.HtmlDecode(names.GetString(i)));
                            }
                        }
                        // nested dc-subjects
                        names = mXmp.GetArray(xml, "dc:subject");
                        if (names != null && names.Count > 0)
                        {
                            for (int i = 0; i < names.Count; i++)
                            {
                                var subject = HttpUtility.HtmlDecode(names.GetString(i));
                                // The check runs against the decoded text, so a subject stored as
                                // A &amp; B matches an existing tag A & B and is not added twice.
                                if (!subjects.Contains(subject))
                                {
                                    subjects.Add(subject);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure is logged, and the subjects collected before it are returned.
                Logger.Error(ex, @"Error reading subject data");
            }
            return subjects;
        }

        /// <summary>
        /// Reads the IPTC EXT. Address Shown information.
        /// </summary>
        /// <returns></returns>
        public Address ReadIptcExtAddressShown()
        {
            // An empty Address is returned when the file is invalid or no location is found, so
            // this method does not return null.
            var result = new Address();
            if (mIsValid)
            {
                using (var xml = mXmp.GetEmbedded(0))
                {
                    var rdfRoot = FindRdfRootNodeOrDefault(xml);
                    var rdfDescription = FindRdfDescriptionNodeMatchingNamespace(rdfRoot, NordetiaXmpProvider.NS_IPTC4XMPEXT);
                    if (rdfDescription != null)
                    {
                        var locElm = rdfDescription.FindChild(@"Iptc4xmpExt:LocationShown");
                        if (locElm != null)
                        {
                            locElm.I = 0;
                            // The first rdf:li directly under LocationShown is used; if there is
                            // none, the first rdf:li inside an rdf:Bag child is tried. Only the
                            // first location is read.
                            var addressLocElm = locElm.FindChild(@"rdf:li") ?? locElm.FindChild(@"rdf:Bag")?.FindChild(@"rdf:li");
                            if (addressLocElm != null)
                            {
                                // ProvinceState fills Region and Sublocation fills AddressLine,
                                // the same mapping that CreateXmpIptcExtLocationXml writes in
                                // reverse.
                                result.Country = addressLocElm.GetChildContent(@"Iptc4xmpExt:CountryName");
                                result.City = addressLocElm.GetChildContent(@"Iptc4xmpExt:City");
                                result.Region = addressLocElm.GetChildContent(@"Iptc4xmpExt:ProvinceState");
                                result.AddressLine = addressLocElm.GetChildContent(@"Iptc4xmpExt:Sublocation");
                            }
                        }
                    }
                }
            }
            return result;
        }

        #endregion Read xmp packet information

        #region Create xmp packet information
        /// <summary>
        /// Creates an exif mwg region tree
        /// </summary>
        /// <param name="regions">
        /// mwg region information</param>
        /// <returns>a xml (exif) region tree</returns>
        public static Xml CreateMwgRegionsTree(MwgRegions regions)
        {
            Logger.Trace(@"[+] ==== Teaser.Services.Imaging.Metadata.TeaserXmpProvider.CreateRegions(region) ====");

            // A null container yields an untagged empty Xml rather than null.
            Xml docRegion = new Xml();
            if (regions == null)
            {
                Logger.Warn(@"the region container has not been defined. Tree will be empty");
                return docRegion;
            }

            // The root is a standalone rdf:Description with an empty rdf:about. It declares the
            // mwg-rs, stDim and stArea prefixes used below, plus Iptc4xmpCore, so it can be added
            // under an rdf:RDF node as one subtree.
            docRegion.Tag = @"rdf:Description";
            docRegion.AddAttribute(@"rdf:about", @"");
            // iptc4xmpCore
            docRegion.AddAttribute(@"xmlns:Iptc4xmpCore", @"http://iptc.org/std/Iptc4xmpCore/1.0/xmlns/");
            // mwg image regions
            docRegion.AddAttribute(@"xmlns:mwg-rs", @"http://www.metadataworkinggroup.com/schemas/regions/");
            // adobe stdim namespace for image dimension and units
            docRegion.AddAttribute(@"xmlns:stDim", @"http://ns.adobe.com/xap/1.0/sType/Dimensions#");
            // adobe starea namespace for region areas
            docRegion.AddAttribute(@"xmlns:stArea", @"http://ns.adobe.com/xmp/sType/Area#");

            // region node
            Xml rootRegionAttr = docRegion.FindOrAddNewChild(@"mwg-rs:Regions");
            // rdf:parseType Resource lets the Regions element hold its fields as plain child
            // elements without a nested rdf:Description.
            rootRegionAttr.AddAttribute(@"rdf:parseType", @"Resource");

            Xml appliedToDimensions = rootRegionAttr.FindOrAddNewChild(@"mwg-rs:AppliedToDimensions");

            // Dimensions are written as attributes and cast back to int, so a width above
            // int.MaxValue, such as 3000000000, becomes -1294967296.
            appliedToDimensions.AddAttributeInt(@"stDim:w", (int)regions.AppliedToDimensions.Width);
            appliedToDimensions.AddAttributeInt(@"stDim:h", (int)regions.AppliedToDimensions.Height);
            // The unit is written as an empty string regardless of the container's
            // AppliedToDimensions.Unit.
            appliedToDimensions.AddAttribute(@"stDim:unit", @"");

            // region list
            Xml regionList = rootRegionAttr.FindOrAddNewChild(@"mwg-rs:RegionList");
            // regionList now points at the rdf:Bag inside mwg-rs:RegionList, so each region item
            // is added as an rdf:li of that bag.
            regionList = regionList.FindOrAddNewChild(@"rdf:Bag");

            // Iterate all regions
            List<MwgRegion> regionEntries = regions.RegionList;
            if (regionEntries != null)
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(@"generating mwg region nodes. Count: {0}", regionEntries.Count);
                }

                for (int i = 0; i < regionEntries.Count; ++i)
                {
                    if (Logger.IsTraceEnabled)
                    {
                        Logger.Trace(@"generating mwg region node: '{0}'", i);
                    }
                    MwgRegion reg = regionEntries[i];

                    // Each item is built as a detached rdf:li and attached with AddChildTree once
                    // it is complete.
                    Xml rdfLi = new Xml();
                    rdfLi.Tag = @"rdf:li";

                    Xml descriptionNode = rdfLi.FindOrAddNewChild(@"rdf:Description");
                    descriptionNode.AddAttribute(@"mwg-rs:Name", XmlEncodeString(reg.Name));
                    // Type is written as Face for every region, whatever reg.Type holds.
                    descriptionNode.AddAttribute(@"mwg-rs:Type", @"Face");

                    // area node
                    Xml areaNode = descriptionNode.FindOrAddNewChild(@"mwg-rs:Area");
                    // Coordinates are written with the invariant culture, so 0.25 stays 0.25
                    // rather than 0,25 under a comma locale. The unit written below is always
                    // normalized; the stored area unit is not consulted.
                    areaNode.AddAttribute(@"stArea:x", reg.Area.X.ToString(CultureInfo.InvariantCulture));
                    areaNode.AddAttribute(@"stArea:y", reg.Area.Y.ToString(CultureInfo.InvariantCulture));
                    areaNode.AddAttribute(@"stArea:w", reg.Area.W.ToString(CultureInfo.InvariantCulture));
                    areaNode.AddAttribute(@"stArea:h", reg.Area.H.ToString(CultureInfo.InvariantCulture));
                    areaNode.AddAttribute(@"stArea:unit", @"normalized");
                    // add childtree
                    regionList.AddChildTree(rdfLi);
                }
            }
            else
            {
                Logger.Warn(@"The regions list is empty!");
            }

            Logger.Trace(@"mwg region xml tree created");
            return docRegion;
        }

        /// <summary>
        /// Creates the microsoft photo regions tree.
        /// </summary>
        /// <param name="regions">The regions.</param>
        /// <returns></returns>
        public static Xml CreateMicrosoftPhotoRegionsTree(MwgRegions regions)
        {
            // A new NumberFormatInfo starts from invariant settings. Setting the separators to a
            // dot keeps the rectangle numbers independent of the user's culture.
            var enUsNumSep = new NumberFormatInfo();
            enUsNumSep.CurrencyDecimalSeparator = @".";
            enUsNumSep.NumberDecimalSeparator = @".";
            Logger.Trace(@"[+] ==== Teaser.Services.Imaging.Metadata.TeaerXmpProvider.CreateMicrosoftPhotoRegionsTree(region) ====");

            Xml docRegion = new Xml();
            if (regions == null)
            {
                Logger.Warn(@"the region container has not been defined. Tree will be empty");
                return docRegion;
            }

            docRegion.Tag = @"rdf:Description";
            docRegion.AddAttribute(@"rdf:about", @"");
            docRegion.AddAttribute(@"xmlns:MP", @"http://ns.microsoft.com/photo/1.2/");
            docRegion.AddAttribute(@"xmlns:MPRI", @"http://ns.microsoft.com/photo/1.2/t/RegionInfo#");
            docRegion.AddAttribute(@"xmlns:MPReg", @"http://ns.microsoft.com/photo/1.2/t/Region#");

            // root region
            Xml regionRoot = docRegion.FindOrAddNewChild(@"MP:RegionInfo");
            regionRoot.AddAttribute(@"rdf:parseType", @"Resource");

            // create region list
            Xml regionList = regionRoot.FindOrAddNewChild(@"MPRI:Regions").FindOrAddNewChild(@"rdf:Bag");

            // Iterate all regions
            List<MwgRegion> regionEntries = regions.RegionList;
            if (regionEntries != null)
            {
                Logger.Trace($@"generating microsoft region nodes. Count: {regionEntries.Count}");
                foreach (var reg in regionEntries)
                {
                    Logger.Trace(@"generating microsoft region node: " + reg.Name);

                    Xml rdfLi = new Xml();
                    rdfLi.Tag = @"rdf:li";
                    // Each item is an rdf:li with parseType Resource, so its Rectangle and
                    // PersonDisplayName children sit directly under it.
                    rdfLi.AddAttribute(@"rdf:parseType", @"Resource");

                    // area node
                    var microsoftArea = reg.Area.ToMicrosoftFaceRectangle(regions.Orientation);

                    // Trailing zeros are trimmed from each number, for example "0.2500" becomes
                    // "0.25". Only digits after the decimal point are trimmed, so whole numbers
                    // such as "10" and "0" stay as they are.
                    var microsoftAreaString = TrimFractionZeros(microsoftArea[0].ToString(enUsNumSep)) + @";" +
                                              TrimFractionZeros(microsoftArea[1].ToString(enUsNumSep)) + @";" +
                                              TrimFractionZeros(microsoftArea[2].ToString(enUsNumSep)) + @";" +
                                              TrimFractionZeros(microsoftArea[3].ToString(enUsNumSep));

                    Xml areaNode = rdfLi.FindOrAddNewChild(@"MPReg:Rectangle");
                    areaNode.Content = microsoftAreaString;

                    Xml nodeRegionName = rdfLi.FindOrAddNewChild(@"MPReg:PersonDisplayName");
                    // Only the name is stored alongside the rectangle; the region type is not
                    // written in this format.
                    nodeRegionName.Content = XmlEncodeString(reg.Name);

                    regionList.AddChildTree(rdfLi);
                }
            }
            else
            {
                Logger.Warn(@"The regions list is empty!");
            }

            Logger.Trace(@"[-] ==== Teaser.Services.Imaging.Metadata.TeaserXmpProvider.CreateMicrosoftPhotoRegionsTree(region) ====");
            return docRegion;
        }

        /// <summary>
        /// Adds the person in image node.
        /// </summary>
        /// <param name="xmp">The XMP instance.</param>
        /// <param name="xml">The XML instance.</param>
        /// <param name="personNames">The person names.</param>
        public static void AddPersonInImageNode(Xmp xmp, Xml xml, string[] personNames)
        {
            Logger.Trace("[+] ==== Nordetia.Services.Imaging.Metadata.TeaserXmpProvider.AddPersonInImageNode(xml, personNames) ====");

            // A null or empty name array adds nothing. Empty entries inside the array are skipped,
            // and if every entry is empty, an empty array is still passed to AddArray.
            if (personNames != null && personNames.Length > 0)
            {
                var xmpBuffer = new StringArray();
                for (int i = 0; i < personNames.Length; ++i)
                {
                    if (!string.IsNullOrEmpty(personNames[i]))
                    {
                        xmpBuffer.Append(XmlEncodeString(personNames[i]));
                    }
                }

                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(@"names list: '{0}'", xmpBuffer.ToString());
                }

                // The names go under the same Xmp.digiKam.TagsList path that ReadSubjects reads
                // first, so ReadSubjects picks them up from a packet written this way. A false
                // result is only logged.
                if (!xmp.AddArray(xml, @"digiKam:TagsList", @"Xmp.digiKam.TagsList", xmpBuffer))
                {
                    Logger.Warn(@"There was an error adding the tags list in dictize");
                }

            }
            Logger.Trace("[-] ==== Nordetia.Services.Imaging.Metadata.TeaserXmpProvider.AddPersonInImageNode(xml, personNames) ====");
        }

        /// <summary>
        /// Creates an iptc ext. location tree of the given address
        /// </summary>
        /// <param name="address">the address</param>
        /// <param name="ns">the namespace alias</param>
        /// <param name="nodeName">the name of the location node</param>
        /// <returns>the location tree</returns>
        public static Xml CreateXmpIptcExtLocationXml(Address address, string ns, string nodeName)
        {
            // The tree is ns:nodeName, then rdf:Bag, then a single rdf:li with parseType Resource
            // holding one child per non-blank field. address must not be null. For example, ns
            // Iptc4xmpExt with nodeName LocationShown gives the element that
            // ReadIptcExtAddressShown looks for.
            Xml locationRoot = new Xml { Tag = ns + @":" + nodeName };
            Xml locationBag = locationRoot.FindOrAddNewChild(@"rdf:Bag");
            Xml rdfLi = new Xml();
            rdfLi.Tag = @"rdf:li";
            rdfLi.AddAttribute(@"rdf:parseType", @"Resource");
            // Blank or whitespace-only fields are left out entirely rather than written as empty
            // elements.
            if (!string.IsNullOrWhiteSpace(address.Country))
            {
                rdfLi.NewChild2(ns + @":CountryName", address.Country);
            }
            if (!string.IsNullOrWhiteSpace(address.City))
            {
                rdfLi.NewChild2(ns + @":City", address.City);
            }
            if (!string.IsNullOrWhiteSpace(address.Region))
            {
                rdfLi.NewChild2(ns + @":ProvinceState", address.Region);
            }
            if (!string.IsNullOrWhiteSpace(address.AddressLine))
            {
                rdfLi.NewChild2(ns + @":Sublocation", address.AddressLine);
            }
            locationBag.AddChildTree(rdfLi);
            locationRoot.AddChildTree(locationBag);
            return locationRoot;
        }

        /// <summary>
        /// Writes the meta description
        /// </summary>
        /// <param name="xml">the xml document</param>
        /// <param name="description">the description</param>
        public static void WriteDescription(Xml xml, string description)
        {
            // xml must be, or directly contain, the rdf:RDF node. The returned node is where later
            // lookups search and where a new description is attached.
            var rootRdfDescription = FindRdfRootNodeOrDefault(xml);
            // remove emptpy rdf
            PruneDescriptionNodesWithContent(rootRdfDescription, new[] { @"dc:description" });

            var rootRdfNs = "dc";
            // The lookup returns the alias bound to the Dublin Core namespace, so the new element
            // is tagged with the prefix the document already uses. If no description declares the
            // namespace, the alias stays "dc" and a new description node binds "xmlns:dc" to the
            // Dublin Core namespace.
            var rootRdfDesNode = FindRdfDescriptionNodeMatchingNamespace(rootRdfDescription, NS_DCPURL, ref rootRdfNs);
            if (rootRdfDesNode == null)
            {
                // A newly created description node is attached to the rdf:RDF node, so the
                // description written into it is added to xml.
                rootRdfDesNode = new Xml();
                rootRdfDesNode.Tag = @"rdf:Description";
                rootRdfDesNode.AddAttribute(@"rdf:about", @"");
                rootRdfDesNode.AddAttribute("xmlns:" + rootRdfNs, NS_DCPURL);
                rootRdfDescription.AddChildTree(rootRdfDesNode);
            }
            var rdfDesElmRoot = new Xml();
            rdfDesElmRoot.Tag = $"{rootRdfNs}:description";
            // The new value is built as description, rdf:Alt, then rdf:li with xml:lang x-default.
            // This is the shape ReadDescription walks with its two FirstChild2 calls.
            var rdfAlt = rdfDesElmRoot.FindOrAddNewChild(@"rdf:Alt");
            rdfAlt.AddAttribute(@"xmlns:rdf", NS_RDF);
            var rdfLi = rdfAlt.FindOrAddNewChild(@"rdf:li");
            rdfLi.AddAttribute(@"xml:lang", @"x-default");
            rdfLi.Content = description;
            // The element is appended after pruning has removed the first dc:description from each
            // description node.
            rootRdfDesNode.AddChildTree(rdfDesElmRoot);
        }

        /// <summary>
        /// Writes the meta title
        /// </summary>
        /// <param name="xml">the xml document</param>
        /// <param name="title">the title</param>
        public static void WriteTitle(Xml xml, string title)
        {
            // Same steps as WriteDescription, with dc:title in place of dc:description: prune old
            // titles, find or create the Dublin Core description, then append a title held in an
            // rdf:Alt x-default item.
            var rootRdfDescription = FindRdfRootNodeOrDefault(xml);
            // remove emptpy rdf
            PruneDescriptionNodesWithContent(rootRdfDescription, new[] { @"dc:title" });

            var rootRdfNs = "dc";
            var rootRdfDesNode = FindRdfDescriptionNodeMatchingNamespace(rootRdfDescription, NS_DCPURL, ref rootRdfNs);
            if (rootRdfDesNode == null)
            {
                rootRdfDesNode = new Xml();
                rootRdfDesNode.Tag = @"rdf:Description";
                rootRdfDesNode.AddAttribute(@"rdf:about", @"");
                rootRdfDesNode.AddAttribute("xmlns:" + rootRdfNs, NS_DCPURL);
                rootRdfDescription.AddChildTree(rootRdfDesNode);
            }
            var rdfDesElmRoot = new Xml();
            rdfDesElmRoot.Tag = $"{rootRdfNs}:title";
            var rdfAlt = rdfDesElmRoot.FindOrAddNewChild(@"rdf:Alt");
            rdfAlt.AddAttribute(@"xmlns:rdf", NS_RDF);
            var rdfLi = rdfAlt.FindOrAddNewChild(@"rdf:li");
            rdfLi.AddAttribute(@"xml:lang", @"x-default");
            rdfLi.Content = title;
            rootRdfDesNode.AddChildTree(rdfDesElmRoot);
        }

        /// <summary>
        /// Prunes the description nodes with content.
        /// </summary>
        /// <param name="xml">The XML.</param>
        /// <param name="matchingContent">Content of the matching.</param>
        /// <returns></returns>
        public static int PruneDescriptionNodesWithContent(Xml xml, string[] matchingContent)
        {
            // merge multiple descriptions into one
            Logger.Trace("[+] ==== Nordetia.Services.Imaging.Metadata.TeaserXmpProvider.PruneDescNodesWithContent(xml, matching) [Recursive] ====");
            // Only rdf:Description children are counted and fetched, by position among themselves.
            // All indexes are recorded before any removal, so positions stay stable during the
            // scan.
            int numChildren = xml.NumChildrenHavingTag(@"rdf:Description");
            List<int> removedDescriptions = new List<int>();
            for (int i = 0; i < numChildren; ++i)
            {
                Logger.Trace(@"[+] iterate desc node idx #{0}", i);
                Xml rdfDesNode = xml.GetNthChildWithTag(@"rdf:Description", i);
                foreach (var item in matchingContent)
                {
                    Logger.Trace(@"[+] iterate #{1} check for elmName '{0}'", item, i);
                    // FindChild returns the first matching element, so at most one element per
                    // listed name is removed from each description.
                    Xml dcDesNode = rdfDesNode.FindChild(item);
                    if (dcDesNode != null)
                    {
                        Logger.Trace(@"[+] found matching elm found '{0}' in parent '{1}' going to prune empty dcDesNode", item, rdfDesNode.Tag);
                        dcDesNode.RemoveFromTree();

                        Logger.Trace(@"Number chdildren in set to '{0}'", rdfDesNode.NumChildren);
                        // working emty tags
                        if (rdfDesNode.NumChildren <= 0 && !HasPropertyAttributes(rdfDesNode))
                        {
                            // A description left without children and without property attributes
                            // is marked for removal, and the break stops checking further names
                            // for it. Example: a node holding only dc:title and xmlns:dc is marked
                            // once dc:title is removed.
                            removedDescriptions.Add(i);
                            break;
                        }

                    }
                }
            }

            Logger.Trace(@"Going to remove RDF descriptions with index '{0}'", removedDescriptions.Count);
            // Removal runs from the highest index down, so earlier removals don't shift later
            // ones. With indexes 1 and 3, removing 3 first leaves 1 in place, whereas removing 1
            // first would move the former 3 to 2.
            foreach (var index in removedDescriptions.OrderByDescending(x => x))
            {
                Logger.Trace(@"Going to remove RDF descriptions at index '{0}'", index);
                xml.RemoveChildByIndex(index);
            }

            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(@"[-] removed '{0}' empty descriptions", removedDescriptions.Count);
            }
            // The number of removed description nodes is returned.
            return removedDescriptions.Count;
        }

        /// <summary>
        /// Finds the RDF description node with the matching ns
        /// </summary>
        /// <param name="xml">Xml</param>
        /// <param name="xmlns">namespace</param>
        /// <returns></returns>
        public static Xml FindRdfDescriptionNodeMatchingNamespace(Xml xml, string xmlns)
        {
            // Calls the overload below and discards the alias it finds.
            string nsName = null;
            return FindRdfDescriptionNodeMatchingNamespace(xml, xmlns, ref nsName);
        }

        /// <summary>
        /// Finds the RDF description node with the matching ns and returns
        /// the ns alias
        /// </summary>
        /// <param name="xml">Xml</param>
        /// <param name="xmlns">namespace</param>
        /// <param name="nsName">namespace name</param>
        /// <returns>xml description node</returns>
        public static Xml FindRdfDescriptionNodeMatchingNamespace(Xml xml, string xmlns, ref string nsName)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(@"[+] searching for description node under '{0}'", xmlns);
            }

            try
            {
                // Descriptions are scanned in order, and every attribute value is compared with
                // the namespace string. The first description declaring that namespace wins,
                // whatever alias it binds.
                int length = xml.NumChildrenHavingTag(@"rdf:Description");
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(@"found '{0}' descriptions", length);
                }

                for (int i = 0; i < length; i++)
                {
                    Xml desc = xml.GetNthChildWithTag(@"rdf:Description", i);

                    for (int a = 0; a < desc.NumAttributes; a++)
                    {
                        var attributeName = desc.GetAttributeName(a);
                        if (desc.GetAttrValue(attributeName) == xmlns)
                        {
                            Logger.Trace(@"matching ns found:");
                            var splitAttrName = attributeName.Split(new[] {':'});
                            // The alias is the part after the colon, so xmlns:dc gives dc. It is
                            // written to nsName only on a match, so a caller's default survives
                            // when nothing is found.
                            nsName = splitAttrName[1];
                            return desc;
                        }
                    }
                }
                Logger.Trace(@"Description not found");
                return null;
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(@"[-] searching for description node");
                }
            }
        }

        /// <summary>
        /// Unify about attributes of rdf:RDF => rdf:Description nodes
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static void UnifyRdfAboutAttributes(Xml xml)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace(@"[+] ensure rdf about attribute exists");
            }
            try
            {
                Xml rdfRoot = FindRdfRootNodeOrDefault(xml);
                // When xml is itself rdf:RDF, using receives null and disposes nothing, which
                // leaves the caller's object intact. Otherwise, the child wrapper found here is
                // disposed at the end.
                using (object.ReferenceEquals(rdfRoot, xml) ? null : rdfRoot)
                {
                    int descriptionCount = rdfRoot.NumChildrenHavingTag(@"rdf:Description");
                    if (Logger.IsTraceEnabled)
                    {
                        Logger.Trace(@"found '{0}' descriptions", descriptionCount);
                    }
                    for (var i = 0; i < descriptionCount; i++)
                    {
                        using (Xml rdfDescriptor = rdfRoot.GetNthChildWithTag(@"rdf:Description", i))
                        {
                            // A missing rdf:about is added empty, a non-empty one is replaced with
                            // an empty one, and an empty one is left alone. Example: an rdf:about
                            // naming a file becomes an rdf:about with an empty value.
                            var about = rdfDescriptor.GetAttrValue(@"rdf:about");
                            if (about == null)
                            {
                                rdfDescriptor.AddAttribute(@"rdf:about", @"");
                            }
                            else if (about != string.Empty)
                            {
                                rdfDescriptor.RemoveAttribute(@"rdf:about");
                                rdfDescriptor.AddAttribute(@"rdf:about", @"");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures, including a document without an rdf:RDF node, are logged as warnings
                // and not rethrown.
                Logger.Warn(ex, @"There was a problem ensuring the rdf:RDF => rdf:Description has a valid about attribute!");
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace(@"[-] ensure rdf about attribute exists");
                }
            }
        }

        /// <summary>
        /// Replaces some default values
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        public static string XmlEncodeString(string s)
        {
            // Null or empty input is returned unchanged. Example: Tom & 'Jerry' <x> becomes Tom
            // &amp; &apos;Jerry&apos; &lt;x&gt;.
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }

            // The ampersand is replaced first; replacing it later would turn the '&' of entities
            // already added, such as "&lt;", into "&amp;lt;". Double quotes are left as they are.
            s = s.Replace(@"&", @"&amp;");
            s = s.Replace(@"'", @"&apos;");
            s = s.Replace(@"<", @"&lt;");
            s = s.Replace(@">", @"&gt;");

            return s;
        }
        /// <summary>
        /// Returns the rdf:RDF root node, either the xml provided itself or its rdf:RDF child
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        private static Xml FindRdfRootNodeOrDefault(Xml xml)
        {
            // The node itself counts as the root when it is rdf:RDF. Otherwise FindChild looks for
            // an rdf:RDF child, and null comes back when there is none.
            if (xml.Tag == @"rdf:RDF")
            {
                return xml;
            }
            return xml.FindChild(@"rdf:RDF");
        }
        #endregion Create xmp packet information

        ////////////////////////////
        /// Helpers
        ////////////////////////////
        /// <summary>
        /// Lookups the attribute value of an XMP node (defined by namespace name) and HTML decodes it.
        /// </summary>
        /// <param name="xml">The XML instance.</param>
        /// <param name="attributeName">Name of the attribute.</param>
        /// <returns>attribute value or null</returns>
        private string GetAttributeContentOrDefault(Xml xml, string attributeName)
        {
            // Attributes are checked in order, and the first match wins.
            for (int i = 0; i < xml.NumAttributes; ++i)
            {
                String name = xml.GetAttributeName(i);
                bool isMatch = (attributeName == name);

                // handle explicit ns reference
                if (!isMatch && name.Contains(@":"))
                {
                    var splitNsName = name.Split(new[] { ':' });
                    if (splitNsName.Length == 2)
                    {
                        // When an attribute name has exactly one colon, its local part is compared
                        // with the part of attributeName after its first colon. A requested name
                        // without a colon is compared whole, since IndexOf gives -1. Example: a
                        // request for mwg-rs:Name also matches mwg:Name.
                        isMatch = (splitNsName[1] == attributeName.Substring(attributeName.IndexOf(':') + 1));
                    }
                }

                if (isMatch)
                {
                    // The matched value is HTML-decoded, so &amp; comes back as &.
                    return HttpUtility.HtmlDecode(xml.GetAttributeValue(i));
                }
            }

            return null;
        }

        /// <summary>
        /// Trims trailing zeros after the decimal point only.
        /// </summary>
        private static string TrimFractionZeros(string s)
        {
            // Strings without a dot are returned as they are, so 10 keeps its zero. Exponent forms
            // are skipped too, because trimming 1.5E+10 would give 1.5E+1 and change the value.
            if (s.IndexOf('.') < 0 || s.IndexOfAny(new[] { 'E', 'e' }) >= 0)
            {
                return s;
            }
            // Trailing zeros are removed first, then any dot left bare: 1.500 gives 1.5 and 2.000
            // gives 2.
            return s.TrimEnd('0').TrimEnd('.');
        }

        /// <summary>
        /// True if the node holds attributes other than rdf:about and namespace declarations.
        /// </summary>
        private static bool HasPropertyAttributes(Xml node)
        {
            for (int a = 0; a < node.NumAttributes; a++)
            {
                var name = node.GetAttributeName(a);
                // rdf:about, a default xmlns and any xmlns: declaration don't count, but any other
                // attribute does, since properties can be written as attributes of a description.
                // Example: a node with only xmlns:dc gives false, while one with dc:format gives
                // true.
                if (name != @"rdf:about" && name != @"xmlns" && !name.StartsWith(@"xmlns:"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Disposes all chilkat ressources
        /// </summary>
        public void Dispose()
        {
            // mXmp is cleared after disposal, so a second Dispose does nothing.
            if (mXmp != null)
            {
                mXmp.Dispose();
                mXmp = null;
            }
        }
    }
}
