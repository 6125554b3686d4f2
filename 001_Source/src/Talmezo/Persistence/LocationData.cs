using System;
using System.Xml;

namespace Talmezo.Persistence
{
    /// <summary>
    /// A start point, end point and map name, written as the from, to and map attributes of a
    /// locationProp element.
    /// </summary>
    public class LocationData : ICloneable
    {
        public LocationData(string startPoint = "", string endPoint = "", string mapName = "")
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
            MapName = mapName;
        }

        #region "Public Properties"

        /// <summary>
        /// The sbid (or relative location) the location starts from
        /// </summary>
        public virtual string StartPoint { get; set; }

        /// <summary>
        /// The sbid (or relative location) the location ends at
        /// </summary>
        public virtual string EndPoint { get; set; }

        /// <summary>
        /// The name of the lesson map the location refers to
        /// </summary>
        public virtual string MapName { get; set; }

        #endregion

        /// <summary>
        /// returns a new LocationData from the attributes of a locationProp element
        /// </summary>
        public static LocationData FromXml(XmlElement value)
        {
            // GetAttribute returns an empty string for a missing attribute. The "to" and "map"
            // attributes, which ToXml omits when empty, therefore read back as "", matching the
            // constructor defaults.
            return new LocationData(value.GetAttribute("from"), value.GetAttribute("to"), value.GetAttribute("map"));
        }

        public virtual object Clone()
        {
            // All three members are immutable strings, so the copy shares nothing that can change.
            return new LocationData(StartPoint, EndPoint, MapName);
        }
    }
}
