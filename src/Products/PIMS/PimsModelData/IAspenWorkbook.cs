/*
 * Declares the sheet and workbook contracts that FlexCelWorkbook and FlexCelSheet implement; a
 * workbook hands out sheets through getAspenSheet or addAspenSheet, whose cells are then read and
 * written here.
 */
namespace Belnelia.SupplyChain.PIMS.PimsModelData
{
	/// <summary>
	/// The minimum set of function for a SheetController implementation.
	/// </summary>
	public interface IAspenSheet
	{
		string Name ();
		int RowCount ();
		int ColumnCount ();
		/// <summary>
		/// Indices are zero-based; FlexCelSheet adds one to each and returns a formula cell's
		/// computed result, not the formula.
		/// </summary>
		object CellValue ( int row, int col );
		void SetCellValue ( int row, int col, object value );
		/// <summary>
		/// In FlexCelSheet, 0, 1 and 2 set left, right and center; other values keep the current
		/// alignment.
		/// </summary>
		void SetCellValue( int row, int col, object value, int Alignment );
		void SetFormattedCellValue( int row, int col, object value, string FormatStr );
		void SetColumnAutoResize ( bool IgnoreStrings, double adjustment );
        CommonWorkbook.CellType getValueType ( int row, int col );
        CommonWorkbook.NumberType getNumberFormatType ( int row, int col );
    }

    public interface IAspenWorkbook
    {
        IAspenSheet addAspenSheet ( string strTableName );
        IAspenSheet getAspenSheet ( string strTableName );
        void resetSheetName ( ref string sSheetName, string fileKey );
        void Save ( string strFullFilename );
        void Close ();
     
    }
}
