// Stand-in for the agsXMPP library, which no package registry serves: the stanzas and protocol
// elements that the broker and the client library use.

using System;
using agsXMPP.Xml.Dom;

namespace agsXMPP.protocol
{
    /// <summary>
    /// What message, iq and presence share: the jabber:client namespace, to, from and id.
    /// </summary>
    public class Stanza : Element
    {
        public Stanza(string tagName)
            : base(tagName, "jabber:client")
        {
        }

        public Jid To
        {
            get { return ToJid(GetAttribute("to")); }
            set { SetAttribute("to", value == null ? null : value.ToString()); }
        }

        public Jid From
        {
            get { return ToJid(GetAttribute("from")); }
            set { SetAttribute("from", value == null ? null : value.ToString()); }
        }

        public string Id
        {
            get { return GetAttribute("id"); }
            set { SetAttribute("id", value); }
        }

        /// <summary>
        /// Swaps to and from, to answer the stanza.
        /// </summary>
        public void SwitchDirection()
        {
            string to = GetAttribute("to");
            SetAttribute("to", GetAttribute("from"));
            SetAttribute("from", to);
        }

        private static Jid ToJid(string jid)
        {
            return jid == null ? null : new Jid(jid);
        }
    }
}

namespace agsXMPP.protocol.client
{
    public enum IqType
    {
        get,
        set,
        result,
        error
    }

    public enum ErrorCode
    {
        NotAuthorized = 401,
        RemoteServerError = 502
    }

    public enum ErrorType
    {
        cancel
    }

    public class Message : Stanza
    {
        public Message()
            : base("message")
        {
        }

        public Message(Jid to, Jid from, string body)
            : this()
        {
            To = to;
            From = from;
            Element b = new Element("body");
            b.Value = body;
            AddChild(b);
        }
    }

    public class Presence : Stanza
    {
        public Presence()
            : base("presence")
        {
        }
    }

    public class IQ : Stanza
    {
        public IQ()
            : base("iq")
        {
        }

        public IQ(IqType type)
            : this()
        {
            Type = type;
        }

        public IQ(IqType type, Jid from, Jid to)
            : this(type)
        {
            From = from;
            To = to;
        }

        public IqType Type
        {
            get { return (IqType)Enum.Parse(typeof(IqType), GetAttribute("type")); }
            set { SetAttribute("type", value.ToString()); }
        }

        /// <summary>
        /// The query child; setting null removes it.
        /// </summary>
        public Element Query
        {
            get { return GetTag<Element>("query"); }
            set { SetTag("query", value); }
        }

        /// <summary>
        /// The error child, created when there is none.
        /// </summary>
        public Error Error
        {
            get
            {
                Error error = GetTag<Error>("error");
                if (error == null)
                {
                    error = new Error();
                    SetTag("error", error);
                }
                return error;
            }
            set { SetTag("error", value); }
        }
    }

    /// <summary>
    /// A stanza error, with the legacy numeric code and the error type as attributes.
    /// </summary>
    public class Error : Element
    {
        public Error()
            : base("error")
        {
        }

        public Error(ErrorCode code)
            : this()
        {
            Code = code;
        }

        public Error(ErrorType type)
            : this()
        {
            SetAttribute("type", type.ToString());
        }

        public ErrorCode Code
        {
            set { SetAttribute("code", ((int)value).ToString()); }
        }
    }
}

namespace agsXMPP.protocol.iq.auth
{
    /// <summary>
    /// The jabber:iq:auth query of a login.
    /// </summary>
    public class Auth : Element
    {
        public Auth()
            : base("query", "jabber:iq:auth")
        {
        }

        public string Username
        {
            get
            {
                Element user = SelectSingleElement("username");
                return user == null ? null : user.Value;
            }
        }
    }
}

namespace agsXMPP.protocol.iq.roster
{
    public enum SubscriptionType
    {
        both
    }

    public class RosterItem : Element
    {
        public RosterItem()
            : base("item", "jabber:iq:roster")
        {
        }

        public string Name
        {
            set { SetAttribute("name", value); }
        }

        public SubscriptionType Subscription
        {
            set { SetAttribute("subscription", value.ToString()); }
        }

        public Jid Jid
        {
            set { SetAttribute("jid", value.ToString()); }
        }

        public void AddGroup(string group)
        {
            Element g = new Element("group");
            g.Value = group;
            AddChild(g);
        }
    }
}

namespace agsXMPP.protocol.extensions.pubsub
{
    public enum SubscriptionState
    {
        subscribed
    }

    /// <summary>
    /// An iq holding a pubsub element.
    /// </summary>
    public class PubSubIq : client.IQ
    {
        public PubSubIq()
        {
            AddChild(new PubSub());
        }

        public PubSub PubSub
        {
            get { return GetTag<PubSub>("pubsub"); }
        }
    }

    public class PubSub : Element
    {
        public PubSub()
            : base("pubsub", "http://jabber.org/protocol/pubsub")
        {
        }

        public Subscriptions Subscriptions
        {
            get { return GetTag<Subscriptions>("subscriptions"); }
            set { SetTag("subscriptions", value); }
        }

        public Subscribe Subscribe
        {
            set { SetTag("subscribe", value); }
        }
    }

    public class Subscriptions : Element
    {
        public Subscriptions()
            : base("subscriptions")
        {
        }

        public Subscription AddSubscription()
        {
            Subscription sub = new Subscription();
            AddChild(sub);
            return sub;
        }
    }

    public class Subscription : Element
    {
        public Subscription()
            : base("subscription")
        {
        }

        public string Node
        {
            set { SetAttribute("node", value); }
        }

        public SubscriptionState SubscriptionState
        {
            set { SetAttribute("subscription", value.ToString()); }
        }
    }

    public class Subscribe : Element
    {
        public Subscribe(string node, Jid jid)
            : base("subscribe")
        {
            SetAttribute("node", node);
            SetAttribute("jid", jid.ToString());
        }
    }
}
