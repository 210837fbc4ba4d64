/*
 * A WPF control that turns a package of statements (Report objects) into A4 page visuals, shows
 * one page at a time, and prints them or saves them as images. LoadFromXml splits the XML into one
 * Report per Справка and stores them in Declarations. Choosing SelectedDeclarationIndex, or
 * changing PrintAddress, builds a new DeclarationInitializer and passes the chosen Report to it
 * through ReportData. Its DeclarationCreated handler stores the built pages in _internalPages and
 * puts the current one into _pages, the control's visual children. Page and scale changes swap
 * that child. The Print methods clone the built pages and send them either to an XPS writer
 * through DeclarationPaginator or to PNG, TIFF and .info files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Printing;
using System.Windows.Xps;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using System.Xml.XPath;
using Reporting;

namespace ZendaRen.SpravkaBK.Reporting
{
    public class DeclarationControl : Control
    {
        /// <summary>
        /// The default of -1 means no page has been chosen yet; the constructor sets 1, so the
        /// change callback runs once the control exists.
        /// </summary>
        public static DependencyProperty CurrentPageNumberProperty = DependencyProperty.Register(
            "CurrentPageNumber",
            typeof(int),
            typeof(DeclarationControl),
            new FrameworkPropertyMetadata(-1, OnCurrentPageNumberChanged));

        /// <summary>
        /// Multiplies the A4 page size for the control's own size and for each page's Scale; the
        /// default is 1.0.
        /// </summary>
        public static DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale",
            typeof(double),
            typeof(DeclarationControl),
            new FrameworkPropertyMetadata(1.0, OnScaleChanged));

        /// <summary>
        /// Any change discards the built pages and rebuilds the initializer with the new value, so
        /// the current ReportData is laid out again.
        /// </summary>
        public static DependencyProperty PrintAddressProperty = DependencyProperty.Register(
            "PrintAddress",
            typeof(bool),
            typeof(DeclarationControl),
            new FrameworkPropertyMetadata(false, OnPrintAddressChanged));

        private static readonly DependencyProperty DrawWatermarkProperty = DependencyProperty.Register(
            "DrawWatermark",
            typeof(bool),
            typeof(DeclarationControl));

        /// <summary>
        /// The visual children; measure and arrange only look at index 0, the page on display.
        /// </summary>
        private readonly UIElementCollection _pages;
        private Report _reportData;
        private DeclarationInitializer _di;
        /// <summary>
        /// All pages built for the current statement, replaced by each DeclarationCreated; page
        /// number N is at index N - 1.
        /// </summary>
        private List<PageVisual> _internalPages;

        /// <summary>
        /// Clears both page lists and builds a fresh initializer from the A4 size and Padding.
        /// Handlers are attached before Declaration is assigned, so any DeclarationCreated or Error
        /// raised during that assignment reaches this control. The constructor calls it too, to
        /// build the first initializer.
        /// </summary>
        private static void OnPrintAddressChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dc = d as DeclarationControl;
            if (dc != null)
            {
                dc._pages.Clear();
                dc._internalPages.Clear();
                dc._di = new DeclarationInitializer(new Size(dc.PageWidth, dc.PageHeight), dc.Padding);
                // In design mode the flag is not passed on, and the initializer keeps its own
                // value.
                if (!DesignerProperties.GetIsInDesignMode(d))
                    dc._di.PrintAddress = (bool) e.NewValue;
                dc._di.DeclarationCreated += dc._di_DeclarationCreated;
                dc._di.Error += _di_Error;
                dc._di.Declaration = dc.ReportData;
            }
        }

        public Brush PageNumberBrush { get; set; }

        public Brush SignBrush { get; set; }

        public Brush Ean13DigitsBrush { get; set; }

        public Brush BoxBrush { get; set; }

        /// <summary>
        /// Turns an Error event into an exception thrown from the handler, with the same message
        /// and the original error as InnerException.
        /// </summary>
        private static void _di_Error(object sender, ErrorEventArgs e)
        {
          throw new Exception(e.Error.Message, e.Error);
        }

        /// <summary>
        /// Resizes the control and rescales every built page. Example: Scale 2 gives Height ≈
        /// 1122.5 * 2 + 10 ≈ 2255 and Width ≈ 1587.4. The current page is then put back as the only
        /// child.
        /// </summary>
        private static void OnScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dc = d as DeclarationControl;
            if (dc != null)
            {
                dc.Height = dc.PageHeight * (double)e.NewValue + 10;
                dc.Width = dc.PageWidth * (double)e.NewValue;

                dc._internalPages.ForEach(x => x.Scale = (double)e.NewValue);

                // Nothing is shown unless the page number is from 1 to the page count.
                if (dc.CurrentPageNumber < 1 || dc.CurrentPageNumber > dc._internalPages.Count)
                    return;

                var page = dc._internalPages[dc.CurrentPageNumber - 1];

                // The displayed page is removed before the current one is added, so two pages are
                // never children at once.
                if (dc.Pages.Count > 0)
                {
                    var p = (PageVisual)dc.Pages[0];
                    dc.RemoveChild(p);
                    dc.Pages.Clear();
                }
                dc.AddChild(page);
            }
        }

        private static void OnCurrentPageNumberChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dc = d as DeclarationControl;
            // Page numbers start at 1; values below 1, above the page count or before any pages are
            // built show nothing.
            if (dc != null && (int)e.NewValue >= 1 && (int)e.NewValue <= dc._internalPages.Count)
            {
                var page = dc._internalPages[(int)e.NewValue - 1];

                // Same swap as in OnScaleChanged: the old child goes out and the chosen page comes
                // in.
                if (dc.Pages.Count > 0)
                {
                    var p = (PageVisual) dc.Pages[0];
                    dc.RemoveChild(p);
                    dc.Pages.Clear();
                }
                dc.AddChild(page);
            }
        }

        public bool DrawWatermark
        {
            get { return (bool)GetValue(DrawWatermarkProperty); }
            set { SetValue(DrawWatermarkProperty, value); }
        }

        /// <summary>
        /// 210 mm * 96 / 25.4 ≈ 793.7 device-independent pixels; the height below gives 297 * 96 /
        /// 25.4 ≈ 1122.5.
        /// </summary>
        public double PageWidth { get { return 210 * 96 / 25.4; } } // А4 - в 96 пересчете

        public double PageHeight { get { return 297 * 96 / 25.4; } } // А4 - в 96 пересчете

        public int CurrentPageNumber
        {
            get { return (int)GetValue(CurrentPageNumberProperty); }
            set { SetValue(CurrentPageNumberProperty, value); }
        }

        /// <summary>
        /// Counts the pages actually built, while PagesCount is taken from the initializer's own
        /// count.
        /// </summary>
        public int TotalPagesInSelectedDeclaration
        {
            get { return _internalPages.Count; }
        }

        /// <summary>
        /// A read-only property: only this class can set it, through the private setter of
        /// PagesCount.
        /// </summary>
        private static readonly DependencyPropertyKey PagesCountPropertyKey = DependencyProperty.RegisterReadOnly(
            "PagesCount",
            typeof(int),
            typeof(DeclarationControl),
            null);
        public static DependencyProperty PagesCountProperty = PagesCountPropertyKey.DependencyProperty;

        public int PagesCount
        {
            get { return (int)GetValue(PagesCountProperty); }
            private set { SetValue(PagesCountPropertyKey, value); }
        }

        public List<Report> Declarations { get; set; }

        private int _selectedDeclarationIndex = -1;
        
        /// <summary>
        /// Negative values, and the value already selected, are ignored. Any other value builds a
        /// new initializer and loads Declarations[value], so Declarations must be set and the index
        /// must be in range, or the list indexer throws.
        /// </summary>
        public int SelectedDeclarationIndex
        {
            get { return _selectedDeclarationIndex; }
            set
            {
                if (_selectedDeclarationIndex != value)
                {
                    if (value > -1)
                    {
                        _selectedDeclarationIndex = value;
                        _di = new DeclarationInitializer(new Size(PageWidth, PageHeight), Padding);
                        if (!DesignerProperties.GetIsInDesignMode(this))
                            _di.PrintAddress = PrintAddress;
                        _di.DeclarationCreated += _di_DeclarationCreated;
                        _di.Error += _di_Error;
                        ReportData = Declarations[_selectedDeclarationIndex];
                    }
                }
            }
        }

        public Report ReportData
        {
            get { return _reportData; }
            // Relies on _di being non-null, which the constructor ensures. Both page lists are
            // emptied before the new report goes to the initializer.
            set
            {
                _reportData = value;
                _pages.Clear();
                _internalPages.Clear();
                _di.Declaration = _reportData;
            }
        }

        public UIElementCollection Pages { get { return _pages; } }

        /// <summary>
        /// Valid only while CurrentPageNumber is from 1 to the page count; otherwise the list
        /// indexer throws.
        /// </summary>
        public PageVisual CurrentPage { get { return _internalPages[CurrentPageNumber - 1]; } }

        public Typeface Typeface { get; set; }

        public DateTime PrintingDate { get; set; }

        public double Scale
        {
            get { return (double)GetValue(ScaleProperty); }
            set { SetValue(ScaleProperty, value); }
        }

        public bool PrintAddress
        {
            get { return (bool)GetValue(PrintAddressProperty); }
            set { SetValue(PrintAddressProperty, value); }
        }

        /// <summary>
        /// The lists are created first because the callbacks fired below use them, and Padding is
        /// set before OnPrintAddressChanged because the initializer takes it.
        /// </summary>
        public DeclarationControl()
        {
            _internalPages = new List<PageVisual>();
            _pages = new UIElementCollection(this, this);
            FontSize = 10;
            Typeface = new Typeface("Arial");
            FontWeight = FontWeights.Bold;
            SnapsToDevicePixels = true;

            // Scale still has its default of 1 here, so this is the plain A4 size plus 10.
            Height = PageHeight * Scale + 10;
            Width = PageWidth * Scale;

            Padding = new Thickness(95, 0, 38, 0);

            // Builds the first initializer as a change of PrintAddress does, so ReportData can be
            // set before any statement is selected.
            OnPrintAddressChanged(this, new DependencyPropertyChangedEventArgs(PrintAddressProperty, PrintAddress, PrintAddress));

            // With no pages built yet the callback shows nothing; the page appears once
            // DeclarationCreated supplies pages.
            CurrentPageNumber = 1;
        }

        /// <summary>
        /// Copies the control's scale, brushes, watermark flag and statement count onto each new
        /// page, then makes them the current page set. Declarations must be non-null here, because
        /// its Count is read.
        /// </summary>
        private void _di_DeclarationCreated(object sender, DeclarationCreatedEventArgs e)
        {
            e.Pages.ForEach(x =>
                                {
                                    x.Scale = Scale;
                                    x.SignBrush = SignBrush;
                                    x.PageNumberBrush = PageNumberBrush;
                                    x.EAN13DigitsBrush = Ean13DigitsBrush;
                                    x.BoxBrush = BoxBrush;
                                    x.TotalDeclarationsInPackage = Declarations.Count;
                                    x.DrawWatermark = DrawWatermark;
                                });

            _internalPages = e.Pages;
            PagesCount = _di.PagesCount;

            // A CurrentPageNumber of -1 shows nothing. Otherwise it is clamped: with 5 pages, 0
            // becomes 1 and 8 becomes 5.
            if (CurrentPageNumber != -1 && (_internalPages != null) && _internalPages.Count > 0)
            {
                if (CurrentPageNumber < 1)
                    CurrentPageNumber = 1;
                else if (CurrentPageNumber > _internalPages.Count)
                    CurrentPageNumber = _internalPages.Count;

                // Setting CurrentPageNumber above may already have added this page through its
                // callback; AddChild then returns early on the duplicate.
                AddChild(_internalPages[CurrentPageNumber - 1]);
            }

        }

        /// <summary>
        /// Adds the page once, and only once, and registers it as a logical child of this control.
        /// </summary>
        public void AddChild(PageVisual element)
        {
            if (_pages.Contains(element))
                return;
            _pages.Add(element);
            AddLogicalChild(element);
        }

        public void RemoveChild(PageVisual element)
        {
            if (_pages.Contains(element))
            {
                _pages.Remove(element);
                RemoveVisualChild(element);
            }
        }

        #region Visual children

        /// <summary>
        /// The visual tree sees exactly the pages in _pages.
        /// </summary>
        protected override int VisualChildrenCount
        {
            get { return _pages.Count; }
        }

        protected override Visual GetVisualChild(int index)
        {
            return _pages[index];
        }

        /// <summary>
        /// Measures only the first child and takes its desired size; with no page, or a page number
        /// below 1, the size is zero.
        /// </summary>
        protected override Size MeasureOverride(Size availableSize)
        {
            Size size = new Size();
            
            if (CurrentPageNumber > 0 && Pages.Count > 0)
            {
                var child = _pages[0];
                child.Measure(availableSize);
                size = child.DesiredSize;
            }

            return size;
        }

        /// <summary>
        /// Places the shown page at the origin at its own desired size, and keeps the whole final
        /// size for the control.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (CurrentPageNumber > 0 && Pages.Count > 0)
            {
                UIElement child = _pages[0];
                child.Arrange(new Rect(new Point(0, 0), child.DesiredSize));
            }
            return finalSize;
        }
        #endregion

        #region OnRender

        /// <summary>
        /// Draws nothing itself; everything visible comes from the page child.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
        }

        #endregion

        /// <summary>
        /// Prints clones of all built pages of the current statement rather than the page objects
        /// that are on display.
        /// </summary>
        public void Print(PrintQueue printQueue, PrintTicket ticket)
        {
            var pages = new List<PageVisual>();
            _internalPages.ForEach(x => pages.Add((PageVisual)x.Clone()));
            SendToPrinter(pages, printQueue, ticket);
        }

        /// <summary>
        /// With a folder, SendToPrinter saves the pages as image files instead of writing them to
        /// the queue.
        /// </summary>
        public void Print(PrintQueue printQueue, PrintTicket ticket, string folderNameToSaveImages, string fileNamePrefix, int fileNameMainIndex)
        {
            var pages = new List<PageVisual>();
            _internalPages.ForEach(x => pages.Add((PageVisual)x.Clone()));
            SendToPrinter(pages, printQueue, ticket, folderNameToSaveImages, fileNamePrefix, fileNameMainIndex);
        }

        /// <summary>
        /// Saves image files only; no print queue is involved.
        /// </summary>
        public void Print ( string folderNameToSaveImages, string fileNamePrefix, int fileNameMainIndex )
        {
            var pages = new List<PageVisual> ();
            _internalPages.ForEach ( x => pages.Add ( (PageVisual) x.Clone () ) );
            savePagesToDirectory ( pages, folderNameToSaveImages, fileNamePrefix, fileNameMainIndex );
        }

        /// <summary>
        /// Selects each statement in turn and appends clones of its pages, so the job holds all
        /// statements' pages in package order. Afterwards the last statement stays selected.
        /// </summary>
        public void PrintAll(PrintQueue printQueue, PrintTicket printTicket)
        {
            var pages = new List<PageVisual>();
            var i = 0;
            Declarations.ForEach(x =>
                                     {
                                         SelectedDeclarationIndex = i;
                                         _internalPages.ForEach(
                                             k => pages.Add((PageVisual) k.Clone()));
                                         i++;
                                     });

            SendToPrinter(pages, printQueue, printTicket);
        }

        /// <summary>
        /// The range is inclusive and goes by PageNumber: PageFrom 2 and PageTo 3 take the pages
        /// numbered 2 and 3.
        /// </summary>
        public void Print(PrintQueue printQueue, PageRange pageRange, PrintTicket ticket)
        {
            var pages = _internalPages.Where(x => x.PageNumber >= pageRange.PageFrom && x.PageNumber <= pageRange.PageTo)
                                      .Select(x => (PageVisual)x.Clone());
            SendToPrinter(pages.ToList(), printQueue, ticket);
        }

        /// <summary>
        /// Runs the checks, stamps every page with the statement count and the watermark flag, and
        /// then writes either an XPS job or image files.
        /// </summary>
        private void SendToPrinter(List<PageVisual> pages, PrintQueue printQueue, PrintTicket ticket, string folderNameToSaveImages = null, string fileNamePrefix = null, int fileNameMainIndex = 0)
        {
            // Индивидуальные проверки для этого компонента
            try
            {
                // A false result stops here and nothing is printed or saved. A
                // NullReferenceException from the check is only shown in a message box, and the
                // method goes on.
                if (!CheckBeforePrint.Run(pages, printQueue, ticket))
                    return;
            }
            catch (NullReferenceException e1)
            {
                MessageBox.Show(string.Format("Исключение при проверке параметров печати: message={0}, stack trace={1}", e1.Message, e1.StackTrace));
            }


            pages.ForEach(x =>
                              {
                                  x.TotalDeclarationsInPackage = Declarations.Count;
                                  x.DrawWatermark = DrawWatermark;
                              });
            var document = new DeclarationPaginator(PageWidth, PageHeight, pages);
            XpsDocumentWriter writer = PrintQueue.CreateXpsDocumentWriter(printQueue);

            // A null folder means printing. Otherwise the writer is created but left unused, and
            // the pages go to files.
            if ( folderNameToSaveImages == null ) {
                writer.Write ( document, ticket );
                return;
            }

            savePagesToDirectory ( pages, folderNameToSaveImages, fileNamePrefix, fileNameMainIndex );
        }

        /// <summary>
        /// Creates the folder if needed, then writes three files per page: .info metadata, a PNG
        /// render and a TIFF made from that PNG.
        /// </summary>
        private void savePagesToDirectory ( List<PageVisual> pages, string folderName, string fileNamePrefix, int fileNameMainIndex ) {
            if ( !Directory.Exists ( folderName ) )
                Directory.CreateDirectory ( folderName );
            for ( var i = 0; i < pages.Count; i++ ) {
                var page = pages[i];

                // Example: prefix "p", main index 7, page 2, part 1 and page-at-part 3 give
                // "p.007.002.0001.0003".
                String baseFileName = String.Format ( "{0}.{1:D3}.{2:D3}.{3:D4}.{4:D4}",
                                      fileNamePrefix,
                                      fileNameMainIndex,
                                      page.PageNumber,
                                      page.PartNumber,
                                      page.PageNumberAtPart
                                      );

                var pngFileName = Path.Combine ( folderName, string.Format ( "{0}.png", baseFileName ) );
                var tiffFileName = Path.Combine ( folderName, string.Format ( "{0}.tiff", baseFileName ) );

                var metaFileName = Path.Combine ( folderName, string.Format ( "{0}.info", baseFileName ) );

                // Old files with the same name are deleted first, so each run replaces them.
                if ( File.Exists ( metaFileName ) )
                    File.Delete ( metaFileName );
                // Writes a single root element with TimeMark, PassportNumber and
                // OtherDocumentNumber attributes; a null number becomes an empty attribute.
                var data = new XElement ( "root",
                                          new XAttribute ( "TimeMark", page.TimeMark ),
                                          new XAttribute ( "PassportNumber", page.PassportNumber ?? "" ),
                                          new XAttribute ( "OtherDocumentNumber", page.OtherDocumentNumber ?? "" )
                    )
                    .ToString ();

                File.WriteAllText ( metaFileName, data, Encoding.UTF8 );
                if ( File.Exists ( pngFileName ) )
                    File.Delete ( pngFileName );
                if ( File.Exists ( tiffFileName ) )
                    File.Delete ( tiffFileName );

                savePageToImageFile ( page, pngFileName, PageWidth, PageHeight, new PngBitmapEncoder () );
                convertPngToTiff ( pngFileName, tiffFileName );
            }
            GC.Collect ();
            GC.WaitForPendingFinalizers ();
        }

        /// <summary>
        /// Measures and arranges the page at A4 size so ActualWidth and ActualHeight are set, then
        /// renders it at 96 * 3.125 = 300 DPI. Example: ≈793.7 * 3.125 truncates to 2480 pixels
        /// wide and ≈1122.5 * 3.125 to 3507 high.
        /// </summary>
        private void savePageToImageFile ( PageVisual page, string pngFileName, double width, double height, BitmapEncoder imgEncoder, double scale = 3.125) {
            page.Measure ( new Size ( width, height ) );
            page.Arrange ( new Rect ( new Size ( width, height ) ) );
            var bmp = new RenderTargetBitmap ( ( int ) ( page.ActualWidth * scale ), ( int ) ( page.ActualHeight * scale ), 96 * scale, 96 * scale, PixelFormats.Pbgra32 );
            bmp.Render ( page );
            imgEncoder.Frames.Add ( BitmapFrame.Create ( bmp ) );
            using ( var fs = File.Create ( pngFileName ) ) {
                imgEncoder.Save ( fs );
                fs.Close ();
            }
        }

        /// <summary>
        /// Reads the PNG back through System.Drawing and saves it as a compressed TIFF.
        /// </summary>
        private void convertPngToTiff ( string pngFileName, string tiffFileName ) {
            using ( var encParams = new System.Drawing.Imaging.EncoderParameters ( 1 ) ) {
                // 4 - это CCITT4 - алгоритм сжатия без потерь.
                encParams.Param [ 0 ] = new System.Drawing.Imaging.EncoderParameter (
                    System.Drawing.Imaging.Encoder.Compression, ( long ) 4 );
                // Picks the GDI+ TIFF encoder by its codec name; if that name is not found, tiffCodec
                // is null.
                var tiffCodec = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders ().FirstOrDefault(
                    o => o.CodecName == "Built-in TIFF Codec" );
                // Image.FromFile keeps the PNG open until it is disposed; the using block releases
                // it once the TIFF is saved.
                using ( var image = System.Drawing.Image.FromFile ( pngFileName ) ) {
                    image.Save ( tiffFileName, tiffCodec, encParams );
                }
                encParams.Param [ 0 ].Dispose ();
            }
        }

        /// <summary>
        /// Builds one Report per Справка element and replaces Declarations with them; nothing is
        /// selected here.
        /// </summary>
        public void LoadFromXml(string xml)
        {
            var declarations = new List<Report>();

            var doc = new XmlDocument();
            // With no resolver, the parser does not fetch external DTDs or entities.
            doc.XmlResolver = null;
            doc.LoadXml(xml);


            // Если доокйменты не находтся на видотимом первом уровне - нужно на него их поместить
            XmlNodeList NonDeclarationAttributes = doc.DocumentElement.SelectNodes("Атрибут[@Имя!=\"Справки\"]");

            // Справка elements are found at any depth, in document order.
            foreach (XmlNode j in doc.SelectNodes("//Справка"))
            {
              XmlDocument d = new XmlDocument();
              d.AppendChild(d.CreateElement("Пакет"));

              // Each Пакет gets copies of the shared Атрибут nodes followed by one Справка.
              // Example: 2 shared attributes and 3 Справка elements give 3 Reports, each holding 2
              // Атрибут nodes and 1 Справка.
              d.DocumentElement.InnerXml =
                string.Join(
                  "", 
                  (from XmlNode n in NonDeclarationAttributes select n.OuterXml).ToArray()
                );

              d.DocumentElement.InnerXml += j.OuterXml;

              var declaration = new Report();
              declaration.LoadFromXml(d.InnerXml);
              declarations.Add(declaration);
            }

            Declarations = declarations;
        }
    }
}
