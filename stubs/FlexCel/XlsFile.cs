// Stand-in for FlexCel.XlsAdapter.XlsFile, part of the FlexCel library, which no registry serves here.
// It holds only the members PimsModelData calls and hands the file work to NPOI:
// HSSF for .xls books, XSSF for .xlsx books. Rows, columns and sheets are 1-based here, 0-based in NPOI.
using System;
using System.IO;
using FlexCel.Core;
using NPOI.HSSF.Record;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace FlexCel.XlsAdapter
{
    /// <summary>
    /// A workbook in memory, read from and saved to a file.
    /// </summary>
    public class XlsFile
    {
        private IWorkbook book;
        private readonly TExcelFileFormat fileFormat;
        private readonly bool allowOverwritingFiles;

        /// <summary>
        /// Kept for callers: NPOI reads whatever it can of a damaged file without it.
        /// </summary>
        public bool RecoveryMode { get; set; }

        /// <summary>
        /// The kind of file the book was opened from; null for a new book.
        /// </summary>
        public TFileFormats? FileFormatWhenOpened { get; private set; }

        /// <summary>
        /// The sheet that the sheet and cell members work on (1-based).
        /// </summary>
        public int ActiveSheet { get; set; }

        public XlsFile ( int sheetCount, TExcelFileFormat fileFormat, bool allowOverwritingFiles )
        {
            this.fileFormat = fileFormat;
            this.allowOverwritingFiles = allowOverwritingFiles;
            NewFile ( sheetCount );
        }

        /// <summary>
        /// Replace the book with a new empty one of sheetCount sheets, .xls for v2013 and .xlsx otherwise.
        /// </summary>
        public void NewFile ( int sheetCount )
        {
            book = fileFormat == TExcelFileFormat.v2013 ? new HSSFWorkbook () : new XSSFWorkbook ();
            for ( int i = 1; i <= sheetCount; i++ ) book.CreateSheet ( "Sheet" + i );
            FileFormatWhenOpened = null;
            ActiveSheet = 1;
        }

        /// <summary>
        /// Read the book from a file of either kind.
        /// </summary>
        public void Open ( string fileName )
        {
            using ( FileStream stream = new FileStream ( fileName, FileMode.Open, FileAccess.Read ) )
                book = WorkbookFactory.Create ( stream );
            FileFormatWhenOpened = book is HSSFWorkbook ? TFileFormats.Xls : TFileFormats.Xlsx;
            ActiveSheet = book.ActiveSheetIndex + 1;
        }

        /// <summary>
        /// Write the book to a file; an existing file is only replaced when overwriting files is allowed.
        /// </summary>
        public void Save ( string fileName )
        {
            if ( !allowOverwritingFiles && File.Exists ( fileName ) )
                throw new IOException ( "File " + fileName + " already exists and overwriting files is not allowed." );
            using ( FileStream stream = new FileStream ( fileName, FileMode.Create, FileAccess.Write ) )
                book.Write ( stream, true );
        }

        public int SheetCount => book.NumberOfSheets;

        public string GetSheetName ( int sheet ) => book.GetSheetName ( sheet - 1 );

        /// <summary>
        /// The name of the active sheet.
        /// </summary>
        public string SheetName
        {
            get => book.GetSheetName ( ActiveSheet - 1 );
            set => book.SetSheetName ( ActiveSheet - 1, value );
        }

        /// <summary>
        /// Add an empty sheet at the end, with a name no other sheet has.
        /// </summary>
        public void AddSheet ()
        {
            int n = book.NumberOfSheets + 1;
            while ( book.GetSheet ( "Sheet" + n ) != null ) n++;
            book.CreateSheet ( "Sheet" + n );
        }

        /// <summary>
        /// The last used row of the active sheet, 0 when it is empty.
        /// </summary>
        public int RowCount => Sheet.PhysicalNumberOfRows == 0 ? 0 : Sheet.LastRowNum + 1;

        /// <summary>
        /// The last used column of the active sheet, 0 when it is empty.
        /// </summary>
        public int ColCount => GetColCount ( ActiveSheet, true );

        /// <summary>
        /// The last used column of a sheet; cells that hold only a format count when includeFormats is set.
        /// </summary>
        public int GetColCount ( int sheet, bool includeFormats )
        {
            int count = 0;
            foreach ( IRow row in book.GetSheetAt ( sheet - 1 ) )
                foreach ( ICell cell in row )
                    if ( includeFormats || cell.CellType != CellType.Blank ) count = Math.Max ( count, cell.ColumnIndex + 1 );
            return count;
        }

        public object GetCellValue ( int row, int col )
        {
            int XF = 0;
            return GetCellValue ( row, col, ref XF );
        }

        /// <summary>
        /// The value of a cell of the active sheet: double, string, bool, TFlxFormulaErrorValue,
        /// TFormula for a formula, null for an empty cell; XF is set to the cell's format index.
        /// </summary>
        public object GetCellValue ( int row, int col, ref int XF )
        {
            ICell cell = Cell ( ActiveSheet, row, col, false );
            if ( cell == null ) return null;
            XF = cell.CellStyle.Index;
            if ( cell.CellType == CellType.Formula ) return new TFormula ( Uncalculated ( cell ) ? null : Value ( cell, cell.CachedFormulaResultType ) );
            return Value ( cell, cell.CellType );
        }

        /// <summary>
        /// True for an .xlsx formula saved without a calculated result: its Result is null.
        /// </summary>
        private static bool Uncalculated ( ICell cell )
        {
            return cell is XSSFCell xssf && String.IsNullOrEmpty ( xssf.GetRawValue () ) && cell.CachedFormulaResultType != CellType.String;
        }

        private static object Value ( ICell cell, CellType type )
        {
            switch ( type )
            {
                case CellType.Numeric: return cell.NumericCellValue;
                case CellType.String: return cell.StringCellValue;
                case CellType.Boolean: return cell.BooleanCellValue;
                case CellType.Error: return (TFlxFormulaErrorValue) cell.ErrorCellValue;
                default: return null;
            }
        }

        /// <summary>
        /// Set a cell of the active sheet: numbers, strings, bools, dates (as Excel's date number), or null to empty it.
        /// </summary>
        public void SetCellValue ( int row, int col, object value )
        {
            ICell cell = Cell ( ActiveSheet, row, col, true );
            if ( value == null ) cell.SetBlank ();
            else if ( value is string s ) cell.SetCellValue ( s );
            else if ( value is bool b ) cell.SetCellValue ( b );
            else if ( value is DateTime d ) cell.SetCellValue ( d );
            else cell.SetCellValue ( Convert.ToDouble ( value ) );
        }

        /// <summary>
        /// Evaluate the formula of a cell again and keep its new result.
        /// </summary>
        public void RecalcCell ( int sheet, int row, int col, bool forced )
        {
            ICell cell = Cell ( sheet, row, col, false );
            if ( cell != null ) book.GetCreationHelper ().CreateFormulaEvaluator ().EvaluateFormulaCell ( cell );
        }

        /// <summary>
        /// The format shown in a cell of the active sheet: the cell's own, else its row's, else its column's.
        /// </summary>
        public TFlxFormat GetCellVisibleFormatDef ( int row, int col )
        {
            ICell cell = Cell ( ActiveSheet, row, col, false );
            return new TFlxFormat ( cell?.CellStyle ?? Sheet.GetRow ( row - 1 )?.RowStyle ?? Sheet.GetColumnStyle ( col - 1 ) );
        }

        /// <summary>
        /// The index of a cell format with the alignment, number format and font of format, added when the book has none.
        /// </summary>
        public int AddFormat ( TFlxFormat format )
        {
            short dataFormat = book.CreateDataFormat ().GetFormat ( format.Format );
            short font = format.Style == null ? (short) 0 : format.Style.FontIndex;
            HSSFWorkbook hssf = book as HSSFWorkbook;
            for ( int i = 0; i < book.NumCellStyles; i++ )
            {
                ICellStyle style = book.GetCellStyleAt ( i );
                bool cellFormat = hssf == null || hssf.Workbook.GetExFormatAt ( i ).XFType == ExtendedFormatRecord.XF_CELL;
                // Only alignment, number format and font are compared, so a style that differs in
                // borders or fill may be reused in this stub; FlexCel reuses only an identical
                // format.
                if ( cellFormat && style.Alignment == (HorizontalAlignment) format.HAlignment && style.DataFormat == dataFormat && style.FontIndex == font )
                    return i;
            }
            ICellStyle added = book.CreateCellStyle ();
            if ( format.Style != null ) added.CloneStyleFrom ( format.Style );
            added.Alignment = (HorizontalAlignment) format.HAlignment;
            added.DataFormat = dataFormat;
            return added.Index;
        }

        public void SetCellFormat ( int row, int col, int XF )
        {
            Cell ( ActiveSheet, row, col, true ).CellStyle = book.GetCellStyleAt ( XF );
        }

        public TFlxFormat GetFormat ( int XF ) => new TFlxFormat ( book.GetCellStyleAt ( XF ) );

        /// <summary>
        /// Set the width of a column of the active sheet from the longest text shown in it, times adjustment.
        /// </summary>
        public void AutofitCol ( int col, bool ignoreStrings, double adjustment )
        {
            DataFormatter formatter = new DataFormatter ();
            IFormulaEvaluator evaluator = book.GetCreationHelper ().CreateFormulaEvaluator ();
            int longest = -1;
            foreach ( IRow row in Sheet )
            {
                ICell cell = row.GetCell ( col - 1 );
                if ( cell == null ) continue;
                CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
                if ( !( ignoreStrings && type == CellType.String ) ) longest = Math.Max ( longest, formatter.FormatCellValue ( cell, evaluator ).Length );
            }
            // The width here comes from the character count, (longest + 1) × 256 × adjustment,
            // capped at 255 characters; FlexCel measures the shown text in its font instead.
            if ( longest >= 0 ) Sheet.SetColumnWidth ( col - 1, (int) Math.Min ( 255 * 256, ( longest + 1 ) * 256 * adjustment ) );
        }

        private ISheet Sheet => book.GetSheetAt ( ActiveSheet - 1 );

        private ICell Cell ( int sheet, int row, int col, bool create )
        {
            ISheet s = book.GetSheetAt ( sheet - 1 );
            IRow r = s.GetRow ( row - 1 ) ?? ( create ? s.CreateRow ( row - 1 ) : null );
            return r?.GetCell ( col - 1 ) ?? ( create ? r.CreateCell ( col - 1 ) : null );
        }
    }
}
