using System.Collections.Generic;

namespace Reporting
{
    /// <summary>
    /// A titled part of a statement; each row is a field's name and value.
    /// </summary>
    public class ReportPart
    {
        public string Title { get; private set; }

        public List<KeyValuePair<string, string>> Rows { get; private set; }

        public ReportPart(string title)
        {
            Title = title;
            Rows = new List<KeyValuePair<string, string>>();
        }
    }
}
