// Stands in for Chilkat's Xml (not served): a tree of tagged nodes with attributes and text. Tags
// keep their prefixes ("rdf:Description") as written, and namespace declarations are plain
// attributes, as in Chilkat. An Xml object refers to one node of a tree; FirstChild2 moves it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

namespace Chilkat
{
    public class Xml : IDisposable
    {
        internal sealed class Node
        {
            public string Tag = "unnamed";
            public string Content = string.Empty;
            public readonly List<KeyValuePair<string, string>> Attributes = new List<KeyValuePair<string, string>>();
            public readonly List<Node> Children = new List<Node>();
            public Node Parent;

            public void Add(Node child)
            {
                child.Parent?.Children.Remove(child);
                child.Parent = this;
                Children.Add(child);
            }
        }

        internal Node node;

        public Xml()
        {
            node = new Node();
        }

        internal Xml(Node node)
        {
            this.node = node;
        }

        public string LastErrorText { get; private set; } = string.Empty;

        public string Tag
        {
            get { return node.Tag; }
            set { node.Tag = value; }
        }

        public string Content
        {
            get { return node.Content; }
            set { node.Content = value ?? string.Empty; }
        }

        /// <summary>
        /// The content as a whole number; 0 when it is not one.
        /// </summary>
        public int ContentInt
        {
            get { return int.TryParse(node.Content?.Trim(), out int value) ? value : 0; }
            set { node.Content = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        public int NumChildren => node.Children.Count;

        /// <summary>
        /// The index a "[i]" step of a tag path stands for ("a|b[i]|c").
        /// </summary>
        public int I { get; set; }

        public int NumAttributes => node.Attributes.Count;

        #region attributes

        /// <summary>
        /// Sets the attribute, adding it when the node has none of that name.
        /// </summary>
        public bool AddAttribute(string name, string value)
        {
            int index = node.Attributes.FindIndex(a => a.Key == name);
            var attribute = new KeyValuePair<string, string>(name, value ?? string.Empty);
            if (index >= 0)
            {
                node.Attributes[index] = attribute;
            }
            else
            {
                node.Attributes.Add(attribute);
            }
            return true;
        }

        public bool AddAttributeInt(string name, int value)
        {
            return AddAttribute(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        public bool HasAttribute(string name)
        {
            return node.Attributes.Any(a => a.Key == name);
        }

        /// <summary>
        /// The attribute's value, or null when the node has no such attribute.
        /// </summary>
        public string GetAttrValue(string name)
        {
            int index = node.Attributes.FindIndex(a => a.Key == name);
            return index >= 0 ? node.Attributes[index].Value : null;
        }

        /// <summary>
        /// The attribute's value as a whole number; 0 when missing or not a number.
        /// </summary>
        public int GetAttrValueInt(string name)
        {
            return int.TryParse(GetAttrValue(name)?.Trim(), out int value) ? value : 0;
        }

        public string GetAttributeName(int index)
        {
            return index >= 0 && index < node.Attributes.Count ? node.Attributes[index].Key : null;
        }

        public string GetAttributeValue(int index)
        {
            return index >= 0 && index < node.Attributes.Count ? node.Attributes[index].Value : null;
        }

        public bool RemoveAttribute(string name)
        {
            return node.Attributes.RemoveAll(a => a.Key == name) > 0;
        }

        #endregion

        #region children

        /// <summary>
        /// The first child with the tag; the tag may be a path "a|b|c" of nested tags. Null when
        /// there is none.
        /// </summary>
        public Xml FindChild(string tagPath)
        {
            Node found = FindPath(node, tagPath);
            return found != null ? new Xml(found) : null;
        }

        public Xml GetChildWithTag(string tagPath)
        {
            return FindChild(tagPath);
        }

        /// <summary>
        /// The child at the tag path, created (with any missing nodes on the way) when absent.
        /// </summary>
        public Xml FindOrAddNewChild(string tagPath)
        {
            Node current = node;
            foreach (string tag in SplitPath(tagPath))
            {
                Node child = current.Children.FirstOrDefault(c => c.Tag == tag);
                if (child == null)
                {
                    child = new Node { Tag = tag };
                    current.Add(child);
                }
                current = child;
            }
            return new Xml(current);
        }

        /// <summary>
        /// Adds a new last child with the tag and text.
        /// </summary>
        public void NewChild2(string tag, string content)
        {
            node.Add(new Node { Tag = tag, Content = content ?? string.Empty });
        }

        /// <summary>
        /// Moves the tree under this node as its last child.
        /// </summary>
        public bool AddChildTree(Xml tree)
        {
            if (tree == null || tree.node == node || IsAncestor(tree.node, node))
            {
                LastErrorText = "The tree cannot be added under itself.";
                return false;
            }
            node.Add(tree.node);
            return true;
        }

        public Xml GetNthChildWithTag(string tag, int n)
        {
            Node found = node.Children.Where(c => c.Tag == tag).Skip(n).FirstOrDefault();
            return n >= 0 && found != null ? new Xml(found) : null;
        }

        public int NumChildrenHavingTag(string tag)
        {
            return node.Children.Count(c => c.Tag == tag);
        }

        /// <summary>
        /// The number of children of the node at the tag path; -1 when there is no such node.
        /// </summary>
        public int NumChildrenAt(string tagPath)
        {
            Node found = FindPath(node, tagPath);
            return found != null ? found.Children.Count : -1;
        }

        /// <summary>
        /// The text of the child at the tag path, or null when there is none.
        /// </summary>
        public string GetChildContent(string tagPath)
        {
            return FindPath(node, tagPath)?.Content;
        }

        /// <summary>
        /// Makes this object refer to its first child. False (and no move) when there is none.
        /// </summary>
        public bool FirstChild2()
        {
            if (node.Children.Count == 0)
            {
                return false;
            }
            node = node.Children[0];
            return true;
        }

        /// <summary>
        /// Detaches this node (and what is under it) from its parent.
        /// </summary>
        public void RemoveFromTree()
        {
            if (node.Parent != null)
            {
                node.Parent.Children.Remove(node);
                node.Parent = null;
            }
        }

        public void RemoveChildByIndex(int index)
        {
            if (index >= 0 && index < node.Children.Count)
            {
                node.Children[index].Parent = null;
                node.Children.RemoveAt(index);
            }
        }

        #endregion

        #region load and save

        public bool LoadXml(string xmlText)
        {
            try
            {
                node = Parse(xmlText);
                return true;
            }
            catch (XmlException ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        public bool LoadXmlFile(string path)
        {
            try
            {
                return LoadXml(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (IOException ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The tree under this node as XML text.
        /// </summary>
        public string GetXml()
        {
            var builder = new StringBuilder();
            Write(node, builder);
            return builder.ToString();
        }

        public bool SaveXml(string path)
        {
            try
            {
                File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" + GetXml(), new UTF8Encoding(false));
                return true;
            }
            catch (IOException ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                LastErrorText = ex.Message;
                return false;
            }
        }

        public void Dispose()
        {
        }

        #endregion

        #region helpers

        private static IEnumerable<string> SplitPath(string tagPath)
        {
            return (tagPath ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private Node FindPath(Node start, string tagPath)
        {
            Node current = start;
            foreach (string step in SplitPath(tagPath))
            {
                // "tag[n]" or "tag[i]" picks the n-th (or I-th) child with that tag.
                string tag = step;
                int index = 0;
                int bracket = step.IndexOf('[');
                if (bracket > 0 && step.EndsWith("]", StringComparison.Ordinal))
                {
                    string indexText = step.Substring(bracket + 1, step.Length - bracket - 2);
                    index = indexText == "i" ? I : int.TryParse(indexText, out int n) ? n : 0;
                    tag = step.Substring(0, bracket);
                }
                current = current.Children.Where(c => c.Tag == tag).Skip(index).FirstOrDefault();
                if (current == null)
                {
                    return null;
                }
            }
            return current == start ? null : current;
        }

        private static bool IsAncestor(Node candidate, Node of)
        {
            for (Node parent = of.Parent; parent != null; parent = parent.Parent)
            {
                if (parent == candidate)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads XML text into a tree. Prefixes stay part of the tags; processing instructions,
        /// comments and the declaration are skipped.
        /// </summary>
        internal static Node Parse(string xmlText)
        {
            using (var reader = new XmlTextReader(new StringReader(xmlText)) { Namespaces = false, DtdProcessing = DtdProcessing.Prohibit, WhitespaceHandling = WhitespaceHandling.Significant })
            {
                Node root = null;
                Node current = null;
                while (reader.Read())
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            var element = new Node { Tag = reader.Name };
                            bool isEmpty = reader.IsEmptyElement;
                            if (reader.MoveToFirstAttribute())
                            {
                                do
                                {
                                    element.Attributes.Add(new KeyValuePair<string, string>(reader.Name, reader.Value));
                                }
                                while (reader.MoveToNextAttribute());
                                reader.MoveToElement();
                            }
                            if (current == null)
                            {
                                root = element;
                            }
                            else
                            {
                                current.Add(element);
                            }
                            if (!isEmpty)
                            {
                                current = element;
                            }
                            break;
                        case XmlNodeType.EndElement:
                            current = current?.Parent;
                            break;
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            if (current != null)
                            {
                                current.Content += reader.Value;
                            }
                            break;
                    }
                }
                if (root == null)
                {
                    throw new XmlException("The text holds no element.");
                }
                return root;
            }
        }

        internal static void Write(Node node, StringBuilder builder)
        {
            builder.Append('<').Append(node.Tag);
            foreach (var attribute in node.Attributes)
            {
                builder.Append(' ').Append(attribute.Key).Append("=\"").Append(Escape(attribute.Value, true)).Append('"');
            }
            if (node.Children.Count == 0 && string.IsNullOrEmpty(node.Content))
            {
                builder.Append(" />");
                return;
            }
            builder.Append('>').Append(Escape(node.Content, false));
            foreach (Node child in node.Children)
            {
                Write(child, builder);
            }
            builder.Append("</").Append(node.Tag).Append('>');
        }

        private static string Escape(string text, bool attribute)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var builder = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '&': builder.Append("&amp;"); break;
                    case '<': builder.Append("&lt;"); break;
                    case '>': builder.Append("&gt;"); break;
                    case '"' when attribute: builder.Append("&quot;"); break;
                    default: builder.Append(c); break;
                }
            }
            return builder.ToString();
        }

        #endregion
    }
}
