using System;
using System.IO;
using System.Collections;
using FlexCel.Core;

namespace Belnelia.SupplyChain.PIMS.PimsModelData
{
    /// <summary>
    /// The CommonWorkbook is a helper for manipulation of workbook. FlexCel is the implementation.
    /// </summary>
    public class CommonWorkbook
    {
        public enum NumberType {
            Number,
            Date,
            DateTime,
            Time,
            Other
        }

        public enum CellType
        {
            Number,
            Text,
            Bool,
            Formula,
            Error,
            Empty,
            Unknown
        }

        /// <summary>
        /// Cache of workbooks
        /// </summary>
        protected Hashtable workbooks = new Hashtable ();
        /// <summary>
        /// Keyed by the upper-cased path, like the cache. Entries are never removed here, so a file
        /// that failed once keeps failing for the life of this instance without another open
        /// attempt.
        /// </summary>
        protected Hashtable failedWorkbooks = new Hashtable ();
        protected int maxOpenBooks = 8;

        /// <summary>
        /// Get a workbook.
        /// </summary>
        /// <param name="strFullFileName"></param>
        /// <param name="bAllowOverwrite">If set, a workbook that does not exist yet is created.</param>
        /// <returns>an instance of IAspenWorkbook</returns>
        public IAspenWorkbook getWorkbook ( string strFullFileName, bool bAllowOverwrite = false )
        {
			// get the workbook with the given key from the cache
            IAspenWorkbook wb = (IAspenWorkbook) workbooks[strFullFileName.ToUpper ()];

			// book found in cache?
            if ( wb != null ) return wb;

			// book not found in cache. Proceed to open book. 

			// previously failed?
			string failed = (string) failedWorkbooks[strFullFileName.ToUpper ()];
			// This fails fast. The message carries the path as first spelled, not the upper-cased
			// key.
			if (failed != null ) throw new Exception ("Flexcel is not able to open " + failed);

			// not failed
            try
            {
				// This flag is static, so it stays set after this call. It also changes how
				// getAspenSheet treats unknown names on every FlexCelWorkbook, not just this one.
				FlexCelWorkbook.AllowOverwrite = bAllowOverwrite; // may throw exception if we're overwriting existing file
                wb = new FlexCelWorkbook ( strFullFileName );
            }
            catch ( Exception ) 
            {
                // The key cannot already be present because of the check above, so Add does not
                // throw here.
                failedWorkbooks.Add ( strFullFileName.ToUpper (), strFullFileName );
                throw;
            }

			// if there are too many items in cache, remove the first book returned by the enumerator.
			if ( workbooks.Count >= maxOpenBooks ) 
			{
				// Hashtable enumeration order is unspecified, so the evicted book is arbitrary,
				// not the least recently used. Neither Save nor Close is called on it.
				IEnumerator en = workbooks.Keys.GetEnumerator ();
				en.MoveNext ();
				string keyToRemove = (string)en.Current;
				workbooks.Remove ( keyToRemove );
			}

			// now put the new workbook in the cache
			workbooks.Add ( strFullFileName.ToUpper (), wb ); 

            return wb;
        }



    } // class CommonWorkbook


    /// <summary>
    /// Implements CommonWorkbook, using FlexCel libraries.
    /// </summary>
    public class FlexCelWorkbook : CommonWorkbook, IAspenWorkbook
    {

        protected FlexCel.XlsAdapter.XlsFile xls;
        public Hashtable sheetNames = new Hashtable ();

		/// <summary>
		/// This is set by CommonWorkbook.getWorkbook before each construction and shared by all
		/// instances.
		/// </summary>
		internal static bool AllowOverwrite = false;

        /// <summary>
        /// Open a new workbook.
        /// </summary>
        /// <param name="strFullFileName">The file to open, or to create when overwriting is allowed and it does not exist.</param>
        public FlexCelWorkbook ( string strFullFileName ) 
        {
            TExcelFileFormat f = TExcelFileFormat.v2016;
            // Only the last four characters are compared, ignoring case. "Feed.XLS" selects v2013,
            // while "Feed.xlsx" ends in "xlsx" and keeps v2016. Names shorter than four characters
            // make Substring throw ArgumentOutOfRangeException.
            if ( String.Compare ( strFullFileName.Substring ( strFullFileName.Length - 4 ), ".xls", true ) == 0 ) 
                f = TExcelFileFormat.v2013;

            xls = new FlexCel.XlsAdapter.XlsFile (1, f, AllowOverwrite); // create a new empty workbook with one sheet (overwrite the current if specified)

            // if overwriting is allowed and the file doesn't exist yet, create it.
            if ( AllowOverwrite && ( !File.Exists ( strFullFileName )) )
            {
                // sheetNames stays empty in this branch. getAspenSheet then reaches sheet 1
                // through the single-sheet or AllowOverwrite path.
                this.Create ( strFullFileName );
            }
            else // we're reading in a file
            {

                // This must be set before Open to take effect. It lets FlexCel try to open damaged
                // files instead of failing.
                xls.RecoveryMode = true; 
                xls.Open ( strFullFileName );

                // set sheetnames and indices
                for ( int i = 1; i <= xls.SheetCount; i++ ) 
                {
                    // Keys are upper-cased so lookups ignore case. Values are 1-based FlexCel
                    // sheet indices.
                    sheetNames.Add ( xls.GetSheetName ( i ).ToUpper (), i );
                }
            }



        } // construct


        public FlexCelWorkbook ( string strFullFileName, bool bWriteFlag )
        {
            OpenFileForWrite ( strFullFileName, bWriteFlag );
        }

        /// <summary>
        /// This always creates and saves a new one-sheet file and ignores the static
        /// AllowOverwrite. For "C:\data\Feed.xlsx", the sheet becomes "Feed" under the key "FEED".
        /// </summary>
        public void OpenFileForWrite(string strFullFileName, bool bWriteFlag)
        {
            TExcelFileFormat f = TExcelFileFormat.v2016;
            if ( String.Compare ( strFullFileName.Substring ( strFullFileName.Length - 4 ), ".xls", true ) == 0 ) 
                f = TExcelFileFormat.v2013;

            xls = new FlexCel.XlsAdapter.XlsFile (1, f, true); 
            this.Create ( strFullFileName );


            // set sheetname and indices
            string sheetName = Path.GetFileNameWithoutExtension ( strFullFileName );
            // The rename happens after Create has saved, so the file on disk keeps the default
            // sheet name until the next Save.
            xls.SheetName = sheetName;
            sheetNames.Add ( sheetName.ToUpper (), 1 );
        }




        /// <summary>
        /// Save workbook.
        /// </summary>
        /// <param name="strFullFilename"></param>
        public void Save ( string strFullFilename )
        {
            // When xls is null, nothing is written and no error is raised.
            if ( xls != null ) xls.Save ( strFullFilename );
        }


        /// <summary>
        /// Create a new empty workbook and save it.
        /// </summary>
        public void Create ( string strFullFilename )
        {
            if ( xls != null ) // create a new empty workbook with one sheet
            {
                xls.NewFile ( 1 );
                this.Save ( strFullFilename );
            }

        }

        /// <summary>
        /// Close workbook.
        /// </summary>
        public void Close ()
        {
			// don't need to do anything for FlexCel files.

        }

        /// <summary>
        /// Get a  sheet from the open workbook.
        /// </summary>
        /// <param name="strTableName">Name of the sheet (can be empty if the workbook has only 1 sheet </param>
        /// <returns>An instance of the sheet.</returns>
        public IAspenSheet getAspenSheet ( string strTableName )
        {

            // if no name is given, and there is only 1 sheet, return it
            if ( strTableName.Length == 0 && xls.SheetCount == 1 ) 
                return new FlexCelSheet(xls, 1);
            
            // data exists for this table
            int sheetIndex = (sheetNames[strTableName.ToUpper ()] is int) ? (int) sheetNames[strTableName.ToUpper ()] : 0;
			// A missing key yields null from the Hashtable. The is-int test turns that into 0,
			// meaning not found. A null strTableName has already thrown at Length.
			if ( sheetIndex >= 1 ) 
                return new FlexCelSheet(xls, sheetIndex);

            // new table
            if ( AllowOverwrite )
            {
                // An unknown name renames sheet 1 rather than adding a sheet. No new sheet is ever
                // created on this path.
                int i=1;
                xls.ActiveSheet = i;
                xls.SheetName = strTableName;
                sheetNames.Add ( strTableName.ToUpper (), i );
                return new FlexCelSheet(xls, i);
            }
            // Callers must handle null when the name is unknown and AllowOverwrite is off.
            return null;
        }


        public IAspenSheet addAspenSheet ( string strTableName )
        {
            xls.AddSheet ();
            // AddSheet appends at the end, so the new sheet's index equals SheetCount.
            int newindex = xls.SheetCount;
            xls.ActiveSheet = newindex;
            xls.SheetName = strTableName;
            // Add throws ArgumentException if the name, ignoring case, is already registered.
            sheetNames.Add ( strTableName.ToUpper(), newindex );
            return new FlexCelSheet ( xls, newindex );
        }

        /// <summary>
        /// rename current sheet
        /// </summary>
        public void renameActiveSheet ( string newName )
        {
            // The check runs before any change, so a rejected name leaves sheetNames and the sheet
            // untouched. Renaming to the same name in another case is also rejected.
            if ( sheetNames.Contains ( newName.ToUpper ()) ) throw new Exception ("Sheet with this name already exists.");
            sheetNames.Remove ( xls.SheetName.ToUpper () );
            xls.SheetName = newName;
            sheetNames.Add ( newName.ToUpper (), xls.ActiveSheet );
        }


        /// <summary>
        /// Get active worksheet
        /// </summary>
        /// <returns></returns>
        public IAspenSheet getActiveSheet ()
        {
            return new FlexCelSheet ( xls, xls.ActiveSheet );
        }

        public void resetSheetName ( ref string sSheetName, string fileKey )
        {
            // This only applies when the name is empty and the file was opened as .xls.
            if ( sSheetName == "" && xls != null && xls.FileFormatWhenOpened == TFileFormats.Xls )
            {
                // no sheet name given, make one up from the file name
                sSheetName = fileKey;
                int pos = sSheetName.LastIndexOfAny ( new char[] { '\\', '/' } );
                if ( pos >= 0 ) sSheetName = sSheetName.Substring ( pos+1 );
                pos = sSheetName.LastIndexOf ( '.' );
                // For "C:\models\Crude.xls" the result is "Crude", and for "a.b.xls" it is "a.b".
                // A name with no dot gives pos -1, and Remove throws ArgumentOutOfRangeException.
                sSheetName = sSheetName.Remove( pos );
            } 
        } // resetSheetName
    }




    /// <summary>
    /// FlexCelSheet : Implements the IAspenSheet interface using FlexCel library.
    /// </summary>
    public class FlexCelSheet : IAspenSheet
    {
        private FlexCel.XlsAdapter.XlsFile xls;
        private int colCount;
        private int rowCount;

        public FlexCelSheet ( FlexCel.XlsAdapter.XlsFile xls, int activeSheet )
        {
            this.xls = xls;
            // Every FlexCelSheet on the same XlsFile shares ActiveSheet. Creating another sheet
            // object switches where earlier ones read and write.
            xls.ActiveSheet = activeSheet;

            // get row count
            rowCount = xls.RowCount;

            // get col count
            colCount = xls.GetColCount ( xls.ActiveSheet, false );
        }


        public void SetColumnAutoResize ( bool IgnoreStrings, double Adjustment )
        {
            int lastCol = xls.ColCount;
            for ( int col = 1; col <= lastCol; col++ ) // 1 based for flexcel
                xls.AutofitCol ( col, IgnoreStrings, Adjustment ); // autofit
        }



        public CommonWorkbook.CellType getValueType ( int i, int j )
        {
            // Public indices are zero-based. FlexCel rows and columns start at 1.
            object val = xls.GetCellValue ( i+1, j+1 );
            return getValueType ( val );
        }

        public CommonWorkbook.NumberType getNumberFormatType ( int i, int j )
        {
            int XF=0;
            // XF receives the cell's format index, which is needed to read its number format.
            object val = xls.GetCellValue ( i + 1, j + 1, ref XF );
            FlexCel.Core.TFormula formula = val as FlexCel.Core.TFormula;

            if ( formula != null ) 
            {
                if ( formula.Result != null && formula.Result is FlexCel.Core.TFlxFormulaErrorValue )
                {
                     // It is a formula error--just return any format. Whatever we return will cause an error.
                    return CommonWorkbook.NumberType.Other;
                }

                // A formula cell is classified by its cached result, not by the formula.
                return getNumberFormatType ( formula.Result, XF );
            } 
            else 
                return getNumberFormatType ( val, XF );
        }



        private CommonWorkbook.CellType getValueType ( object v )
        {
            if ( v == null ) return CommonWorkbook.CellType.Empty;
            switch ( Type.GetTypeCode ( v.GetType () ) )
            {
                case TypeCode.Boolean:
                    return CommonWorkbook.CellType.Bool;
                case TypeCode.Double:
                    return CommonWorkbook.CellType.Number;
                case TypeCode.String:
                    return CommonWorkbook.CellType.Text;
                case TypeCode.DateTime:
                    // Dates are reported as Number, because Excel stores them as serial numbers.
                    return CommonWorkbook.CellType.Number;
                 default:
                    if ( ( v as FlexCel.Core.TRichString ) != null ) return CommonWorkbook.CellType.Text;
                    FlexCel.Core.TFormula formula = v as FlexCel.Core.TFormula;
                    if ( formula != null ) 
                    {
                        if ( formula.Result != null && formula.Result is FlexCel.Core.TFlxFormulaErrorValue )
                        {
                            // the formula evaluates to an error
                            return CommonWorkbook.CellType.Error;
                        }

                        if ( formula.Result != null ) 
                        {
                            switch ( Type.GetTypeCode ( formula.Result.GetType () ) ) 
                            {
                                case TypeCode.Boolean:
                                    return CommonWorkbook.CellType.Bool;
                                case TypeCode.Double:
                                    return CommonWorkbook.CellType.Number;
                                case TypeCode.String:
                                    return CommonWorkbook.CellType.Text;
                            }
                        }
                    } 
                    // Formulas with a null or non-scalar result, and any other unrecognised type,
                    // fall through to Error. Only a null value yields Empty.
                    return CommonWorkbook.CellType.Error;

            }
        }

        private CommonWorkbook.NumberType getNumberFormatType ( object v, int XF )
        {
            if ( v == null ) return CommonWorkbook.NumberType.Other;
            switch ( Type.GetTypeCode ( v.GetType () ) )
            {
                // Only doubles can be dates or times. The decision comes from the number format: a
                // "yyyy-mm-dd hh:mm" format sets both flags and gives DateTime.
                case TypeCode.Double:
                    {
                        // FormatValue requires this by ref. The colour it returns is discarded.
                        FlexCel.Core.TUIColor color = FlexCel.Core.TUIColor.Empty;
                        bool hasDate, hasTime;

                        FlexCel.Core.TFlxNumberFormat.FormatValue ( v, xls.GetFormat ( XF ).Format, ref color, xls, out hasDate, out hasTime );
                        if ( hasDate && hasTime ) return CommonWorkbook.NumberType.DateTime;
                        if ( hasDate ) return CommonWorkbook.NumberType.Date;
                        if ( hasTime ) return CommonWorkbook.NumberType.Time;
                        return CommonWorkbook.NumberType.Number;
                    }
                default:
                    return CommonWorkbook.NumberType.Other;
            }

        }


        /// <summary>
        /// Get cell value. Zero based index.
        /// </summary>
        /// <returns>Value object.</returns>
        public object CellValue ( int i, int j )
        {
            object val = xls.GetCellValue ( i+1, j+1 ); // 1 based for FlexCel

            if ( val != null ) 
            {
                FlexCel.Core.TFormula formula = val as FlexCel.Core.TFormula;
                if ( formula != null ) 
                {
                    string res = formula.Result?.ToString();
                    // Comparison ignores case. The cell is recalculated once to see whether the
                    // N/A clears.
                    if ( res != null && String.Compare ( res, "ErrNA", true ) == 0 ) 
                    {
                        // recalc
                        xls.RecalcCell ( xls.ActiveSheet, i+1, j+1, true );
                        formula  =  xls.GetCellValue ( i + 1, j + 1 ) as FlexCel.Core.TFormula;
                        // If the cell is no longer a formula after recalculation, "ErrNA" becomes
                        // "NA" through Substring(3).
                        if ( formula == null ) return res.Substring ( 3 );
                    }
					// if the result has been resolved by Excel then pass the result. 
					// Formula and Result can both be retrieved from the cell.
					if ( formula.Result != null && formula.Result is FlexCel.Core.TFlxFormulaErrorValue )
					{
						// write the error to the output
						return formula.Result.ToString().Substring(3);
					}
                    // This may be null when the formula has no cached result.
                    return formula.Result; // return result
                } 
            }
            // Non-formula values, including TRichString, are returned unchanged. Empty cells give
            // null.
            return val; // return value for all other data types.
        }



        /// <summary>
        /// Set the cell value to the given value with the given horizontal alignment
        /// (0 = left, 1 = right, 2 = center).
        /// </summary>
        public void SetCellValue ( int ZeroBasedRow, int ZeroBasedCol, object value, int ExcelCellAlignment )
        {
            int IRow = ZeroBasedRow + 1;
            int ICol = ZeroBasedCol + 1;

            // Starting from the visible format keeps the font, borders and number format. Only the
            // alignment changes.
            FlexCel.Core.TFlxFormat def = xls.GetCellVisibleFormatDef ( IRow, ICol );
            // Any alignment value other than 0, 1 or 2 keeps the cell's current alignment.
            switch ( ExcelCellAlignment ) 
            {
                case 0:
                    def.HAlignment = FlexCel.Core.THFlxAlignment.left; break;
                case 1:
                    def.HAlignment = FlexCel.Core.THFlxAlignment.right; break;
                case 2:
                    def.HAlignment = FlexCel.Core.THFlxAlignment.center; break;
            }
            xls.SetCellFormat ( IRow, ICol, xls.AddFormat(def) );
            xls.SetCellValue ( IRow, ICol, value );
        }

		public void SetCellValue ( int ZeroBasedRow, int ZeroBasedCol, object value )
		{
			int IRow	= ZeroBasedRow + 1;
			int ICol	= ZeroBasedCol + 1;
			FlexCel.Core.TFlxFormat def = xls.GetCellVisibleFormatDef ( IRow, ICol );

			// This overload always left-aligns.
			def.HAlignment		= FlexCel.Core.THFlxAlignment.left;
			xls.SetCellFormat ( IRow, ICol, xls.AddFormat(def) );
			xls.SetCellValue ( IRow, ICol, value );
		}

		public void SetFormattedCellValue( int ZeroBasedRow, int ZeroBasedCol, object value, string FormatStr )
		{
			int IRow	= ZeroBasedRow + 1;
			int ICol	= ZeroBasedCol + 1;
			FlexCel.Core.TFlxFormat def = xls.GetCellVisibleFormatDef ( IRow, ICol );

			// A null value throws here. Doubles go right, DateTime goes left, and other types keep
			// their alignment. FormatStr is applied in every case.
			switch ( Type.GetTypeCode ( value.GetType () ) )
			{
				case TypeCode.Double:
					def.HAlignment		= FlexCel.Core.THFlxAlignment.right; 
					break;
				case TypeCode.DateTime:
					def.HAlignment		= FlexCel.Core.THFlxAlignment.left; 
					break;
			}
			def.Format			= FormatStr;
			xls.SetCellFormat ( IRow, ICol, xls.AddFormat(def) );
			xls.SetCellValue ( IRow, ICol, value );
		}

        /// <summary>
        /// Get the sheet name.
        /// </summary>
        /// <returns></returns>
        public string Name()
        {
            return xls.SheetName;
        }

        public int RowCount ()
        {
            // This returns the count from construction time.
            return rowCount;
        }

        public int ColumnCount ()
        {
            return colCount;
        }
    } // FlexCelSheet
}
