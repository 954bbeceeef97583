using System;
using System.Xml.Serialization;

namespace FenriTix.Common
{
    /// <summary>
    /// One VIObject_Data fragment of an event's metadata text: its time stamp and the object
    /// instances seen at that time.
    /// </summary>
    [XmlRoot("VIObject_Data", Namespace = "http://www.aspectusvi.com/XML_Object_Data")]
    public class VIObject_Data
    {
        public DateTime TimeStamp { get; set; }
        public uint MilliSeconds { get; set; }

        [XmlElement("VIObject_Instance")]
        public VIObjectInstance[] VIObject_Instance { get; set; }
    }

    /// <summary>
    /// One object of a fragment: its box, id, colour and the path it has taken.
    /// </summary>
    public class VIObjectInstance
    {
        public VIObjectBox Bounding_Box { get; set; }
        public ulong ID { get; set; }
        public uint ColorARGB { get; set; }
        public WSManager42.ViGateway.Point[] HistoryPath { get; set; }
    }

    /// <summary>
    /// The edges of an object's box.
    /// </summary>
    public class VIObjectBox
    {
        public double Top { get; set; }
        public double Bottom { get; set; }
        public double Left { get; set; }
        public double Right { get; set; }
    }
}
