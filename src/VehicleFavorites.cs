/*
 * Holds favourite titles, which XmlSerializer writes as an ArrayOfString root of string elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace P3DAircraftSelector
{
    [XmlRoot(ElementName = "ArrayOfString")]
    public class VehicleFavorites
    {
        [XmlElement(ElementName = "string")]
        public List<string> titles = new List<string>();
    }

   
}
