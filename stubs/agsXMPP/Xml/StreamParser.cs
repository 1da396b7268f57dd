// Stand-in for the agsXMPP library, which no package registry serves: the parser that turns the
// bytes of an XMPP stream into the stream header, each stanza and the stream end.

using System.Text;
using System.Xml;
using agsXMPP.Xml.Dom;

namespace agsXMPP.Xml
{
    public delegate void StreamHandler(object sender, Node e);

    /// <summary>
    /// Takes the bytes of a stream in pieces as they are read. Text is kept until a stanza is
    /// complete; each stanza is then read with System.Xml inside the stream header, so the
    /// header's namespaces apply to it.
    /// </summary>
    public class StreamParser
    {
        private readonly Decoder myDecoder = Encoding.UTF8.GetDecoder();
        private readonly StringBuilder myText = new StringBuilder();
        private string myHeader;
        private string myHeaderName;

        public event StreamHandler OnStreamStart;
        public event StreamHandler OnStreamEnd;
        public event StreamHandler OnStreamElement;

        public void Push(byte[] buffer, int offset, int length)
        {
            char[] chars = new char[myDecoder.GetCharCount(buffer, offset, length)];
            myDecoder.GetChars(buffer, offset, length, chars, 0);
            myText.Append(chars);

            string text = myText.ToString();
            int pos = 0, done = 0, depth = 0, start = 0, open;
            while ((open = text.IndexOf('<', pos)) >= 0)
            {
                int close = TagEnd(text, open);
                if (close < 0) break;
                string tag = text.Substring(open, close + 1 - open);
                pos = close + 1;

                if (tag.StartsWith("<?") || tag.StartsWith("<!"))
                {
                    if (depth == 0) done = pos;
                }
                else if (myHeader == null)
                {
                    // The header comes without its end tag; it is kept to read stanzas in.
                    myHeader = tag;
                    myHeaderName = tag.Substring(1).Split(' ', '\t', '\r', '\n', '>', '/')[0];
                    done = pos;
                    Raise(OnStreamStart, Read(""));
                }
                else if (tag.StartsWith("</"))
                {
                    if (depth == 0)
                    {
                        done = pos;
                        Raise(OnStreamEnd, null);
                    }
                    else if (--depth == 0)
                    {
                        done = pos;
                        Raise(OnStreamElement, Read(text.Substring(start, pos - start)));
                    }
                }
                else
                {
                    if (depth == 0) start = open;
                    if (!tag.EndsWith("/>")) depth++;
                    else if (depth == 0)
                    {
                        done = pos;
                        Raise(OnStreamElement, Read(tag));
                    }
                }
            }
            myText.Remove(0, done);
        }

        /// <summary>
        /// The index of the '>' that ends the tag opened at open, skipping quoted attribute
        /// values and CDATA sections; -1 while the tag is not complete.
        /// </summary>
        private static int TagEnd(string text, int open)
        {
            if (string.CompareOrdinal(text, open, "<![CDATA[", 0, 9) == 0)
            {
                int end = text.IndexOf("]]>", open);
                return end < 0 ? -1 : end + 2;
            }
            char quote = '\0';
            for (int i = open + 1; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0';
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                }
                else if (c == '>')
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads a stanza inside the stream header; an empty stanza gives the header itself.
        /// </summary>
        private Node Read(string stanza)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(myHeader + stanza + "</" + myHeaderName + ">");
            return Element.FromXml(stanza == "" ? doc.DocumentElement : doc.DocumentElement.FirstChild);
        }

        private void Raise(StreamHandler handler, Node node)
        {
            if (handler != null) handler(this, node);
        }
    }
}
