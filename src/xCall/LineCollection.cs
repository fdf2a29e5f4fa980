/*
 * Keeps one shared, observable list of Line objects and merges XML nodes into it, matching each
 * node to a line by its hexadecimal id or adding a new line.
 */
using System;
using System.Xml;
using System.Windows;
using System.Collections.ObjectModel;


namespace xCall
{
    public class LineCollection : ObservableCollection<Line>
    {
        /// <summary>
        /// The private constructor makes this the only instance.
        /// </summary>
        private static readonly LineCollection instance = new LineCollection();

        private LineCollection()
        {
        }

        public static LineCollection Instance
        {
            get
            {
                return instance;
            }
        }

        public delegate void ReadXMLDelegate(System.Xml.XmlNode node);

        public static Line ReadXML(System.Xml.XmlNode node)
        {
            XmlAttributeCollection attributes = node.Attributes;
            XmlAttribute attribute = (XmlAttribute) attributes.GetNamedItem("id");
            bool found = false;
            Line line = null;
            foreach (Line l in instance)
            {
                // The id is parsed as base 16, so "1A" matches Id 26; a missing or non-hex id
                // throws.
                if (l.Id == Convert.ToUInt32(attribute.Value, 16))
                {
                    // If ReadXML returns false, the method returns null, but the line still counts
                    // as found, so no duplicate is added.
                    if (l.ReadXML(node))
                        line = l;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                Line l = new Line(Convert.ToUInt32(attribute.Value, 16));
                l.ReadXML(node);
                attribute = (XmlAttribute) attributes.GetNamedItem("name");
                instance.Add(l);
                line = l;
            }
            return line;
        }
    }
}
