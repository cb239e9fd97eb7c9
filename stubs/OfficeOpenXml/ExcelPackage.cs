// Stand-in for EPPlus 5+ (namespace OfficeOpenXml), which is not served here. It holds only the
// members that Questions/BulkUpload and Students/BulkUpload call, and does the work through ClosedXML.
using System.Drawing;
using ClosedXML.Excel;
using OfficeOpenXml.Style;

namespace OfficeOpenXml
{
    public enum LicenseContext { NonCommercial, Commercial }

    public sealed class ExcelPackage : IDisposable
    {
        private readonly Stream _stream;
        private readonly XLWorkbook _workbook;

        /// <summary>
        /// Nothing in this stub reads this value, so a package opens even when it is unset, unlike
        /// EPPlus 5 and later, which throws a license exception in that case.
        /// </summary>
        public static LicenseContext? LicenseContext { get; set; }

        public ExcelPackage(Stream stream)
        {
            _stream = stream;
            _workbook = stream.Length > 0 ? new XLWorkbook(stream) : new XLWorkbook();
            Workbook = new ExcelWorkbook(_workbook);
        }

        public ExcelWorkbook Workbook { get; }

        /// <summary>Writes the workbook into the stream given to the constructor and leaves it open.</summary>
        public void Save()
        {
            _stream.Position = 0;
            _stream.SetLength(0);
            _workbook.SaveAs(_stream);
        }

        public void Dispose() => _workbook.Dispose();
    }

    public sealed class ExcelWorkbook
    {
        internal ExcelWorkbook(XLWorkbook workbook) => Worksheets = new ExcelWorksheets(workbook);

        public ExcelWorksheets Worksheets { get; }
    }

    public sealed class ExcelWorksheets
    {
        private readonly XLWorkbook _workbook;

        internal ExcelWorksheets(XLWorkbook workbook) => _workbook = workbook;

        /// <summary>Zero-based, as in EPPlus 5; null when there is no such sheet.</summary>
        public ExcelWorksheet? this[int index] =>
            index >= 0 && index < _workbook.Worksheets.Count ? new ExcelWorksheet(_workbook.Worksheet(index + 1)) : null;

        public ExcelWorksheet Add(string name) => new ExcelWorksheet(_workbook.Worksheets.Add(name));
    }

    public sealed class ExcelWorksheet
    {
        private readonly IXLWorksheet _sheet;

        internal ExcelWorksheet(IXLWorksheet sheet)
        {
            _sheet = sheet;
            Cells = new ExcelRange(sheet, sheet.Range(1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber));
        }

        public ExcelRange Cells { get; }

        /// <summary>The used area, or null for an empty sheet.</summary>
        public ExcelAddressBase? Dimension
        {
            get
            {
                var used = _sheet.RangeUsed();
                return used == null ? null : new ExcelAddressBase(used.RowCount(), used.ColumnCount());
            }
        }
    }

    public sealed class ExcelAddressBase
    {
        internal ExcelAddressBase(int rows, int columns)
        {
            Rows = rows;
            Columns = columns;
        }

        public int Rows { get; }
        public int Columns { get; }
    }

    public sealed class ExcelRange : IDisposable
    {
        private readonly IXLWorksheet _sheet;
        private readonly IXLRange _range;

        internal ExcelRange(IXLWorksheet sheet, IXLRange range)
        {
            _sheet = sheet;
            _range = range;
        }

        public ExcelRange this[int row, int column] => new ExcelRange(_sheet, _sheet.Range(row, column, row, column));

        public ExcelRange this[int fromRow, int fromColumn, int toRow, int toColumn] =>
            new ExcelRange(_sheet, _sheet.Range(fromRow, fromColumn, toRow, toColumn));

        public ExcelStyle Style => new ExcelStyle(_range.Style);

        public string Text => _range.FirstCell().GetFormattedString();

        public object? Value
        {
            set => _range.Value = XLCellValue.FromObject(value);
        }

        /// <summary>
        /// The range this is called on is ignored, so every used column of the whole sheet is
        /// fitted, unlike EPPlus, which fits only the columns of the given range.
        /// </summary>
        public void AutoFitColumns() => _sheet.ColumnsUsed().AdjustToContents();

        public void Dispose() { }
    }
}

namespace OfficeOpenXml.Style
{
    public enum ExcelFillStyle { None, Solid }

    public sealed class ExcelStyle
    {
        internal ExcelStyle(IXLStyle style)
        {
            Font = new ExcelFont(style.Font);
            Fill = new ExcelFill(style.Fill);
        }

        public ExcelFont Font { get; }
        public ExcelFill Fill { get; }
    }

    public sealed class ExcelFont
    {
        private readonly IXLFont _font;

        internal ExcelFont(IXLFont font) => _font = font;

        public bool Bold
        {
            set => _font.Bold = value;
        }
    }

    public sealed class ExcelFill
    {
        private readonly IXLFill _fill;

        internal ExcelFill(IXLFill fill)
        {
            _fill = fill;
            BackgroundColor = new ExcelColor(fill);
        }

        public ExcelFillStyle PatternType
        {
            set => _fill.PatternType = value == ExcelFillStyle.Solid ? XLFillPatternValues.Solid : XLFillPatternValues.None;
        }

        public ExcelColor BackgroundColor { get; }
    }

    public sealed class ExcelColor
    {
        private readonly IXLFill _fill;

        internal ExcelColor(IXLFill fill) => _fill = fill;

        public void SetColor(Color color) => _fill.BackgroundColor = XLColor.FromColor(color);
    }
}
