/*
 * A named person region as fractions of image size; Width and Height serialize as W and H.
 */
using System.Xml.Serialization;

namespace Nordetia.Core.Services.Import
{
    public class PersonData
    {
        public string Name;
        public double X;
        public double Y;
        [XmlElement("W")]
        public double Width;
        [XmlElement("H")]
        public double Height;
    }


}
