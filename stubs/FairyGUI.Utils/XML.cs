// Stand-in for FairyGUI's XML reader, over System.Xml.Linq.
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace FairyGUI.Utils
{
    public class XML
    {
        private readonly XElement element;

        public XML(string text) : this(XElement.Parse(text))
        {
        }

        private XML(XElement element)
        {
            this.element = element;
        }

        public string name
        {
            get { return element.Name.LocalName; }
        }

        public string GetAttribute(string attrName)
        {
            var attribute = element.Attribute(attrName);
            return attribute == null ? null : attribute.Value;
        }

        public float GetAttributeFloat(string attrName, float defValue)
        {
            var value = GetAttribute(attrName);
            return value == null ? defValue : float.Parse(value, CultureInfo.InvariantCulture);
        }

        public IEnumerable<XML> Elements()
        {
            foreach (var child in element.Elements())
                yield return new XML(child);
        }
    }
}
