// Stand-in for the agsXMPP library, which no package registry serves: the element tree that
// stanzas are read into and written back from, built on System.Xml.

using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;
using agsXMPP.protocol.client;
using agsXMPP.protocol.iq.auth;

namespace agsXMPP.Xml.Dom
{
    public enum NodeType
    {
        Element,
        Text
    }

    /// <summary>
    /// A node of a stanza: an element or a piece of text.
    /// </summary>
    public abstract class Node
    {
        private readonly List<Node> myChildNodes = new List<Node>();

        public abstract NodeType NodeType { get; }

        public List<Node> ChildNodes
        {
            get { return myChildNodes; }
        }

        public virtual string Value { get; set; }
    }

    public class Text : Node
    {
        public Text(string value)
        {
            Value = value;
        }

        public override NodeType NodeType
        {
            get { return NodeType.Text; }
        }
    }

    /// <summary>
    /// An element with its prefix, namespace, attributes (namespace declarations among them) and
    /// children. A null Namespace means the element takes its parent's default namespace.
    /// </summary>
    public class Element : Node
    {
        private readonly List<KeyValuePair<string, string>> myAttributes = new List<KeyValuePair<string, string>>();

        public Element()
        {
        }

        public Element(string tagName)
        {
            TagName = tagName;
        }

        public Element(string tagName, string ns)
        {
            TagName = tagName;
            Namespace = ns;
        }

        public string TagName { get; set; }
        public string Prefix { get; set; }
        public string Namespace { get; set; }

        public override NodeType NodeType
        {
            get { return NodeType.Element; }
        }

        /// <summary>
        /// The text of the element and its descendants; setting it replaces the children with
        /// that text.
        /// </summary>
        public override string Value
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                foreach (Node n in ChildNodes)
                {
                    sb.Append(n.Value);
                }
                return sb.ToString();
            }
            set
            {
                ChildNodes.Clear();
                if (value != null)
                {
                    ChildNodes.Add(new Text(value));
                }
            }
        }

        /// <summary>
        /// The first child that is an element, or null.
        /// </summary>
        public Element FirstChild
        {
            get
            {
                foreach (Node n in ChildNodes)
                {
                    if (n is Element) return (Element)n;
                }
                return null;
            }
        }

        /// <summary>
        /// Replaces the children with the elements and text of an XML fragment, read in this
        /// element's default namespace.
        /// </summary>
        public string InnerXml
        {
            set
            {
                string ns = string.IsNullOrEmpty(Prefix) ? Namespace ?? "" : "";
                XmlDocument doc = new XmlDocument();
                doc.LoadXml("<x xmlns=\"" + SecurityElement.Escape(ns) + "\">" + value + "</x>");
                ChildNodes.Clear();
                foreach (XmlNode n in doc.DocumentElement.ChildNodes)
                {
                    AddChild(FromXml(n));
                }
            }
        }

        public string GetAttribute(string name)
        {
            foreach (KeyValuePair<string, string> a in myAttributes)
            {
                if (a.Key == name) return a.Value;
            }
            return null;
        }

        /// <summary>
        /// Sets an attribute in place, or removes it when the value is null.
        /// </summary>
        public void SetAttribute(string name, string value)
        {
            int i = myAttributes.FindIndex(a => a.Key == name);
            if (value == null)
            {
                if (i >= 0) myAttributes.RemoveAt(i);
            }
            else if (i >= 0)
            {
                myAttributes[i] = new KeyValuePair<string, string>(name, value);
            }
            else
            {
                myAttributes.Add(new KeyValuePair<string, string>(name, value));
            }
        }

        /// <summary>
        /// Adds a child; a null is ignored.
        /// </summary>
        public void AddChild(Node node)
        {
            if (node != null) ChildNodes.Add(node);
        }

        /// <summary>
        /// The first descendant element with this tag name, depth first, or null.
        /// </summary>
        public Element SelectSingleElement(string tagName)
        {
            foreach (Node n in ChildNodes)
            {
                Element e = n as Element;
                if (e == null) continue;
                if (e.TagName == tagName) return e;
                e = e.SelectSingleElement(tagName);
                if (e != null) return e;
            }
            return null;
        }

        protected T GetTag<T>(string tagName) where T : Element
        {
            foreach (Node n in ChildNodes)
            {
                Element e = n as Element;
                if (e != null && e.TagName == tagName) return e as T;
            }
            return null;
        }

        /// <summary>
        /// Removes the children with this tag name, then adds the new one unless it is null.
        /// </summary>
        protected void SetTag(string tagName, Element value)
        {
            ChildNodes.RemoveAll(n => n is Element && ((Element)n).TagName == tagName);
            AddChild(value);
        }

        /// <summary>
        /// The element as XML, declaring each namespace where it is not yet in scope.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, new Dictionary<string, string>());
            return sb.ToString();
        }

        private void Write(StringBuilder sb, Dictionary<string, string> scope)
        {
            Dictionary<string, string> inner = new Dictionary<string, string>(scope);
            string name = string.IsNullOrEmpty(Prefix) ? TagName : Prefix + ":" + TagName;
            sb.Append('<').Append(name);
            foreach (KeyValuePair<string, string> a in myAttributes)
            {
                if (a.Key == "xmlns") inner[""] = a.Value;
                else if (a.Key.StartsWith("xmlns:")) inner[a.Key.Substring(6)] = a.Value;
                sb.Append(' ').Append(a.Key).Append("=\"").Append(SecurityElement.Escape(a.Value)).Append('"');
            }

            string prefix = Prefix ?? "";
            string declared;
            if (Namespace != null && (inner.TryGetValue(prefix, out declared) ? declared != Namespace : Namespace != ""))
            {
                sb.Append(prefix == "" ? " xmlns" : " xmlns:" + prefix).Append("=\"").Append(SecurityElement.Escape(Namespace)).Append('"');
                inner[prefix] = Namespace;
            }

            if (ChildNodes.Count == 0)
            {
                sb.Append("/>");
                return;
            }
            sb.Append('>');
            foreach (Node n in ChildNodes)
            {
                if (n is Element) ((Element)n).Write(sb, inner);
                else sb.Append(SecurityElement.Escape(n.Value));
            }
            sb.Append("</").Append(name).Append('>');
        }

        /// <summary>
        /// Copies a System.Xml node into the tree: stanzas and the auth query get their own types,
        /// text stays text, and anything else (comments, whitespace) is dropped.
        /// </summary>
        internal static Node FromXml(XmlNode node)
        {
            XmlElement x = node as XmlElement;
            if (x == null)
            {
                return node is XmlCharacterData && !(node is XmlComment) ? new Text(node.Value) : null;
            }

            Element el;
            if (x.NamespaceURI == "jabber:client" && x.LocalName == "message") el = new Message();
            else if (x.NamespaceURI == "jabber:client" && x.LocalName == "iq") el = new IQ();
            else if (x.NamespaceURI == "jabber:client" && x.LocalName == "presence") el = new Presence();
            else if (x.NamespaceURI == "jabber:iq:auth" && x.LocalName == "query") el = new Auth();
            else el = new Element();

            el.TagName = x.LocalName;
            el.Prefix = x.Prefix;
            el.Namespace = x.NamespaceURI;
            foreach (XmlAttribute a in x.Attributes)
            {
                el.SetAttribute(a.Name, a.Value);
            }
            foreach (XmlNode child in x.ChildNodes)
            {
                el.AddChild(FromXml(child));
            }
            return el;
        }
    }
}
