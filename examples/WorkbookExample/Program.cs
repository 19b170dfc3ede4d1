/*
 * Opens the book at the path given on the command line, first building a small price book there
 * when no file exists. It then prints the chosen sheet's size and each filled cell with its value,
 * value type and number-format type. Rows and columns are 0-based both here and in Create. The
 * exit code is 0 when the cells were printed, 1 when no sheet matched the name and 2 when no path
 * was given.
 */
using System;
using System.IO;

namespace Belnelia.SupplyChain.PIMS.PimsModelData.Examples
{
    /// <summary>
    /// Creates a small price book at PATH when no file is there, then prints the cells of its sheet SHEET.
    /// Usage: WorkbookExample PATH [SHEET]
    /// </summary>
    public class Program
    {
        public static int Main ( string[] args )
        {
            if ( args.Length < 1 )
            {
                Console.Error.WriteLine ( "usage: WorkbookExample PATH [SHEET]" );
                return 2;
            }
            string path = args[0];
            // With no sheet argument the empty name is passed on, and the tests expect
            // getAspenSheet("") to still return a sheet.
            string sheetName = args.Length > 1 ? args[1] : "";
            if ( !File.Exists ( path ) ) Create ( path );

            IAspenSheet sheet = new CommonWorkbook ().getWorkbook ( path ).getAspenSheet ( sheetName );
            if ( sheet == null )
            {
                Console.Error.WriteLine ( "The sheet \"" + sheetName + "\" is not in the book " + path );
                return 1;
            }
            Console.WriteLine ( sheet.Name () + ": " + sheet.RowCount () + " rows, " + sheet.ColumnCount () + " columns" );
            for ( int row = 0; row < sheet.RowCount (); row++ )
                for ( int col = 0; col < sheet.ColumnCount (); col++ )
                {
                    object value = sheet.CellValue ( row, col );
                    // Cells that were never written come back as null and are skipped.
                    if ( value != null )
                        Console.WriteLine ( row + "\t" + col + "\t" + value + "\t" + sheet.getValueType ( row, col ) + "\t" + sheet.getNumberFormatType ( row, col ) );
                }
            return 0;
        }

        /// <summary>
        /// Create the book as a caller does: a centered header, then a name, a price and a date a row.
        /// </summary>
        private static void Create ( string path )
        {
            // The true argument makes getWorkbook create the book at path; the tests expect the
            // file to exist right after this call.
            IAspenWorkbook book = new CommonWorkbook ().getWorkbook ( path, true );
            IAspenSheet sheet = book.getAspenSheet ( "Prices" );
            string[] header = { "Product", "Price", "Date" };
            for ( int col = 0; col < header.Length; col++ )
                sheet.SetCellValue ( 0, col, header[col], 2 );

            string[] products = { "Crude oil", "Naphtha", "Diesel" };
            double[] prices = { 71.35, 64.8, 88.125 };
            for ( int i = 0; i < products.Length; i++ )
            {
                sheet.SetCellValue ( i + 1, 0, products[i] );
                sheet.SetFormattedCellValue ( i + 1, 1, prices[i], "0.00" );
                sheet.SetFormattedCellValue ( i + 1, 2, new DateTime ( 2026, 12, 1 ).AddDays ( i ), "yyyy-mm-dd" );
            }
            // This runs after every cell is written, so the column widths can follow the text the
            // columns now hold.
            sheet.SetColumnAutoResize ( false, 1.1 );
            // Saving over the file works here because the book was opened with true; the tests
            // expect a book opened without it to fail when saving to its own path.
            book.Save ( path );
        }
    }
}
