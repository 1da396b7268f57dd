/*
 * Carries one message for the engine's queue, with its sender and receiver system names. Both
 * names are stored in lowercase, so comparisons by system name ignore case. A null name stays
 * null, and the message text is kept exactly as given.
 */
using System;

namespace gov.compass.broker
{
    internal class TransportMessage
    {
        private string myFromSystemName;
        public string FromSystemName
        {
            get { return myFromSystemName; }
            set
            {
                // Null is stored as is, because calling ToLower on null would throw.
                if (value != null)
                {
                    myFromSystemName = value.ToLower();
                }
                else
                {
                    myFromSystemName = value;
                }
            }
        }

        private string myToSystemName;
        public string ToSystemName
        {
            get { return myToSystemName; }
            set
            {
                if (value != null)
                {
                    myToSystemName = value.ToLower();
                }
                else
                {
                    myToSystemName = value;
                }
            }
        }

        private string myMessage;
        public string Message
        {
            get { return myMessage; }
            set { myMessage = value; }
        }

    }
}
