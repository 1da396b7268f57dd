// Stand-in for the agsXMPP library, which no package registry serves: only the members that the
// broker and the client library call, written for this project.

namespace agsXMPP
{
    /// <summary>
    /// An XMPP address of the form user@server/resource, kept as the text it was made from.
    /// </summary>
    public class Jid
    {
        private readonly string myJid;

        public Jid(string jid)
        {
            myJid = jid;
        }

        /// <summary>
        /// The part before the @, or null when there is none.
        /// </summary>
        public string User
        {
            get
            {
                int at = myJid.IndexOf('@');
                return at < 0 ? null : myJid.Substring(0, at);
            }
        }

        public override string ToString()
        {
            return myJid;
        }
    }
}
