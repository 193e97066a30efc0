// Stands in for Chilkat's Xmp (not served): reads the XMP packets embedded in a JPEG file (APP1
// segments named "http://ns.adobe.com/xap/1.0/"), lets them be read and edited as Xml trees, and
// writes them back into the file. Other file types are refused with LastErrorText. The component
// unlock of the real library is refused like any licence request; the functions work without it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Chilkat
{
    public class Xmp : IDisposable
    {
        private const string XmpSegmentName = "http://ns.adobe.com/xap/1.0/\0";
        private const string RdfTag = "rdf:RDF";
        private const string DescriptionTag = "rdf:Description";

        /// <summary>
        /// One APP1 segment holds at most 65533 bytes after its length field.
        /// </summary>
        private const int MaxSegmentPayload = 65533;

        private static readonly Dictionary<string, string> KnownNamespaces = new Dictionary<string, string>
        {
            { "x", "adobe:ns:meta/" },
            { "rdf", "http://www.w3.org/1999/02/22-rdf-syntax-ns#" },
            { "dc", "http://purl.org/dc/elements/1.1/" },
            { "xmp", "http://ns.adobe.com/xap/1.0/" },
            { "xmpRights", "http://ns.adobe.com/xap/1.0/rights/" },
            { "xmpMM", "http://ns.adobe.com/xap/1.0/mm/" },
            { "photoshop", "http://ns.adobe.com/photoshop/1.0/" },
            { "exif", "http://ns.adobe.com/exif/1.0/" },
            { "tiff", "http://ns.adobe.com/tiff/1.0/" },
            { "mwg-rs", "http://www.metadataworkinggroup.com/schemas/regions/" },
            { "stDim", "http://ns.adobe.com/xap/1.0/sType/Dimensions#" },
            { "stArea", "http://ns.adobe.com/xmp/sType/Area#" },
            { "digiKam", "http://www.digikam.org/ns/1.0/" },
            { "Iptc4xmpExt", "http://iptc.org/std/Iptc4xmpExt/2008-02-29/" },
            { "MP", "http://ns.microsoft.com/photo/1.2/" },
            { "MPRI", "http://ns.microsoft.com/photo/1.2/t/RegionInfo#" },
            { "MPReg", "http://ns.microsoft.com/photo/1.2/t/Region#" }
        };

        private readonly Dictionary<string, string> namespaceMappings = new Dictionary<string, string>(KnownNamespaces);
        private readonly List<Xml.Node> packets = new List<Xml.Node>();
        private byte[] loadedFile;

        public string LastErrorText { get; private set; } = string.Empty;

        public string UncommonOptions { get; set; } = string.Empty;

        public int NumEmbedded => packets.Count;

        /// <summary>
        /// Always false: the stand-in has no licence to give.
        /// </summary>
        public bool UnlockComponent(string unlockCode)
        {
            LastErrorText = "Component unlock is not available.";
            return false;
        }

        /// <summary>
        /// Uses the prefix with this namespace when a property of that prefix is added.
        /// </summary>
        public void AddNsMapping(string ns, string prefix)
        {
            if (!string.IsNullOrEmpty(prefix))
            {
                namespaceMappings[prefix] = ns;
            }
        }

        #region file

        public bool LoadAppFile(string path)
        {
            packets.Clear();
            loadedFile = null;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                if (!IsJpeg(data))
                {
                    LastErrorText = "Not a JPEG file: " + path;
                    return false;
                }
                foreach (var segment in ReadSegments(data))
                {
                    if (segment.Marker == 0xE1 && StartsWith(data, segment.PayloadOffset, segment.PayloadLength, XmpSegmentName))
                    {
                        int textOffset = segment.PayloadOffset + XmpSegmentName.Length;
                        string packetText = Encoding.UTF8.GetString(data, textOffset, segment.PayloadOffset + segment.PayloadLength - textOffset);
                        packets.Add(Xml.Parse(StripPacketWrapper(packetText)));
                    }
                }
                loadedFile = data;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is System.Xml.XmlException || ex is InvalidDataException)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes the file loaded last to the path with its XMP segments replaced by the current
        /// packets; they go right after the JPEG's leading APP0/APP1 (Exif) segments.
        /// </summary>
        public bool SaveAppFile(string path)
        {
            if (loadedFile == null)
            {
                LastErrorText = "No JPEG file is loaded.";
                return false;
            }
            try
            {
                var segments = ReadSegments(loadedFile).ToList();
                using (var output = new MemoryStream())
                {
                    output.WriteByte(0xFF);
                    output.WriteByte(0xD8);
                    bool xmpWritten = false;
                    int index = 0;
                    for (; index < segments.Count; index++)
                    {
                        var segment = segments[index];
                        if (!xmpWritten && segment.Marker != 0xE0 && !(segment.Marker == 0xE1 && !IsXmpSegment(segment)))
                        {
                            WritePackets(output);
                            xmpWritten = true;
                        }
                        if (segment.Marker == 0xE1 && IsXmpSegment(segment))
                        {
                            continue;
                        }
                        output.Write(loadedFile, segment.SegmentOffset, segment.SegmentEnd - segment.SegmentOffset);
                        if (segment.Marker == 0xDA)
                        {
                            break;
                        }
                    }
                    if (!xmpWritten)
                    {
                        WritePackets(output);
                    }
                    int rest = segments.Count > 0 ? segments[Math.Min(index, segments.Count - 1)].SegmentEnd : 2;
                    output.Write(loadedFile, rest, loadedFile.Length - rest);
                    File.WriteAllBytes(path, output.ToArray());
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        #endregion

        #region packets

        /// <summary>
        /// The root (x:xmpmeta) of the packet; edits to it are saved with SaveAppFile.
        /// </summary>
        public Xml GetEmbedded(int index)
        {
            return index >= 0 && index < packets.Count ? new Xml(packets[index]) : null;
        }

        /// <summary>
        /// A new, empty packet: x:xmpmeta holding an empty rdf:RDF.
        /// </summary>
        public Xml NewXmp()
        {
            var root = new Xml { Tag = "x:xmpmeta" };
            root.AddAttribute("xmlns:x", KnownNamespaces["x"]);
            Xml rdf = root.FindOrAddNewChild(RdfTag);
            rdf.AddAttribute("xmlns:rdf", KnownNamespaces["rdf"]);
            return root;
        }

        public bool Append(Xml xml)
        {
            if (xml == null)
            {
                return false;
            }
            packets.Add(xml.node);
            return true;
        }

        #endregion

        #region properties

        /// <summary>
        /// A simple property, written as an attribute or a child of any rdf:Description; an
        /// rdf:Alt value gives its first item. Null when absent.
        /// </summary>
        public string GetSimpleStr(Xml xml, string propName)
        {
            string name = NormalizeName(propName);
            foreach (Xml.Node description in Descriptions(xml))
            {
                var attribute = description.Attributes.FirstOrDefault(a => a.Key == name);
                if (attribute.Key != null)
                {
                    return attribute.Value;
                }
                Xml.Node element = description.Children.FirstOrDefault(c => c.Tag == name);
                if (element != null)
                {
                    Xml.Node container = element.Children.FirstOrDefault();
                    Xml.Node item = container?.Children.FirstOrDefault(c => c.Tag == "rdf:li");
                    return item != null ? item.Content : element.Content;
                }
            }
            return null;
        }

        /// <summary>
        /// A date property (ISO 8601, as XMP writes dates); DateTime.MinValue when absent or not a
        /// date.
        /// </summary>
        public DateTime GetSimpleDate(Xml xml, string propName)
        {
            string text = GetSimpleStr(xml, propName);
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTime date))
            {
                return date;
            }
            return DateTime.MinValue;
        }

        public bool AddSimpleStr(Xml xml, string propName, string propVal)
        {
            string name = NormalizeName(propName);
            Xml.Node description = DescriptionFor(xml, name);
            if (description == null)
            {
                LastErrorText = "The XMP has no rdf:RDF.";
                return false;
            }
            RemoveProperty(xml, name);
            var element = new Xml.Node { Tag = name, Content = propVal ?? string.Empty };
            description.Add(element);
            return true;
        }

        public bool AddSimpleDate(Xml xml, string propName, DateTime propVal)
        {
            return AddSimpleStr(xml, propName, propVal.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The items of an array property (rdf:Bag, rdf:Seq or rdf:Alt), or null when absent. The
        /// name may also be written as an Exiv2 key ("Xmp.dc.subject").
        /// </summary>
        public StringArray GetArray(Xml xml, string propName)
        {
            string name = NormalizeName(propName);
            foreach (Xml.Node description in Descriptions(xml))
            {
                Xml.Node element = description.Children.FirstOrDefault(c => c.Tag == name);
                Xml.Node container = element?.Children.FirstOrDefault();
                if (container != null)
                {
                    var values = new StringArray();
                    foreach (Xml.Node item in container.Children.Where(c => c.Tag == "rdf:li"))
                    {
                        values.Append(item.Content);
                    }
                    return values;
                }
            }
            return null;
        }

        /// <summary>
        /// Adds the values to the array property: an earlier array keeps its items and gets the
        /// values it lacks (RemoveArray clears it). The array is an rdf:Seq or rdf:Alt when arrType
        /// names one, else an rdf:Bag.
        /// </summary>
        public bool AddArray(Xml xml, string propName, string arrType, StringArray values)
        {
            string name = NormalizeName(propName);
            Xml.Node description = DescriptionFor(xml, name);
            if (description == null || values == null)
            {
                LastErrorText = "The XMP has no rdf:RDF.";
                return false;
            }
            StringArray earlier = GetArray(xml, name) ?? new StringArray();
            var items = Enumerable.Range(0, earlier.Count).Select(earlier.GetString)
                .Concat(Enumerable.Range(0, values.Count).Select(values.GetString)).Distinct().ToList();
            RemoveProperty(xml, name);
            string containerTag = arrType != null && arrType.IndexOf("Seq", StringComparison.OrdinalIgnoreCase) >= 0 ? "rdf:Seq"
                : arrType != null && arrType.IndexOf("Alt", StringComparison.OrdinalIgnoreCase) >= 0 ? "rdf:Alt"
                : "rdf:Bag";
            var element = new Xml.Node { Tag = name };
            var container = new Xml.Node { Tag = containerTag };
            element.Add(container);
            foreach (string value in items)
            {
                var item = new Xml.Node { Tag = "rdf:li", Content = value };
                if (containerTag == "rdf:Alt")
                {
                    item.Attributes.Add(new KeyValuePair<string, string>("xml:lang", "x-default"));
                }
                container.Add(item);
            }
            description.Add(element);
            return true;
        }

        /// <summary>
        /// Removes the property wherever it is; true also when there was none.
        /// </summary>
        public bool RemoveArray(Xml xml, string propName)
        {
            if (FindRdf(xml) == null)
            {
                LastErrorText = "The XMP has no rdf:RDF.";
                return false;
            }
            RemoveProperty(xml, NormalizeName(propName));
            return true;
        }

        public void Dispose()
        {
        }

        #endregion

        #region helpers

        /// <summary>
        /// "Xmp.prefix.name" (Exiv2 key) becomes "prefix:name"; other names stay as they are.
        /// </summary>
        private static string NormalizeName(string propName)
        {
            string[] parts = (propName ?? string.Empty).Split('.');
            if (parts.Length == 3 && parts[0] == "Xmp")
            {
                return parts[1] + ":" + parts[2];
            }
            return propName ?? string.Empty;
        }

        private static Xml.Node FindRdf(Xml xml)
        {
            if (xml == null)
            {
                return null;
            }
            if (xml.node.Tag == RdfTag)
            {
                return xml.node;
            }
            var pending = new Queue<Xml.Node>(xml.node.Children);
            while (pending.Count > 0)
            {
                Xml.Node current = pending.Dequeue();
                if (current.Tag == RdfTag)
                {
                    return current;
                }
                foreach (Xml.Node child in current.Children)
                {
                    pending.Enqueue(child);
                }
            }
            return null;
        }

        private static IEnumerable<Xml.Node> Descriptions(Xml xml)
        {
            Xml.Node rdf = FindRdf(xml);
            return rdf == null ? Enumerable.Empty<Xml.Node>() : rdf.Children.Where(c => c.Tag == DescriptionTag).ToList();
        }

        /// <summary>
        /// The rdf:Description that declares the property's prefix, else the first one (which then
        /// gets the declaration), else a new one.
        /// </summary>
        private Xml.Node DescriptionFor(Xml xml, string propName)
        {
            Xml.Node rdf = FindRdf(xml);
            if (rdf == null)
            {
                return null;
            }
            int colon = propName.IndexOf(':');
            string prefix = colon > 0 ? propName.Substring(0, colon) : null;
            string declaration = prefix != null ? "xmlns:" + prefix : null;
            var descriptions = rdf.Children.Where(c => c.Tag == DescriptionTag).ToList();
            Xml.Node description = descriptions.FirstOrDefault(d => declaration != null && d.Attributes.Any(a => a.Key == declaration))
                ?? descriptions.FirstOrDefault();
            if (description == null)
            {
                description = new Xml.Node { Tag = DescriptionTag };
                description.Attributes.Add(new KeyValuePair<string, string>("rdf:about", string.Empty));
                rdf.Add(description);
            }
            if (declaration != null && !description.Attributes.Any(a => a.Key == declaration) && namespaceMappings.TryGetValue(prefix, out string ns))
            {
                description.Attributes.Add(new KeyValuePair<string, string>(declaration, ns));
            }
            return description;
        }

        private static void RemoveProperty(Xml xml, string name)
        {
            foreach (Xml.Node description in Descriptions(xml))
            {
                description.Attributes.RemoveAll(a => a.Key == name);
                foreach (Xml.Node element in description.Children.Where(c => c.Tag == name).ToList())
                {
                    description.Children.Remove(element);
                    element.Parent = null;
                }
            }
        }

        private static string StripPacketWrapper(string packetText)
        {
            int start = packetText.IndexOf("<x:xmpmeta", StringComparison.Ordinal);
            if (start < 0)
            {
                start = packetText.IndexOf("<rdf:RDF", StringComparison.Ordinal);
            }
            int end = packetText.LastIndexOf("<?xpacket end", StringComparison.Ordinal);
            if (start < 0)
            {
                throw new InvalidDataException("The XMP packet holds no x:xmpmeta or rdf:RDF element.");
            }
            return end > start ? packetText.Substring(start, end - start) : packetText.Substring(start);
        }

        private void WritePackets(Stream output)
        {
            foreach (Xml.Node packet in packets)
            {
                var text = new StringBuilder();
                text.Append("<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n");
                Xml.Write(packet, text);
                text.Append("\n<?xpacket end=\"w\"?>");
                byte[] payload = Encoding.UTF8.GetBytes(XmpSegmentName + text);
                if (payload.Length > MaxSegmentPayload)
                {
                    throw new InvalidDataException("The XMP packet is larger than one JPEG segment can hold.");
                }
                int length = payload.Length + 2;
                output.WriteByte(0xFF);
                output.WriteByte(0xE1);
                output.WriteByte((byte)(length >> 8));
                output.WriteByte((byte)(length & 0xFF));
                output.Write(payload, 0, payload.Length);
            }
        }

        private bool IsXmpSegment(Segment segment)
        {
            return StartsWith(loadedFile, segment.PayloadOffset, segment.PayloadLength, XmpSegmentName);
        }

        private static bool IsJpeg(byte[] data)
        {
            return data.Length >= 4 && data[0] == 0xFF && data[1] == 0xD8;
        }

        private static bool StartsWith(byte[] data, int offset, int length, string text)
        {
            if (length < text.Length)
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                if (data[offset + i] != (byte)text[i])
                {
                    return false;
                }
            }
            return true;
        }

        private struct Segment
        {
            public byte Marker;
            public int SegmentOffset;
            public int PayloadOffset;
            public int PayloadLength;
            public int SegmentEnd;
        }

        /// <summary>
        /// The marker segments from after SOI up to and including SOS (the image data follows
        /// SOS).
        /// </summary>
        private static IEnumerable<Segment> ReadSegments(byte[] data)
        {
            int offset = 2;
            while (offset + 4 <= data.Length)
            {
                if (data[offset] != 0xFF)
                {
                    throw new InvalidDataException("Broken JPEG marker at offset " + offset + ".");
                }
                byte marker = data[offset + 1];
                if (marker == 0xFF)
                {
                    offset++;
                    continue;
                }
                int length = (data[offset + 2] << 8) | data[offset + 3];
                if (length < 2 || offset + 2 + length > data.Length)
                {
                    throw new InvalidDataException("Broken JPEG segment at offset " + offset + ".");
                }
                var segment = new Segment
                {
                    Marker = marker,
                    SegmentOffset = offset,
                    PayloadOffset = offset + 4,
                    PayloadLength = length - 2,
                    SegmentEnd = offset + 2 + length
                };
                yield return segment;
                if (marker == 0xDA)
                {
                    yield break;
                }
                offset = segment.SegmentEnd;
            }
        }

        #endregion
    }
}
