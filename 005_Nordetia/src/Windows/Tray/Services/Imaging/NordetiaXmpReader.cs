using System;
using System.Collections.Generic;
using System.Globalization;
using Chilkat;
using MetadataXmlBridge;
using Nordetia.Core.Imaging.Metadata;
using NLog;
using System.Web;
using Xml = Chilkat.Xml;

namespace Nordetia.Windows.Tray.Services.Imaging
{
    /// <summary>
    /// Class für das auslesen von XMP Daten aus einer Bilddatei bzw. aus einer Sidecar-Datei.
    /// </summary>
    public class NordetiaXmpReader : IDisposable
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();
        private Xmp xmp;
        private Xml rootNode;
        private Xml rdfNode;
        private bool isInitialized;
        private XmpReaderSource source;


        /// <summary>
        /// Initializes a new instance of the <see cref="NordetiaXmpReader"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        public NordetiaXmpReader(string filePath) : this(filePath, XmpReaderSource.Embedded)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="NordetiaXmpReader"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="source">The source.</param>
        public NordetiaXmpReader(string filePath, XmpReaderSource source)
        {
            this.source = source;
            xmp = new Xmp();

            if (source == XmpReaderSource.Embedded)
            {
                if (!xmp.LoadAppFile(filePath))
                {
                    Logger.Warn("Failed to load file {0}.", filePath);
                    Logger.Warn("LastErrorText: {0}", xmp.LastErrorText);
                    isInitialized = false;
                }
                else
                {
                    // Embedded mode counts as loaded only if the file holds at least one XMP
                    // block. Only the first block (index 0) is read.
                    isInitialized = xmp.NumEmbedded > 0;
                }

                if (isInitialized)
                {
                    rootNode = xmp.GetEmbedded(0);
                    isInitialized = rootNode != null;
                }
            }
            else if (source == XmpReaderSource.Sidecar)
            {
                rootNode = new Xml();
                if (!rootNode.LoadXmlFile(filePath))
                {
                    Logger.Warn("Failed to load file {0}.", filePath);
                    Logger.Warn("LastErrorText: {0}", rootNode.LastErrorText);
                }
                else
                {
                    isInitialized = true;
                }
            }

            if (isInitialized)
            {
                // All later reads depend on rdfNode, so a file without an RDF element is treated
                // as not initialized. Every read then returns its empty result.
                rdfNode = MetadataXmlWriter.ResolveRootNode(rootNode);
                if (rdfNode == null)
                {
                    isInitialized = false;
                    Logger.Warn("No RDF element found in XMP");
                }
            }
        }

        #region properties

        /// <summary>
        /// Liest das Metadaten-Datum der XMP-Datei.
        /// </summary>
        public DateTime? ReadMetadataDate()
        {
            if (!isInitialized)
                return null;

            // The raw string is checked first so that a missing or empty MetadataDate gives null
            // rather than whatever GetSimpleDate returns for an absent property.
            string strDate = xmp.GetSimpleStr(rootNode, "xmp:MetadataDate");
            if (string.IsNullOrEmpty(strDate))
                return null;

            return xmp.GetSimpleDate(rootNode, "xmp:MetadataDate");
        }

        /// <summary>
        /// Liest das Aufnahmedatum der XMP-Datei.
        /// </summary>
        public DateTime? ReadDateTaken()
        {
            if (!isInitialized)
                return null;

            // Same guard as for the metadata date: an absent DateCreated yields null.
            string strDate = xmp.GetSimpleStr(rootNode, "photoshop:DateCreated");
            if (string.IsNullOrEmpty(strDate))
                return null;

            return xmp.GetSimpleDate(rootNode, "photoshop:DateCreated");
        }

        /// <summary>
        /// Liest Creator Tool
        /// </summary>
        public string ReadCreatorTool()
        {
            if (!isInitialized)
                return null;

            return xmp.GetSimpleStr(rootNode, "xmp:CreatorTool");
        }

        /// <summary>
        /// Liest die XMP-Dc Dekription aus.
        /// </summary>
        public string ReadDescription()
        {
            if (!isInitialized)
                return null;

            string description = null;

            Xml descriptionNode = MetadataXmlWriter.FindEntryByValue(rdfNode, "rdf:Description");
            if (descriptionNode != null)
            {
                Xml dcDescriptionNode = descriptionNode.FindChild("dc:description");
                if (dcDescriptionNode != null)
                {
                    // FirstChild2 moves this node itself one level down. The first call steps into
                    // the container (for example rdf:Alt), and the second into its first entry
                    // (for example rdf:li). Only the first language alternative is returned.
                    if (dcDescriptionNode.FirstChild2())
                    {
                        if (dcDescriptionNode.FirstChild2())
                        {
                            description = dcDescriptionNode.Content;
                        }
                    }
                    // The node has moved, but it is still the object returned by FindChild, so
                    // disposing it releases that handle.
                    dcDescriptionNode.Dispose();
                }

                descriptionNode.Dispose();
            }

            return description;
        }

        /// <summary>
        /// Liest die XMP-Dc Title aus.
        /// </summary>
        public string ReadTitle()
        {
            if (!isInitialized)
                return null;

            string title = null;

            Xml descriptionNode = MetadataXmlWriter.FindEntryByValue(rdfNode, "rdf:Description");
            if (descriptionNode != null)
            {
                Xml titleNode = descriptionNode.FindChild("dc:title");
                if (titleNode != null)
                {
                    // Same two-step descent as in ReadDescription. The first dc:title alternative
                    // wins.
                    if (titleNode.FirstChild2())
                    {
                        if (titleNode.FirstChild2())
                        {
                            title = titleNode.Content;
                        }
                    }
                    titleNode.Dispose();
                }

                descriptionNode.Dispose();
            }

            return title;
        }

        /// <summary>
        /// Liest die XMP-MWG Regions aus.
        /// </summary>
        public MwgRegions ReadMwgRegions()
        {
            MwgRegions mwgRegions = new MwgRegions();
            try
            {
                if (isInitialized)
                {
                    // Several rdf:Description siblings can exist. The first one with a
                    // mwg-rs:Regions child is used and the rest are ignored.
                    var numRdfNodes = rdfNode.NumChildrenHavingTag("rdf:Description");
                    Xml regionsNode = null;
                    for (int i = 0; i < numRdfNodes; i++)
                    {
                        regionsNode = rdfNode.GetNthChildWithTag("rdf:Description", i).FindChild("mwg-rs:Regions");
                        if (regionsNode != null)
                            break;
                    }

                    if (regionsNode != null)
                    {
                        // Appliedwith discribed unsauber mit Sraktur oder Element
                        var appliedToDimensionsNode = regionsNode.GetChildWithTag("mwg-rs:AppliedToDimensions");
                        if (appliedToDimensionsNode == null)
                            appliedToDimensionsNode = regionsNode.GetChildWithTag("mwg-rs:Appliedwith");

                        if (appliedToDimensionsNode != null)
                        {
                            // Genau wie die Regions kann auch die Dimension an verschiedenen Stellen liegen.
                            // Es scheint kein fester Standart zu geben.
                            // Hier haben wir also auch drei verschiedene Fälle:

                            // 1. Sind die Areas als Attribute im Area-Node
                            if (appliedToDimensionsNode.HasAttribute("stDim:unit"))
                            {
                                // The attribute values are cast to uint. A negative value would
                                // wrap to a large number.
                                mwgRegions.AppliedToDimensions.Width = (uint)appliedToDimensionsNode.GetAttrValueInt("stDim:w");
                                mwgRegions.AppliedToDimensions.Height = (uint)appliedToDimensionsNode.GetAttrValueInt("stDim:h");
                                mwgRegions.AppliedToDimensions.Unit = appliedToDimensionsNode.GetAttrValue("stDim:unit");
                            }
                            else
                            {
                                // 2. Als Elemente aber ohne rdf:Description wrapper...
                                // 3. in einem rdf:Description wrapper
                                string nodeLevel = string.Empty;
                                Xml unitNode = appliedToDimensionsNode.GetChildWithTag("stDim:unit");
                                if (unitNode == null)
                                {
                                    // Used as a path prefix for GetChildWithTag, so
                                    // "rdf:Description|stDim:w" looks one level deeper, inside the
                                    // wrapper.
                                    nodeLevel = "rdf:Description|";
                                    unitNode = appliedToDimensionsNode.GetChildWithTag(nodeLevel + "stDim:unit");
                                }
                                if (unitNode != null)
                                {
                                    mwgRegions.AppliedToDimensions.Unit = unitNode.Content;
                                    // The width and height elements must exist at the same level
                                    // as the unit. Otherwise the null access throws, and the catch
                                    // below ends reading with the regions gathered so far.
                                    mwgRegions.AppliedToDimensions.Width = (uint)appliedToDimensionsNode.GetChildWithTag(nodeLevel + "stDim:w").ContentInt;
                                    mwgRegions.AppliedToDimensions.Height = (uint)appliedToDimensionsNode.GetChildWithTag(nodeLevel + "stDim:h").ContentInt;

                                    unitNode.Dispose();
                                }
                            }
                            appliedToDimensionsNode.Dispose();
                        }

                        // The nested form RegionInfo/Description/RegionList is tried first, then a
                        // direct RegionList child.
                        var regionList = regionsNode.GetChildWithTag("mwg-rs:RegionInfo|rdf:Description|mwg-rs:RegionList");
                        if (regionList == null)
                            regionList = regionsNode.GetChildWithTag("mwg-rs:RegionList");
                        if (regionList != null)
                        {
                            // Jetzt liegen die Daten sehr unsauber vor, einige sind mit und ohne Description als übergeordnetem Tag
                            int numRegions = regionList.NumChildrenAt("rdf:Description");
                            if (numRegions <= 0)
                                numRegions = regionList.NumChildrenAt("mwg-rs:Regions");
                            // Wir laufen durch und holen uns die Infos
                            for (int i = 0; i < numRegions; i++)
                            {
                                regionList.I = i;
                                // MWG-Regionen mit und ohne Description Parent ist wieder ein Murks
                                Xml currentRegionList = regionList.FindChild("mwg-rs:RegionList[i]");
                                if (currentRegionList == null)
                                    currentRegionList = regionList.FindChild("rdf:Description|mwg-rs:RegionList[i]");

                                if (currentRegionList != null)
                                {
                                    MwgRegion region = new MwgRegion();

                                    // Name und der Typ des Tages sind mit und ohne Description unter dem RegionList Element abgelegt
                                    region.Name = GetAnyAttribute(currentRegionList, "mwg-rs:Name");
                                    region.Type = GetAnyAttribute(currentRegionList, "mwg-rs:Type");

                                    // Jetzt noch die Area aus der RegionList extrahieren also die Kordinaten im Bild
                                    Xml areaNode = currentRegionList.FindChild("mwg-rs:Area");
                                    if (areaNode != null)
                                    {
                                        // Koordinatensystem des Texts im Bild. Wird standardmäßig mit pixel angegeben.
                                        string unit = GetAnyAttribute(areaNode, "stArea:unit");
                                        if (unit == null)
                                            unit = "pixel";

                                        // Der Ausschnitt des Bildes auf dem der Text liegt.
                                        double width = ParseDouble(GetAnyAttribute(areaNode, "stArea:w"));
                                        double height = ParseDouble(GetAnyAttribute(areaNode, "stArea:h"));

                                        // Der Abstand von dieser Grenze bis zum Text im Bild.
                                        double x = ParseDouble(GetAnyAttribute(areaNode, "stArea:x"));
                                        double y = ParseDouble(GetAnyAttribute(areaNode, "stArea:y"));
                                        region.Area = new MwgArea(width, height, x, y, unit);

                                        mwgRegions.RegionList.Add(region);
                                        areaNode.Dispose();
                                    }
                                    else
                                        Logger.Warn("Region node {0} missing area node.", i);
                                }
                                else
                                {
                                    // This is the fallback for layouts without a RegionList
                                    // element below the entry, where values sit in child elements
                                    // instead of attributes.
                                    Logger.Info("Nothing to to with {0} node.", i);
                                    // Bei Canon Bildern sind die Daten noch einmal anders hinterlegt, hier kein
                                    // RegionList Element unterhalb der Regions
                                    currentRegionList = regionList.FindChild("mwg-rs:Region[i]");
                                    if (currentRegionList != null)
                                    {
                                        MwgRegion region = new MwgRegion();

                                        // Name and Type elements are required here. A missing one
                                        // throws and ends region reading through the outer catch.
                                        region.Name = currentRegionList.FindChild("mwg-rs:Name").Content;
                                        region.Type = currentRegionList.FindChild("mwg-rs:Type").Content;

                                        Xml areaNode = currentRegionList.FindChild("mwg-rs:Area");
                                        if (areaNode != null)
                                        {
                                            // Die Werte liegen direkt oder in einem rdf:Description wrapper
                                            string nodeLevel = string.Empty;
                                            // stArea:x decides the level for all four coordinates:
                                            // direct children, or inside an rdf:Description
                                            // wrapper.
                                            Xml coordinateNode = areaNode.FindChild("stArea:x");
                                            if (coordinateNode == null)
                                            {
                                                nodeLevel = "rdf:Description|";
                                                coordinateNode = areaNode.FindChild(nodeLevel + "stArea:x");
                                            }
                                            if (coordinateNode == null)
                                            {
                                                // The message mentions the unit, but this fires when
                                                // no stArea:x is found at either level. It is caught
                                                // below like any other failure.
                                                throw new Exception("Unit of MwgRegions missing.");
                                            }
                                            coordinateNode.Dispose();

                                            // Der Ausschnitt des Bildes auf dem der Text liegt.
                                            double height = ParseDouble(areaNode.FindChild(nodeLevel + "stArea:h").Content);
                                            double width = ParseDouble(areaNode.FindChild(nodeLevel + "stArea:w").Content);

                                            // Der Abstand von dieser Grenze bis zum Text im Bild.
                                            double x = ParseDouble(areaNode.FindChild(nodeLevel + "stArea:x").Content);
                                            double y = ParseDouble(areaNode.FindChild(nodeLevel + "stArea:y").Content);

                                            // Without stArea:unit the area is taken as pixel
                                            // coordinates.
                                            string type = "pixel";
                                            Xml unitNode = areaNode.FindChild(nodeLevel + "stArea:unit");
                                            if (unitNode != null)
                                            {
                                                type = unitNode.Content;
                                                unitNode.Dispose();
                                            }

                                            region.Area = new MwgArea(width, height, x, y, type);

                                            // Der Region die Area zuweisen und ab in die Liste
                                            mwgRegions.RegionList.Add(region);
                                            areaNode.Dispose();
                                        }
                                        else
                                            Logger.Warn("Region node {0} missing area node.", i);
                                    }
                                }
                                if (currentRegionList != null)
                                    currentRegionList.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading regions is only logged. The caller always gets a
                // non-null MwgRegions, possibly partly filled.
                Logger.Error(ex, "Import von MWGRegionen für eine Bilddatei schlug fehl.");
            }
            return mwgRegions;
        }

        /// <summary>
        /// Liest die Schlagworte aus der Datei aus.
        /// </summary>
        public List<string> ReadSubjects()
        {
            var result = new List<string>();
            try
            {
                if (isInitialized)
                {
                    // Flat keywords are added first and in file order. Duplicates inside
                    // dc:subject are kept.
                    var subjects = xmp.GetArray(rootNode, "dc:subject");
                    if (subjects != null && subjects.Count > 0)
                    {
                        for (int i = 0; i < subjects.Count; i++)
                        {
                            // Entity-encoded values are decoded, so "Tom &amp; Jerry" becomes "Tom
                            // & Jerry".
                            result.Add(HttpUtility.HtmlDecode(subjects.GetString(i)));
                        }
                    }
                    // Hierarchical subjects are appended after the flat ones, skipping any value
                    // already present in the list. The check is an ordinal, case-sensitive string
                    // comparison.
                    subjects = xmp.GetArray(rootNode, "lr:hierarchicalSubject");
                    if (subjects != null && subjects.Count > 0)
                    {
                        for (int i = 0; i < subjects.Count; i++)
                        {
                            string subject = HttpUtility.HtmlDecode(subjects.GetString(i));
                            if (!result.Contains(subject))
                            {
                                result.Add(subject);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the keywords collected up to that point are still returned.
                Logger.Error(ex, "Keywords could'n be read.");
            }

            return result;
        }

        /// <summary>
        /// Liest die AbgebildeterOrt aus dem iptcExt-Bereich aus (wird in XMPs für die Regionen verwendet)
        /// </summary>
        public Address ReadIptcExtAddressShown()
        {
            // Callers always get an Address object. Its fields stay unset when the file holds no
            // LocationShown.
            var result = new Address();

            if (isInitialized)
            {
                // Das iptcExt liegt unter einem weiteren rdf:Description-Tag
                Xml descriptionNode = MetadataXmlWriter.FindEntryByValue(rdfNode, "rdf:Description");
                if (descriptionNode != null) {
                    Xml iptcNode = descriptionNode.FindChild("Iptc4xmpExt:LocationShown");
                    if (iptcNode != null) {
                        iptcNode.I = 0;
                        Xml locationNode = iptcNode.FindChild("rdf:Description") ?? iptcNode.FindChild("rdf:Bag|rdf:li");
                        if (locationNode != null) {
                            result.Country = locationNode.GetChildContent("Iptc4xmpExt:CountryName");
                            result.City = locationNode.GetChildContent("Iptc4xmpExt:City");
                            result.Region = locationNode.GetChildContent("Iptc4xmpExt:ProvinceState");
                            result.AddressLine = locationNode.GetChildContent("Iptc4xmpExt:Sublocation");
                        }
                    }
                }
            }
            return result;
        }

        #endregion

        #region private methods

        private double ParseDouble(string value)
        {
            // Accepts both decimal separators, so "0,25" and "0.25" both parse to 0.25. A null
            // value throws here.
            value = value.Replace(',', '.');
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Liest ein Attribut von einem Xml Knoten ohne Gegenprüfung eines Namespaces 
        /// </summary>
        /// <param name="node">neutraler Knoten</param>
        /// <param name="attr">Attributname inkl. Namespace-Präfix (z.Bsp.: mwg-rs:Name)</param>
        /// <returns></returns>
        private string GetAnyAttribute(Xml node, string attr)
        {
            for (int i = 0; i < node.NumAttributes; i++)
            {
                string nodeName = node.GetAttributeName(i);
                // An exact match on the full prefixed name is tried first.
                bool found = attr == nodeName;

                // Gelegentlich zeigt ein attribut, wenn z.B. das RegionType auf "Face" gestzt ist, mit mwg-rs:Type=... ins leere 
                // wenn die Artribut-Presets der Namespaces von XMP Lesern verfälscht wurden. Um mit dieser Situation auch noch 
                // fertig zu werden, wird hierfür kurzentschlossen der Namespace des Attributtnamens weggelassen. 
                if (!found && nodeName.Contains(":"))
                {
                    string[] nodeParts = nodeName.Split(':');
                    // Only names with exactly one colon are split. Others are compared only in
                    // full.
                    if (nodeParts.Length == 2)
                        found = nodeParts[1] == attr.Substring(attr.IndexOf(':') + 1);
                }

                if (found)
                {
                    // The first matching attribute wins, and its value is entity-decoded.
                    return HttpUtility.HtmlDecode(node.GetAttributeValue(i));
                }
            }

            // Null means no matching attribute. Callers either default it (as for the unit) or
            // pass it on.
            return null;
        }

        #endregion

        #region dispose pattern
        /// <summary>
        /// Rufe Chilkats Dispose auf um gelockten Speicher wieder freizugeben.
        /// </summary>
        public void Dispose()
        {
            // The Chilkat objects hold native resources. Each field is set to null after disposal,
            // so a second Dispose call does nothing.
            if (rdfNode != null)
            {
                rdfNode.Dispose();
                rdfNode = null;
            }

            if (rootNode != null)
            {
                rootNode.Dispose();
                rootNode = null;
            }

            if (xmp != null)
            {
                xmp.Dispose();
                xmp = null;
            }
        }
        #endregion
    }
}
