/*
 * Lists the person race codes; each XmlEnum attribute makes XmlSerializer write a member as the
 * same single letter as its name.
 */
using System;
using System.Xml.Serialization;

namespace gov.compass.broker.client.Messages {

    [Serializable()]
    public enum PersonRaceCode {
        [XmlEnum("U")]
        U,

        [XmlEnum("A")]
        A,

        [XmlEnum("I")]
        I,

        [XmlEnum("W")]
        W,

        [XmlEnum("B")]
        B
    }

}
