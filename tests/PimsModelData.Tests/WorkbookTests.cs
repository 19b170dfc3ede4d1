/*
 * Exercises CommonWorkbook and FlexCelWorkbook on real .xls and .xlsx files in a temporary folder.
 * xUnit makes and disposes one instance per test, so each test gets its own folder and that folder
 * is deleted afterwards. NewBook makes an empty book through the library, while FormulaBook writes
 * one with NPOI directly so that formula cells can carry chosen cached results. Each test checks
 * one area: creating books, the open-book cache, sheet lookup and naming, writing and saving,
 * reading values, and classifying cells.
 */
using System;
using System.IO;
using System.Linq;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;
using Belnelia.SupplyChain.PIMS.PimsModelData;
using CellType = Belnelia.SupplyChain.PIMS.PimsModelData.CommonWorkbook.CellType;
using NumberType = Belnelia.SupplyChain.PIMS.PimsModelData.CommonWorkbook.NumberType;

namespace Belnelia.SupplyChain.PIMS.PimsModelData.Tests
{
    /// <summary>
    /// One test a job of the library, on books in a temporary folder.
    /// </summary>
    public class WorkbookTests : IDisposable
    {
        private readonly string dir = Directory.CreateTempSubdirectory ().FullName;

        /// <summary>
        /// The delete is recursive, so it removes every book the test wrote.
        /// </summary>
        public void Dispose () => Directory.Delete ( dir, true );

        private string NewBook ( string name )
        {
            string path = Path.Combine ( dir, name );
            // The returned book is dropped; only the file that the true flag creates is kept.
            new CommonWorkbook ().getWorkbook ( path, true );
            return path;
        }

        /// <summary>
        /// A book written by NPOI directly: a number, text, a bool, an empty cell, then formulas
        /// with cached results: a number, #DIV/0!, a stale #N/A and text, then one never calculated.
        /// </summary>
        private string FormulaBook ( string name )
        {
            // The extension picks HSSF or XSSF, so the same layout serves both file kinds.
            IWorkbook book = name.EndsWith ( ".xls" ) ? new HSSFWorkbook () : new XSSFWorkbook ();
            IRow row = book.CreateSheet ( "Model" ).CreateRow ( 0 );
            row.CreateCell ( 0 ).SetCellValue ( 3.0 );
            row.CreateCell ( 1 ).SetCellValue ( "x" );
            row.CreateCell ( 2 ).SetCellValue ( true );
            string[] formulas = { "A1*2", "A1/0", "A1+1", "\"a\"&\"b\"", "A1*3" };
            for ( int i = 0; i < formulas.Length; i++ ) row.CreateCell ( 4 + i ).SetCellFormula ( formulas[i] );
            // A value set on a formula cell becomes its cached result; the fifth formula gets
            // none, so it stays uncalculated.
            row.GetCell ( 4 ).SetCellValue ( 6.0 );
            row.GetCell ( 5 ).SetCellErrorValue ( FormulaError.DIV0.Code );
            // A1+1 gives 4, so this cached #N/A is stale: ReadsCells expects 4.0 for this cell,
            // while ClassifiesCells still types it as an error.
            row.GetCell ( 6 ).SetCellErrorValue ( FormulaError.NA.Code );
            row.GetCell ( 7 ).SetCellValue ( "ab" );
            string path = Path.Combine ( dir, name );
            using ( FileStream stream = File.Create ( path ) ) book.Write ( stream );
            return path;
        }

        [Fact]
        public void CreatesNewBook ()
        {
            string path = Path.Combine ( dir, "new.xlsx" );
            IAspenWorkbook book = new CommonWorkbook ().getWorkbook ( path, true );
            Assert.True ( File.Exists ( path ) );
            Assert.Equal ( "Prices", book.getAspenSheet ( "Prices" ).Name () );
            // An empty sheet name must still find a sheet in the reopened book.
            Assert.NotNull ( new CommonWorkbook ().getWorkbook ( path ).getAspenSheet ( "" ) );

            // A FlexCelWorkbook built directly is expected to name its sheet after the file,
            // without folder or extension.
            FlexCelWorkbook plan = new FlexCelWorkbook ( Path.Combine ( dir, "plan.xls" ), true );
            Assert.True ( File.Exists ( Path.Combine ( dir, "plan.xls" ) ) );
            Assert.Equal ( "plan", plan.getActiveSheet ().Name () );
        }

        [Fact]
        public void OpensThroughCache ()
        {
            CommonWorkbook cache = new CommonWorkbook ();
            string[] paths = Enumerable.Range ( 1, 9 ).Select ( i => NewBook ( "book" + i + ".xlsx" ) ).ToArray ();
            IAspenWorkbook first = cache.getWorkbook ( paths[0] );
            // An upper-cased path must return the same object, so the cache keys are expected to
            // ignore case.
            Assert.Same ( first, cache.getWorkbook ( paths[0].ToUpper () ) );

            string missing = Path.Combine ( dir, "missing.xlsx" );
            Assert.ThrowsAny<Exception> ( () => cache.getWorkbook ( missing ) );
            NewBook ( "missing.xlsx" );
            // Even after NewBook has created the file, this cache is expected to keep failing on
            // the path, with this message.
            Assert.Contains ( "Flexcel is not able to open", Assert.ThrowsAny<Exception> ( () => cache.getWorkbook ( missing ) ).Message );

            // nine books in a cache of eight: once the files are gone, only the book pushed out fails to open
            foreach ( string path in paths ) cache.getWorkbook ( path );
            foreach ( string path in paths ) File.Delete ( path );
            // Record.Exception returns null when nothing is thrown, so the count is the number of
            // paths that threw.
            Assert.Equal ( 1, paths.Count ( path => Record.Exception ( () => cache.getWorkbook ( path ) ) != null ) );
        }

        [Fact]
        public void FindsAddsAndRenamesSheets ()
        {
            string path = Path.Combine ( dir, "sheets.xls" );
            FlexCelWorkbook book = (FlexCelWorkbook) new CommonWorkbook ().getWorkbook ( path, true );
            Assert.Equal ( "Sheet1", book.getAspenSheet ( "" ).Name () );
            book.addAspenSheet ( "Units" );
            // Lookup ignores case, so "uNITS" finds "Units".
            Assert.Equal ( "Units", book.getAspenSheet ( "uNITS" ).Name () );
            book.renameActiveSheet ( "Tanks" );
            Assert.Equal ( "Tanks", book.getActiveSheet ().Name () );
            // A name that differs only in case from the sheet's current name is still expected to
            // throw.
            Assert.ThrowsAny<Exception> ( () => book.renameActiveSheet ( "tanks" ) );
            book.Save ( path );

            FlexCelWorkbook opened = (FlexCelWorkbook) new CommonWorkbook ().getWorkbook ( path );
            Assert.Equal ( "Tanks", opened.getAspenSheet ( "TANKS" ).Name () );
            Assert.Null ( opened.getAspenSheet ( "Nothing" ) );
            foreach ( string key in new[] { @"C:\models\crude.xls", "/data/models/crude.xls" } )
            {
                string name = "";
                // Both Windows and POSIX style keys are expected to reduce to the bare file name,
                // without folder or extension.
                opened.resetSheetName ( ref name, key );
                Assert.Equal ( "crude", name );
            }
            string kept = "";
            ( (FlexCelWorkbook) new CommonWorkbook ().getWorkbook ( NewBook ( "crude.xlsx" ) ) ).resetSheetName ( ref kept, "crude.xlsx" );
            Assert.Equal ( "", kept );
        }

        [Fact]
        public void WritesCellsAndSaves ()
        {
            string path = Path.Combine ( dir, "write.xls" );
            IAspenWorkbook book = new CommonWorkbook ().getWorkbook ( path, true );
            IAspenSheet sheet = book.getAspenSheet ( "Data" );
            sheet.SetCellValue ( 0, 0, "Product name" );
            // Alignment 2 is expected to save as Center and 1 as Right; the check below reads both
            // back.
            sheet.SetCellValue ( 0, 1, "Price", 2 );
            sheet.SetCellValue ( 0, 2, "Date", 1 );
            sheet.SetFormattedCellValue ( 1, 1, 12.5, "0.00" );
            sheet.SetFormattedCellValue ( 1, 2, new DateTime ( 2026, 12, 1 ), "yyyy-mm-dd" );
            sheet.SetColumnAutoResize ( false, 1.0 );
            book.Save ( path );
            // A book opened without the create flag must not save over its own file.
            Assert.ThrowsAny<Exception> ( () => new CommonWorkbook ().getWorkbook ( path ).Save ( path ) );

            IAspenSheet read = new CommonWorkbook ().getWorkbook ( path ).getAspenSheet ( "Data" );
            // The date reads back as a plain double, its Excel date number, not as a DateTime.
            Assert.Equal ( new object[] { "Product name", "Price", "Date", 12.5, 46357.0 },
                new[] { read.CellValue ( 0, 0 ), read.CellValue ( 0, 1 ), read.CellValue ( 0, 2 ), read.CellValue ( 1, 1 ), read.CellValue ( 1, 2 ) } );
            Assert.Equal ( NumberType.Date, read.getNumberFormatType ( 1, 2 ) );

            // The file is reread with NPOI directly to check what was actually stored.
            ISheet saved = WorkbookFactory.Create ( path ).GetSheet ( "Data" );
            Assert.Equal ( new[] { HorizontalAlignment.Left, HorizontalAlignment.Center, HorizontalAlignment.Right, HorizontalAlignment.Right, HorizontalAlignment.Left },
                new[] { (0, 0), (0, 1), (0, 2), (1, 1), (1, 2) }.Select ( c => saved.GetRow ( c.Item1 ).GetCell ( c.Item2 ).CellStyle.Alignment ) );
            Assert.Equal ( "0.00", saved.GetRow ( 1 ).GetCell ( 1 ).CellStyle.GetDataFormatString () );
            // Column widths count in 1/256 of a character, so the width must cover the header's 12
            // characters: at least 3072.
            Assert.True ( saved.GetColumnWidth ( 0 ) >= "Product name".Length * 256 );
        }

        [Fact]
        public void ReadsCells ()
        {
            IAspenSheet sheet = new CommonWorkbook ().getWorkbook ( FormulaBook ( "read.xls" ) ).getAspenSheet ( "" );
            // Column 3 was never created, so it reads null; the #DIV/0! error reads as the text
            // "Div0".
            Assert.Equal ( new object[] { 3.0, "x", true, null, 6.0, "Div0", 4.0, "ab" }, Enumerable.Range ( 0, 8 ).Select ( col => sheet.CellValue ( 0, col ) ) );
            // ColumnCount 9 reaches the last formula cell, column 8, even though column 3 is
            // empty.
            Assert.Equal ( ( "Model", 1, 9 ), ( sheet.Name (), sheet.RowCount (), sheet.ColumnCount () ) );
            // In .xlsx, a formula saved without a result reads as null.
            Assert.Null ( new CommonWorkbook ().getWorkbook ( FormulaBook ( "uncalculated.xlsx" ) ).getAspenSheet ( "" ).CellValue ( 0, 8 ) );
        }

        [Fact]
        public void ClassifiesCells ()
        {
            // FormulaBook has already written the file, so these types come from its cells even
            // though the call passes true.
            IAspenSheet sheet = new CommonWorkbook ().getWorkbook ( FormulaBook ( "kinds.xlsx" ), true ).getAspenSheet ( "Model" );
            Assert.Equal ( new[] { CellType.Number, CellType.Text, CellType.Bool, CellType.Empty, CellType.Number, CellType.Error, CellType.Error, CellType.Text },
                Enumerable.Range ( 0, 8 ).Select ( col => sheet.getValueType ( 0, col ) ) );

            // The same number goes under each of the four formats, so only the format decides the
            // type: date parts alone, elapsed hours, date with time, and plain decimals.
            string[] formats = { "yyyy-mm-dd", "[h]:mm:ss", "d/m/yy h:mm", "0.00" };
            for ( int col = 0; col < formats.Length; col++ ) sheet.SetFormattedCellValue ( 1, col, 46357.25, formats[col] );
            // Cells holding text, nothing or an error all give Other.
            Assert.Equal ( new[] { NumberType.Date, NumberType.Time, NumberType.DateTime, NumberType.Number, NumberType.Other, NumberType.Other, NumberType.Other },
                new[] { (1, 0), (1, 1), (1, 2), (1, 3), (0, 1), (0, 3), (0, 5) }.Select ( c => sheet.getNumberFormatType ( c.Item1, c.Item2 ) ) );
        }
    }
}
