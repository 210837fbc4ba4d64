/*
 * Passes a fixed list of page elements to a WPF document writer. GetPage lays out the requested
 * page at the current PageSize on each call, and PageCount is the list's length. PageSize can be
 * changed after construction, and later GetPage calls use the new size.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;

namespace ZendaRen.SpravkaBK.Reporting
{
    /// <summary>
    /// Hands the pages to a document writer, each laid out at the paginator's page size.
    /// </summary>
    public class DeclarationPaginator : DocumentPaginator
    {
        private readonly List<PageVisual> _pages;
        private Size _pageSize;

        public DeclarationPaginator(double width, double height, List<PageVisual> pages)
        {
            _pageSize = new Size(width, height);
            _pages = pages;
        }

        /// <summary>
        /// pageNumber is zero-based, so 0 is the first page, and an index outside the list throws
        /// from the List indexer. Measure and Arrange lay the element out before it is wrapped, and
        /// the bleed and content boxes both cover the whole page.
        /// </summary>
        public override DocumentPage GetPage(int pageNumber)
        {
            var page = _pages[pageNumber];
            page.Measure(_pageSize);
            page.Arrange(new Rect(_pageSize));
            return new DocumentPage(page, _pageSize, new Rect(_pageSize), new Rect(_pageSize));
        }

        /// <summary>
        /// Always true, because the list holds every page before the paginator is made.
        /// </summary>
        public override bool IsPageCountValid
        {
            get { return true; }
        }

        public override int PageCount
        {
            get { return _pages.Count; }
        }

        public override Size PageSize
        {
            get { return _pageSize; }
            set { _pageSize = value; }
        }

        public override IDocumentPaginatorSource Source
        {
            get { return null; }
        }
    }
}
