using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using ZXing.OneD;

namespace ZendaRen.SpravkaBK.Reporting
{
    /// <summary>
    /// One A4 page of a statement: a top band with the page's EAN-13 bars, a body with the part's
    /// title and its rows, and a bottom band with the sheet number and the signature line.
    /// </summary>
    public class PageVisual : FrameworkElement, ICloneable
    {
        private const double TextSize = 10;
        private const double WatermarkSize = 120;

        /// <summary>
        /// The bands give the page its upper and lower margins; the body lies between them.
        /// </summary>
        private const double TopBandHeight = 113;
        private const double BottomBandHeight = 113;

        private const double BarsTop = 38;
        private const double BarsHeight = 45;
        private const double BarModuleWidth = 1.5;
        private const double NameColumnWidth = 240;
        private const double ColumnGap = 10;
        private const double BoxPadding = 4;
        private const double RowGap = 6;
        private const double SignLineTop = 40;
        private const double SignLineWidth = 200;

        private static readonly Typeface RegularTypeface = new Typeface("Arial");
        private static readonly Typeface BoldTypeface = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

        private readonly Size _pageSize;
        private readonly Thickness _padding;
        private readonly string _title;
        private readonly List<KeyValuePair<string, string>> _rows = new List<KeyValuePair<string, string>>();
        private double _nextRowTop;
        private double _scale = 1;

        public PageVisual(Size pageSize, Thickness padding, string title)
        {
            _pageSize = pageSize;
            _padding = padding;
            _title = title;
            _nextRowTop = TopBandHeight + Text(_title, BodyWidth, Brushes.Black, true).Height + RowGap;
        }

        public double Scale
        {
            get { return _scale; }
            set
            {
                _scale = value;
                InvalidateMeasure();
                InvalidateVisual();
            }
        }

        public Brush SignBrush { get; set; }

        public Brush PageNumberBrush { get; set; }

        public Brush EAN13DigitsBrush { get; set; }

        public Brush BoxBrush { get; set; }

        public int TotalDeclarationsInPackage { get; set; }

        public bool DrawWatermark { get; set; }

        public int PageNumber { get; set; }

        public int PartNumber { get; set; }

        public int PageNumberAtPart { get; set; }

        public DateTime TimeMark { get; set; }

        public string PassportNumber { get; set; }

        public string OtherDocumentNumber { get; set; }

        private double BodyWidth
        {
            get { return _pageSize.Width - _padding.Left - _padding.Right; }
        }

        private double ValueLeft
        {
            get { return _padding.Left + NameColumnWidth + ColumnGap; }
        }

        private double ValueWidth
        {
            get { return BodyWidth - NameColumnWidth - ColumnGap; }
        }

        /// <summary>
        /// Adds a row under the last one; answers false, adding nothing, when the row does not fit
        /// above the bottom band and the page already holds a row.
        /// </summary>
        public bool AddRow(string name, string value)
        {
            var height = RowHeight(RowName(name), RowValue(value));
            if (_rows.Count > 0 && _nextRowTop + height > _pageSize.Height - BottomBandHeight)
                return false;

            _rows.Add(new KeyValuePair<string, string>(name, value));
            _nextRowTop += height + RowGap;
            return true;
        }

        /// <summary>
        /// Copies the page at Scale 1, so that printing and saving give A4 whatever the zoom.
        /// </summary>
        public object Clone()
        {
            var page = new PageVisual(_pageSize, _padding, _title)
            {
                SignBrush = SignBrush,
                PageNumberBrush = PageNumberBrush,
                EAN13DigitsBrush = EAN13DigitsBrush,
                BoxBrush = BoxBrush,
                TotalDeclarationsInPackage = TotalDeclarationsInPackage,
                DrawWatermark = DrawWatermark,
                PageNumber = PageNumber,
                PartNumber = PartNumber,
                PageNumberAtPart = PageNumberAtPart,
                TimeMark = TimeMark,
                PassportNumber = PassportNumber,
                OtherDocumentNumber = OtherDocumentNumber
            };
            page._rows.AddRange(_rows);
            page._nextRowTop = _nextRowTop;
            return page;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            return new Size(_pageSize.Width * Scale, _pageSize.Height * Scale);
        }

        protected override void OnRender(DrawingContext dc)
        {
            dc.PushTransform(new ScaleTransform(Scale, Scale));

            // White paper, not transparent: the TIFF is made 1-bit from the PNG of this page.
            dc.DrawRectangle(Brushes.White, null, new Rect(_pageSize));

            if (DrawWatermark)
            {
                var mark = Text("ОБРАЗЕЦ", _pageSize.Width, Brushes.LightGray, true);
                mark.SetFontSize(WatermarkSize);
                var center = new Point(_pageSize.Width / 2, _pageSize.Height / 2);
                dc.PushTransform(new RotateTransform(-Math.Atan2(_pageSize.Height, _pageSize.Width) * 180 / Math.PI, center.X, center.Y));
                dc.DrawText(mark, new Point(center.X - mark.Width / 2, center.Y - mark.Height / 2));
                dc.Pop();
            }

            DrawTopBand(dc);

            var top = TopBandHeight;
            var title = Text(_title, BodyWidth, Brushes.Black, true);
            dc.DrawText(title, new Point(_padding.Left, top));
            top += title.Height + RowGap;

            var boxPen = new Pen(BoxBrush ?? Brushes.Black, 1);
            foreach (var row in _rows)
            {
                var name = RowName(row.Key);
                var value = RowValue(row.Value);
                var height = RowHeight(name, value);
                dc.DrawText(name, new Point(_padding.Left, top));
                dc.DrawRectangle(null, boxPen, new Rect(ValueLeft, top, ValueWidth, height));
                dc.DrawText(value, new Point(ValueLeft + BoxPadding, top + BoxPadding));
                top += height + RowGap;
            }

            DrawBottomBand(dc);
            dc.Pop();
        }

        /// <summary>
        /// Draws the EAN-13 bars of PageNumber, PartNumber and PageNumberAtPart, 4 digits each,
        /// the 13 digits under them and the number of statements in the package beside them.
        /// </summary>
        private void DrawTopBand(DrawingContext dc)
        {
            var digits = string.Format("{0:D4}{1:D4}{2:D4}", PageNumber, PartNumber, PageNumberAtPart);
            var modules = new EAN13Writer().encode(digits);

            // One geometry for all the bars, so that no seams show between adjacent modules.
            var bars = new GeometryGroup();
            for (var i = 0; i < modules.Length; i++)
            {
                if (modules[i])
                    bars.Children.Add(new RectangleGeometry(new Rect(_padding.Left + i * BarModuleWidth, BarsTop, BarModuleWidth, BarsHeight)));
            }
            dc.DrawGeometry(Brushes.Black, null, bars);

            var barsWidth = modules.Length * BarModuleWidth;
            var digitsText = Text(digits + CheckDigit(digits), barsWidth, EAN13DigitsBrush ?? Brushes.Black);
            digitsText.TextAlignment = TextAlignment.Center;
            dc.DrawText(digitsText, new Point(_padding.Left, BarsTop + BarsHeight + 2));

            var total = Text("Справок в пакете: " + TotalDeclarationsInPackage, BodyWidth - barsWidth - ColumnGap, Brushes.Black);
            dc.DrawText(total, new Point(_padding.Left + barsWidth + ColumnGap, BarsTop));
        }

        private void DrawBottomBand(DrawingContext dc)
        {
            var lineTop = _pageSize.Height - BottomBandHeight + SignLineTop;
            var sheet = Text("Лист " + PageNumber, BodyWidth - SignLineWidth, PageNumberBrush ?? Brushes.Black);
            dc.DrawText(sheet, new Point(_padding.Left, lineTop - sheet.Height));

            var signBrush = SignBrush ?? Brushes.Black;
            var lineRight = _pageSize.Width - _padding.Right;
            dc.DrawLine(new Pen(signBrush, 1), new Point(lineRight - SignLineWidth, lineTop), new Point(lineRight, lineTop));
            var sign = Text("(подпись)", SignLineWidth, signBrush);
            sign.TextAlignment = TextAlignment.Center;
            dc.DrawText(sign, new Point(lineRight - SignLineWidth, lineTop + 2));
        }

        private FormattedText RowName(string name)
        {
            return Text(name, NameColumnWidth, Brushes.Black);
        }

        private FormattedText RowValue(string value)
        {
            return Text(value, ValueWidth - 2 * BoxPadding, Brushes.Black);
        }

        /// <summary>
        /// A row is as tall as the taller of its name and its boxed value.
        /// </summary>
        private static double RowHeight(FormattedText name, FormattedText value)
        {
            return Math.Max(name.Height, value.Height + 2 * BoxPadding);
        }

        private FormattedText Text(string text, double maxWidth, Brush brush, bool bold = false)
        {
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                bold ? BoldTypeface : RegularTypeface, TextSize, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            formatted.MaxTextWidth = maxWidth;
            return formatted;
        }

        /// <summary>
        /// The EAN-13 check digit of 12 digits: weights 1 and 3 in turn from the left.
        /// </summary>
        private static int CheckDigit(string digits)
        {
            var sum = 0;
            for (var i = 0; i < digits.Length; i++)
                sum += (digits[i] - '0') * (i % 2 == 0 ? 1 : 3);
            return (10 - sum % 10) % 10;
        }
    }
}
