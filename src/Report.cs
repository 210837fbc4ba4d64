using System.Collections.Generic;
using System.Xml;

namespace Reporting
{
    /// <summary>
    /// One statement of a package: the package's shared attributes and the statement's own
    /// fields by name, and its parts in file order.
    /// </summary>
    public class Report
    {
        public Dictionary<string, string> Attributes { get; private set; }

        /// <summary>
        /// The statement's own fields as a part titled "Справка", then each part in file order.
        /// </summary>
        public List<ReportPart> Parts { get; private set; }

        public Report()
        {
            Attributes = new Dictionary<string, string>();
            Parts = new List<ReportPart>();
        }

        /// <summary>
        /// Reads a root whose "Атрибут" children are the package's attributes, followed by one
        /// "Справка". Inside it an "Атрибут" with child "Атрибут" elements is a part and any other
        /// is a field; a missing "Значение" reads "".
        /// </summary>
        public void LoadFromXml(string xml)
        {
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);

            Attributes = new Dictionary<string, string>();
            Parts = new List<ReportPart> { new ReportPart("Справка") };

            foreach (XmlElement attribute in doc.DocumentElement.SelectNodes("Атрибут"))
                Attributes[attribute.GetAttribute("Имя")] = attribute.GetAttribute("Значение");

            foreach (XmlElement attribute in doc.DocumentElement.SelectNodes("Справка/Атрибут"))
            {
                var fields = attribute.SelectNodes(".//Атрибут[not(Атрибут)]");
                if (fields.Count == 0)
                {
                    var row = Row(attribute);
                    Attributes[row.Key] = row.Value;
                    Parts[0].Rows.Add(row);
                    continue;
                }

                var part = new ReportPart(attribute.GetAttribute("Имя"));
                foreach (XmlElement field in fields)
                    part.Rows.Add(Row(field));
                Parts.Add(part);
            }
        }

        private static KeyValuePair<string, string> Row(XmlElement field)
        {
            return new KeyValuePair<string, string>(field.GetAttribute("Имя"), field.GetAttribute("Значение"));
        }
    }
}
