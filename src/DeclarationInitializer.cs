using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Xml;
using Reporting;

namespace ZendaRen.SpravkaBK.Reporting
{
    /// <summary>
    /// Builds all pages of a statement as soon as it is set: each part starts a new page, and a
    /// row that does not fit the page's body starts another page of the same part.
    /// </summary>
    public class DeclarationInitializer
    {
        private readonly Size _pageSize;
        private readonly Thickness _padding;
        private Report _declaration;

        public DeclarationInitializer(Size pageSize, Thickness padding)
        {
            _pageSize = pageSize;
            _padding = padding;
            PrintAddress = true;
        }

        /// <summary>
        /// When false, the field "Адрес" is left out of the pages.
        /// </summary>
        public bool PrintAddress { get; set; }

        public int PagesCount { get; private set; }

        public event EventHandler<DeclarationCreatedEventArgs> DeclarationCreated;

        /// <summary>
        /// A fault while building is reported here and not thrown.
        /// </summary>
        public event EventHandler<ErrorEventArgs> Error;

        /// <summary>
        /// Setting a statement builds its pages and raises DeclarationCreated; null builds nothing.
        /// </summary>
        public Report Declaration
        {
            get { return _declaration; }
            set
            {
                _declaration = value;
                if (_declaration == null)
                    return;

                List<PageVisual> pages;
                try
                {
                    pages = CreatePages(_declaration);
                }
                catch (Exception e)
                {
                    if (Error != null)
                        Error(this, new ErrorEventArgs(e));
                    return;
                }

                PagesCount = pages.Count;
                if (DeclarationCreated != null)
                    DeclarationCreated(this, new DeclarationCreatedEventArgs(pages));
            }
        }

        private List<PageVisual> CreatePages(Report declaration)
        {
            // A missing or unreadable time mark throws, and the caller reports it.
            var timeMark = XmlConvert.ToDateTime(declaration.Attributes["ОтметкаВремени"], XmlDateTimeSerializationMode.RoundtripKind);
            string passportNumber;
            string otherDocumentNumber;
            declaration.Attributes.TryGetValue("Паспорт", out passportNumber);
            declaration.Attributes.TryGetValue("ДругойДокумент", out otherDocumentNumber);

            var pages = new List<PageVisual>();
            for (var i = 0; i < declaration.Parts.Count; i++)
            {
                var part = declaration.Parts[i];
                var pageNumberAtPart = 0;
                Func<PageVisual> newPage = () =>
                {
                    var created = new PageVisual(_pageSize, _padding, part.Title)
                    {
                        PageNumber = pages.Count + 1,
                        PartNumber = i + 1,
                        PageNumberAtPart = ++pageNumberAtPart,
                        TimeMark = timeMark,
                        PassportNumber = passportNumber,
                        OtherDocumentNumber = otherDocumentNumber
                    };
                    pages.Add(created);
                    return created;
                };

                var page = newPage();
                foreach (var row in part.Rows.Where(x => PrintAddress || x.Key != "Адрес"))
                {
                    if (!page.AddRow(row.Key, row.Value))
                    {
                        page = newPage();
                        page.AddRow(row.Key, row.Value);
                    }
                }
            }
            return pages;
        }
    }
}
