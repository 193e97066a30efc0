/*
 * Reads and edits XMP packets held as Chilkat.Xml trees: it builds region, address and keyword
 * fragments, and it sets the city, state and original date inside rdf:Description entries.
 * SetCityName, SetProvinceState and SetDateValue share one sequence. ResolveRootNode finds
 * x:xmpmeta, and PruneEmptyEntries strips earlier copies of the property from its rdf:RDF child.
 * FindEntryByValuePrefix then finds the description declaring the target namespace, along with its
 * prefix. The new element is appended there, or to a freshly made description when none is found.
 * EncodeSpecialChars and DecodeSpecialChars escape and unescape &, <, > and the double quote for
 * names and keywords.
 */
namespace MetadataXmlBridge
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Nordetia.Core.Imaging.Metadata;

    internal static class MetadataXmlWriter
    {
        private static readonly NLog.ILogger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Removes the given tags from each rdf:Description directly under xml, then deletes
        /// descriptions left with no children and no property attributes. It returns how many
        /// descriptions were deleted, not how many tags. Example: with tags City and State, take a
        /// description holding only xmlns:photoshop and photoshop:City. Its City element goes, it
        /// is then empty, and its index is queued.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static int PruneEmptyEntries(Chilkat.Xml xml, string[] tags)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("");
                Logger.Trace("tagsToRemove:{0}", string.Join("|", tags));
            }

            // The count is taken once, before the loop, and nothing is deleted until the loop
            // ends, so the indices stay valid while scanning.
            int descriptionCount = xml.NumChildrenHavingTag("rdf:Description");

            var removeList = new List<int>();

            for (int i = 0; i < descriptionCount; ++i)
            {
                Chilkat.Xml child = xml.GetNthChildWithTag("rdf:Description", i);

                foreach (string tagToRemove in tags)
                {
                    // FindChild yields a single node, so at most one element per tag leaves each
                    // description on a pass.
                    Chilkat.Xml removalChild = child.FindChild(tagToRemove);

                    if (removalChild != null)
                    {
                        Logger.Trace("{0}: found in Tag {1} index {2}", tagToRemove, child.Tag, i);
                        removalChild.RemoveFromTree();

                        Logger.Trace("children in this child{0}", child.NumChildren);

                        // Emptiness is checked after each removal. The break stops the remaining
                        // tags once the description is queued, so its index is never queued twice.
                        if (child.NumChildren <= 0 && !HasPropertyAttributes(child))
                        {
                            removeList.Add(i);
                            break;
                        }
                    }
                }
            }

            Logger.Trace("removing items count {0}", removeList.Count);

            // Remove in descending index order.
            foreach (int idx in removeList.OrderByDescending(x => x))
            {
                Logger.Trace("removing item with index {0}", idx);
                // Example: queued indices 1 and 3 are removed as 3 then 1. Removing 1 first would
                // shift the former 3 down to 2, and the wrong node would go.
                xml.RemoveChildByIndex(idx);
            }

            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("items removed {0}", removeList.Count);
            }

            // Returns 0 when tags were removed but no description became empty.
            return removeList.Count;
        }

        /// <summary>
        /// True if the node holds attributes other than rdf:about and namespace declarations.
        /// </summary>
        private static bool HasPropertyAttributes(Chilkat.Xml node)
        {
            for (int a = 0; a < node.NumAttributes; a++)
            {
                string name = node.GetAttributeName(a);
                // Example: a node with only rdf:about and xmlns:photoshop gives false. An added
                // photoshop:City="x" attribute gives true, because RDF may write a simple property
                // as an attribute, and such a node still carries data.
                if (name != "rdf:about" && name != "xmlns" && !name.StartsWith("xmlns:"))
                {
                    return true;
                }
            }
            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Chilkat.Xml FindEntryByValue(Chilkat.Xml xml, string value)
        {
            // Discards the prefix, so callers that only need the node get the same search.
            string ignoredPrefix = null;
            return FindEntryByValuePrefix(xml, value, ref ignoredPrefix);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Chilkat.Xml FindEntryByValuePrefix(Chilkat.Xml xml, string value, ref string namespacePrefix)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("Looking for value:{0}", value);
            }

            try
            {
                int rdfCount = xml.NumChildrenHavingTag("rdf:Description");

                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("xml.rdfCount:{0}", rdfCount);
                }

                for (int i = 0; i < rdfCount; ++i)
                {
                    Chilkat.Xml child = xml.GetNthChildWithTag("rdf:Description", i);

                    for (int atrCount = 0; atrCount < child.NumAttributes; ++atrCount)
                    {
                        string atrName = child.GetAttributeName(atrCount);

                        // The match is plain string equality against any attribute, not only xmlns
                        // declarations.
                        string attributeValue = child.GetAttrValue(atrName);

                        if (attributeValue == value)
                        {
                            Logger.Trace("Found value in rdf at index:{0}", i);

                            string[] parts = atrName.Split(':');
                            namespacePrefix = parts[1];
                            return child;
                        }
                    }
                }

                Logger.Trace("Not Found");
                return null;
            }
            finally
            {
                // The finally block logs on both the found and the not-found return.
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("Leave");
                }
            }
        }

        /// <summary>
        /// Sets rdf:about to the empty string on every rdf:Description directly under x:xmpmeta. A
        /// missing attribute is added, a non-empty one is removed and re-added empty, and an empty
        /// one is left alone. Any exception, including the null reference raised when x:xmpmeta is
        /// absent, is logged as a warning and not rethrown.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void NormalizeEntryAttributes(Chilkat.Xml root)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("ipuRemoveStRef");
            }

            try
            {
                var xmp = ResolveRootNode(root);
                // A using block over null disposes nothing, so the caller's root is never
                // disposed, while a separately fetched xmpmeta node is.
                using (ReferenceEquals(xmp, root) ? null : xmp)
                {
                    int descriptionCount = xmp.NumChildrenHavingTag("rdf:Description");

                    if (Logger.IsTraceEnabled)
                    {
                        Logger.Trace("xml.rdfCount:{0}", descriptionCount);
                    }

                    for (int i = 0; i < descriptionCount; ++i)
                    {
                        // Each description wrapper is disposed once its attribute is fixed.
                        using (Chilkat.Xml child = xmp.GetNthChildWithTag("rdf:Description", i))
                        {
                            string about = child.GetAttrValue("rdf:about");

                            if (about == null)
                            {
                                child.AddAttribute("rdf:about", string.Empty);
                            }
                            else if (about != string.Empty)
                            {
                                // Removal comes first, so the element ends up with a single
                                // rdf:about holding the empty value.
                                child.RemoveAttribute("rdf:about");
                                child.AddAttribute("rdf:about", string.Empty);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "ipuRemoveStRef Exception:");
            }
            finally
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("leave");
                }
            }
        }

        /// <summary>
        /// Returns root itself when it is x:xmpmeta, otherwise its x:xmpmeta child. That child can
        /// be null, and callers chaining FindChild on the result then throw NullReferenceException.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Chilkat.Xml ResolveRootNode(Chilkat.Xml root)
        {
            if (root.Tag == "x:xmpmeta")
            {
                return root;
            }

            return root.FindChild("x:xmpmeta");
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string EncodeSpecialChars(string value)
        {
            // Null and empty strings pass through unchanged.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // "&" goes first, so the entities added below are not escaped a second time.
            value = value.Replace("&", "&amp;");
            // Example: "a<b&c" becomes "a<b&amp;c" after the & step, then "a&lt;b&amp;c".
            // Characters other than these four are left as they are.
            value = value.Replace("<", "&lt;");
            value = value.Replace("\"", "&quot;");
            value = value.Replace(">", "&gt;");

            return value;
        }

        /// <summary>
        /// A keyword as it goes into an XMP keyword list: escaped like the region names.
        /// </summary>
        public static string FormatKeyword(string keyword)
        {
            return EncodeSpecialChars(keyword);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string DecodeSpecialChars(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // "&amp;" is handled last, so escaped entity text survives one level. For example,
            // "&amp;lt;" passes the first three steps untouched and ends as "&lt;", not "<".
            value = value.Replace("&lt;", "<");
            value = value.Replace("&quot;", "\"");
            value = value.Replace("&gt;", ">");
            value = value.Replace("&amp;", "&");

            return value;
        }

        /// <summary>
        /// Builds a standalone rdf:Description in MWG region form. Its Regions node (parseType
        /// Resource) holds AppliedToDimensions in pixels and RegionList/rdf:Bag with one rdf:li per
        /// region. Null regions return a bare Xml with no tag set.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Chilkat.Xml CreateMwgRegionsXml(Nordetia.Core.Imaging.Metadata.MwgRegions regions)
        {
            Logger.Trace("Building XmlXmpRegions");
            var xml = new Chilkat.Xml();

            if (regions == null)
            {
                Logger.Warn("MWGRegion is empty");

                return xml;
            }

            xml.Tag = "rdf:Description";
            xml.AddAttribute("rdf:about", string.Empty);
            xml.AddAttribute("xmlns:mwg-rs", "http://www.metadataworkinggroup.com/schemas/regions/");

            xml.AddAttribute("xmlns:stArea", "http://ns.adobe.com/xmp/sType/Area#");
            xml.AddAttribute("xmlns:stDim", "http://ns.adobe.com/xap/1.0/sType/Dimensions#");
            xml.AddAttribute("xmlns:xmp", "http://ns.adobe.com/xap/1.0/");

            var mwgRs = xml.FindOrAddNewChild("mwg-rs:Regions");
            mwgRs.AddAttribute("rdf:parseType", "Resource");

            var mwgRsAppliedDim = mwgRs.FindOrAddNewChild("mwg-rs:AppliedToDimensions");
            // The (int) cast drops any fraction. AppliedToDimensions is read even when RegionList
            // turns out to be null.
            mwgRsAppliedDim.AddAttributeInt("stDim:w", (int)regions.AppliedToDimensions.Width);
            mwgRsAppliedDim.AddAttributeInt("stDim:h", (int)regions.AppliedToDimensions.Height);
            mwgRsAppliedDim.AddAttribute("stDim:unit", "pixel");

            var regionList = mwgRs.FindOrAddNewChild("mwg-rs:RegionList");
            regionList = regionList.FindOrAddNewChild("rdf:Bag");

            List<Nordetia.Core.Imaging.Metadata.MwgRegion> regionEntries = regions.RegionList;

            // A null list still leaves the empty rdf:Bag skeleton and only logs a warning; an
            // empty list gives the same bag with no warning.
            if (regionEntries != null)
            {
                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("Total Region Count {0}", regionEntries.Count);
                }

                for (int i = 0; i < regionEntries.Count; i++)
                {
                    if (Logger.IsTraceEnabled)
                    {
                        Logger.Trace("Processing MWG region index {0}", i);
                    }

                    Nordetia.Core.Imaging.Metadata.MwgRegion region = regionEntries[i];

                    var listItem = new Chilkat.Xml();
                    listItem.Tag = "rdf:li";

                    var desc = listItem.FindOrAddNewChild("rdf:Description");
                    // The name is entity-escaped before storing, and every region is given Type
                    // Face.
                    desc.AddAttribute("mwg-rs:Name", EncodeSpecialChars(region.Name));
                    desc.AddAttribute("mwg-rs:Type", "Face");

                    var area = desc.FindOrAddNewChild("mwg-rs:Area");
                    // Invariant formatting keeps "." as the decimal separator, so 0.25 stays
                    // "0.25" even under a comma-decimal culture.
                    area.AddAttribute("stArea:x", region.Area.X.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                    area.AddAttribute("stArea:y", region.Area.Y.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                    area.AddAttribute("stArea:w", region.Area.W.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                    area.AddAttribute("stArea:h", region.Area.H.ToString(System.Globalization.NumberFormatInfo.InvariantInfo));
                    area.AddAttribute("stArea:unit", "normalized");

                    regionList.AddChildTree(listItem);
                }
            }
            else
            {
                Logger.Warn("NO REGION DIMENSION INFOMATION");
            }

            Logger.Trace("Finishing XmlXmpRegions");
            return xml;
        }

        /// <summary>
        /// Writes the same regions in Microsoft Photo form: RegionInfo holds Regions/rdf:Bag, and
        /// each rdf:li holds a Rectangle and a PersonDisplayName. The coordinates come from
        /// Area.ToMicrosoftFaceRectangle, using the set's orientation.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Chilkat.Xml CreateMicrosoftFaceRegionsXml(Nordetia.Core.Imaging.Metadata.MwgRegions regions)
        {
            // Both separators are fixed to ".", so the rectangle text does not depend on the
            // current culture.
            System.Globalization.NumberFormatInfo numberFormat = new System.Globalization.NumberFormatInfo();
            numberFormat.CurrencyDecimalSeparator = ".";
            numberFormat.NumberDecimalSeparator = ".";

            Logger.Trace("BuildXmlMsRegions");
            Chilkat.Xml xml = new Chilkat.Xml();

            if (regions == null)
            {
                Logger.Warn("MWGRegion is empty");

                return xml;
            }

            xml.Tag = "rdf:Description";
            xml.AddAttribute("rdf:about", string.Empty);
            xml.AddAttribute("xmlns:MP", "http://ns.microsoft.com/photo/1.2/");
            xml.AddAttribute("xmlns:MPRI", "http://ns.microsoft.com/photo/1.2/t/RegionInfo#");
            xml.AddAttribute("xmlns:MPReg", "http://ns.microsoft.com/photo/1.2/t/Region#");
            Chilkat.Xml msRef = xml.FindOrAddNewChild("MP:RegionInfo");
            msRef.AddAttribute("rdf:parseType", "Resource");
            Chilkat.Xml msRegList = msRef.FindOrAddNewChild("MPRI:Regions").FindOrAddNewChild("rdf:Bag");

            List<Nordetia.Core.Imaging.Metadata.MwgRegion> regionEntries = regions.RegionList;

            if (regionEntries != null)
            {
                Logger.Trace(string.Format("Total Region Count {0}", regionEntries.Count));

                foreach (Nordetia.Core.Imaging.Metadata.MwgRegion region in regionEntries)
                {
                    Logger.Trace("Creating region for " + region.Name);

                    var msRegLi = new Chilkat.Xml();
                    msRegLi.Tag = "rdf:li";
                    msRegLi.AddAttribute("rdf:parseType", "Resource");

                    // The converter's first four values are joined with ", ", e.g. "0.1, 0.2, 0.3,
                    // 0.4".
                    double[] regionArea = region.Area.ToMicrosoftFaceRectangle(regions.Orientation);

                    string regRectangle = regionArea[0].ToString(numberFormat) + ", "
                                        + regionArea[1].ToString(numberFormat) + ", "
                                        + regionArea[2].ToString(numberFormat) + ", "
                                        + regionArea[3].ToString(numberFormat);

                    msRegLi.FindOrAddNewChild("MPRI:Rectangle").Content = regRectangle;
                    msRegLi.FindOrAddNewChild("MPRI:PersonDisplayName").Content = EncodeSpecialChars(region.Name);

                    msRegList.AddChildTree(msRegLi);
                }
            }
            else
            {
                Logger.Warn("NO REGION DIMENSION INFOMATION");
            }

            Logger.Trace("Finishing BuildXmlMsRegions");
            return xml;
        }

        /// <summary>
        /// Escapes each non-empty keyword into a Chilkat StringArray and hands the array to
        /// xmp.AddArray. Null or zero-length input does nothing. If every entry is null or empty,
        /// AddArray is still called with no values. A false result only logs a warning.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void AddStringArrayToXmp(Chilkat.Xmp xmp, Chilkat.Xml xml, string[] keywords)
        {
            Logger.Trace("Entering");

            if (keywords != null && keywords.Length > 0)
            {
                var arrayForSave = new Chilkat.StringArray();

                for (int i = 0; i < keywords.Length; i++)
                {
                    if (!string.IsNullOrEmpty(keywords[i]))
                    {
                        arrayForSave.Append(EncodeSpecialChars(keywords[i]));
                    }
                }

                if (Logger.IsTraceEnabled)
                {
                    Logger.Trace("keywords to save: {0}", arrayForSave.ToString());
                }

                bool success = xmp.AddArray(xml, "dc:subject", "rdf:Description/rdf:Bag", arrayForSave);

                if (!success)
                {
                    Logger.Warn("Issue updating keywords with XMP.");
                }
            }

            Logger.Trace("Returning");
        }

        /// <summary>
        /// Builds a prefix:tagName element holding an rdf:Bag with one rdf:li (parseType Resource).
        /// The li gets CountryName, City, State and Address children, in that order, for Country,
        /// City, Region and AddressLine. Blank fields are skipped: with only Country "Norway" set,
        /// the li holds a single prefix:CountryName. When all fields are blank, an empty li is
        /// still added. A null address throws at the first field read.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static Chilkat.Xml BuildAddressXml(Nordetia.Core.Imaging.Metadata.Address address, string namespacePrefix, string tagName)
        {
            Chilkat.Xml xml = new Chilkat.Xml();

            xml.Tag = namespacePrefix + ":" + tagName;
            Chilkat.Xml xmlRdf = xml.FindOrAddNewChild("rdf:Bag");
            Chilkat.Xml xmlRdfDesc = new Chilkat.Xml();
            xmlRdfDesc.Tag = "rdf:li";
            xmlRdfDesc.AddAttribute("rdf:parseType", "Resource");

            if (!string.IsNullOrWhiteSpace(address.Country))
            {
                // Country name
                xmlRdfDesc.NewChild2(namespacePrefix + ":CountryName", address.Country);
            }

            if (!string.IsNullOrWhiteSpace(address.City))
            {
                // City
                xmlRdfDesc.NewChild2(namespacePrefix + ":City", address.City);
            }

            if (!string.IsNullOrWhiteSpace(address.Region))
            {
                // State province
                xmlRdfDesc.NewChild2(namespacePrefix + ":State", address.Region);
            }

            if (!string.IsNullOrWhiteSpace(address.AddressLine))
            {
                // Location Address
                xmlRdfDesc.NewChild2(namespacePrefix + ":Address", address.AddressLine);
            }

            xmlRdf.AddChildTree(xmlRdfDesc);

            xml.AddChildTree(xmlRdf);

            return xml;
        }

        /// <summary>
        /// Replaces the city in the packet under x:xmpmeta/rdf:RDF. It prunes Iptc4xmpCore:City and
        /// photoshop:City, then appends a City element to the description that declares the
        /// photoshop namespace.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetCityName(Chilkat.Xml root, string city)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("Setting city to {0}", city);
            }

            Chilkat.Xml xmp = ResolveRootNode(root).FindChild("rdf:RDF");

            string[] tagToRemove = { "Iptc4xmpCore:City", "photoshop:City" };

            // Pruning comes before the lookup. A description that held only the old city is
            // deleted first, so the lookup never returns a detached node, and a new description is
            // made instead.
            PruneEmptyEntries(xmp, tagToRemove);

            string namespacePrefix = "photoshop";

            // When a description already declares the namespace, namespacePrefix becomes that
            // declared prefix so the new element resolves to the same namespace.
            Chilkat.Xml xmpPSNode = FindEntryByValuePrefix(xmp, "http://ns.adobe.com/photoshop/1.0/", ref namespacePrefix);

            if (xmpPSNode == null)
            {
                // When no description declares the namespace, a new one declares it as
                // xmlns:photoshop. This matches the prefix that was left at its default.
                xmpPSNode = new Chilkat.Xml();
                xmpPSNode.Tag = "rdf:Description";
                xmpPSNode.AddAttribute("rdf:about", string.Empty);
                xmpPSNode.AddAttribute("xmlns:photoshop", "http://ns.adobe.com/photoshop/1.0/");
                xmp.AddChildTree(xmpPSNode);
            }

            var cityNode = new Chilkat.Xml();
            cityNode.Tag = namespacePrefix + ":City";

            // The value is wrapped as rdf:Alt with xml:lang x-default, holding one rdf:li whose
            // text is the city.
            Chilkat.Xml altNode = cityNode.FindOrAddNewChild("rdf:Alt");
            altNode.AddAttribute("xml:lang", "x-default");
            Chilkat.Xml liNode = altNode.FindOrAddNewChild("rdf:li");
            liNode.AddAttribute("rdf:parseType", "Resource");
            liNode.Content = city;

            xmpPSNode.AddChildTree(cityNode);

            Logger.Trace("SetCityName done");
        }

        /// <summary>
        /// Follows SetCityName step for step, for State. Iptc4xmpCore:ProvinceState and
        /// photoshop:State are pruned first, and the value goes in an x-default rdf:Alt.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetProvinceState(Chilkat.Xml root, string state)
        {
            if (Logger.IsTraceEnabled)
            {
                Logger.Trace("State or Province: {0}", state);
            }

            Chilkat.Xml xmp = ResolveRootNode(root).FindChild("rdf:RDF");

            string[] tagToRemove = { "Iptc4xmpCore:ProvinceState", "photoshop:State" };

            PruneEmptyEntries(xmp, tagToRemove);

            string namespacePrefix = "photoshop";

            Chilkat.Xml xmpPSNode = FindEntryByValuePrefix(xmp, "http://ns.adobe.com/photoshop/1.0/", ref namespacePrefix);

            if (xmpPSNode == null)
            {
                xmpPSNode = new Chilkat.Xml();
                xmpPSNode.Tag = "rdf:Description";
                xmpPSNode.AddAttribute("rdf:about", string.Empty);
                xmpPSNode.AddAttribute("xmlns:photoshop", "http://ns.adobe.com/photoshop/1.0/");
                xmp.AddChildTree(xmpPSNode);
            }

            var psStateNode = new Chilkat.Xml();
            psStateNode.Tag = namespacePrefix + ":State";

            Chilkat.Xml altNode = psStateNode.FindOrAddNewChild("rdf:Alt");
            altNode.AddAttribute("xml:lang", "x-default");
            Chilkat.Xml liNode = altNode.FindOrAddNewChild("rdf:li");
            liNode.AddAttribute("rdf:parseType", "Resource");
            liNode.Content = state;

            xmpPSNode.AddChildTree(psStateNode);

            Logger.Trace("SetProvinceState done");
        }

        /// <summary>
        /// Writes exif:DateTimeOriginal. A null argument throws InvalidOperationException at
        /// .Value, before the tree is touched. The zzz specifier gives the UTC offset with a colon.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void SetDateValue(Chilkat.Xml root, DateTime? dateTakenOriginal)
        {
            string dateTakenStr = dateTakenOriginal.Value.ToString("yyyy-MM-ddTHH:mm:sszzz");

            // e.g. 2017-11-30T14:10:26-08:00
            Logger.Trace("Date Taken Original: {0}", dateTakenStr);

            Chilkat.Xml xmp = ResolveRootNode(root).FindChild("rdf:RDF");

            string[] tagToRemove = { "Iptc4xmpCore:DateCreated", "exif:DateTimeOriginal" };

            // Iptc4xmpCore DateCreated and an earlier exif date are pruned, so the date ends up
            // once, in the exif form added below.
            PruneEmptyEntries(xmp, tagToRemove);

            string namespacePrefix = "exif";

            // The prefix starts as exif and is replaced by whatever prefix a matching description
            // declares.
            Chilkat.Xml xmpExifNode = FindEntryByValuePrefix(xmp, "http://ns.adobe.com/exif/1.0/", ref namespacePrefix);

            if (xmpExifNode == null)
            {
                xmpExifNode = new Chilkat.Xml();
                xmpExifNode.Tag = "rdf:Description";
                xmpExifNode.AddAttribute("rdf:about", string.Empty);
                xmpExifNode.AddAttribute("xmlns:exif", "http://ns.adobe.com/exif/1.0/");
                xmp.AddChildTree(xmpExifNode);
            }

            Chilkat.Xml xmpDateTimeCreated = new Chilkat.Xml();
            xmpDateTimeCreated.Tag = namespacePrefix + ":DateTimeOriginal";
            // Unlike city and state, the date is plain element text with no rdf:Alt wrapper.
            xmpDateTimeCreated.Content = dateTakenStr;

            xmpExifNode.AddChildTree(xmpDateTimeCreated);

            Logger.Trace("Date Taken Original done");
        }
    }
}
