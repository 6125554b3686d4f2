using System;
using System.Drawing;
using System.Linq;

namespace Talmezo.Persistence
{
    public class ColorData : ICloneable
    {
        #region "Public Properties"

        /// <summary>
        /// The color that this property represents
        /// </summary>
        public virtual Color Color { get; set; }

        #endregion

        #region "Contructors"

        /// <summary>
        /// No Argument Constructor sets the ColorData to transparent black
        /// </summary>
        public ColorData()
        { }

        /// <summary>
        /// Creates a new instance of a ColorData from the argb value
        /// </summary>
        public ColorData(Int32 argb)
        {
            Color = Color.FromArgb(argb);
        }

        /// <summary>
        /// Creates a new instance of a ColorData from the color struct
        /// </summary>
        public ColorData(System.Drawing.Color color)
        {
            Color = color;
        }

        /// <summary>
        /// Accepts a hexadecimal argb string with an optional leading "#" and returns a ColorData object
        /// </summary>
        public ColorData(String htmlString)
        {
            try
            {
                if (htmlString.StartsWith("#"))
                    htmlString = htmlString.Substring(1);

                // Base-16 Convert.ToInt32 accepts eight digits above 7FFFFFFF as negative values,
                // so "FFFF0000" round-trips. Six digits leave alpha at 0, fully transparent.
                this.Color = Color.FromArgb(Convert.ToInt32(htmlString, 16));
            }
            catch
            {
                // Null, non-hex or overlong input falls back to ARGB 0 instead of throwing.
                Color = Color.FromArgb(0);
            }
        }

        #endregion

        #region "From"

        /// <summary>
        /// Accepts a  argb value and returns a ColorData object
        /// </summary>
        public static ColorData FromARGB(Int32 value)
        {
            return new ColorData(value);
        }

        /// <summary>
        /// Accepts a Color Value and returns a ColorData object
        /// </summary>
        public static ColorData FromColor(System.Drawing.Color value)
        {
            return new ColorData(value);
        }

        /// <summary>
        /// Accepts a hexadecimal argb string with an optional leading "#" and returns a ColorData object
        /// </summary>
        public static ColorData FromString(String value)
        {
            return new ColorData(value);
        }

        /// <summary>
        /// Accepts a xml element that contains a "value" attribute with a hexadecimal argb string and returns a ColorData object
        /// </summary>
        public static ColorData FromXml(System.Xml.XmlElement value)
        {
            try
            {
                // This constructor never throws, so the catch only covers a null element.
                return new ColorData(value.GetAttribute("value"));
            }
            catch
            {
                // This leaves Color as default(Color), whose ARGB is 0 but which Color.Equals
                // treats as unequal to Color.FromArgb(0).
                return new ColorData();
            }
        }

        #endregion

        #region "Properties"

        /// <summary>
        /// returns a string representing the color as "#" followed by its argb value in hexadecimal
        /// </summary>
        public virtual String HTMLString
        {
            get
            {
                // ToArgb is signed, so any alpha of 0x80 or more prints all eight digits in two's
                // complement, e.g. opaque red gives "#FFFF0000". X6 only pads, so alpha 0 yields
                // six digits, which parse back with alpha 0.
                return "#" + this.Color.ToArgb().ToString("X6");
            }
        }

        #endregion

        #region "Clone"

        /// <summary>
        /// Creates a copy of the current ColorData Object
        /// </summary>
        public virtual Object Clone()
        {
            return new ColorData(this.Color);
        }

        #endregion
    }

}
