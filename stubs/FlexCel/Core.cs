// Stand-in for FlexCel.Core, part of the FlexCel library, which no registry serves here.
// It holds only the members PimsModelData calls; the file work is done by NPOI.
using System;
using System.Collections.Generic;
using NPOI.SS.UserModel;

namespace FlexCel.Core
{
    /// <summary>
    /// The kind of a new book: v2013 makes an .xls (BIFF8) book, v2016 an .xlsx book.
    /// </summary>
    public enum TExcelFileFormat { v2013, v2016 }

    /// <summary>
    /// The kind of file a book was opened from.
    /// </summary>
    public enum TFileFormats { Xls, Xlsx }

    /// <summary>
    /// Horizontal alignment, numbered as Excel (and NPOI) number it.
    /// </summary>
    public enum THFlxAlignment { general, left, center, right }

    /// <summary>
    /// Formula errors, with Excel's error codes.
    /// </summary>
    public enum TFlxFormulaErrorValue { ErrNull = 0x00, ErrDiv0 = 0x07, ErrValue = 0x0F, ErrRef = 0x17, ErrName = 0x1D, ErrNum = 0x24, ErrNA = 0x2A }

    /// <summary>
    /// A formula cell: Result is the value last calculated for it.
    /// </summary>
    public class TFormula
    {
        public object Result { get; }

        internal TFormula ( object result )
        {
            Result = result;
        }
    }

    /// <summary>
    /// Rich text. NPOI hands rich text back as plain strings, so none is made here.
    /// </summary>
    public class TRichString
    {
    }

    /// <summary>
    /// A colour of a shown value.
    /// </summary>
    public struct TUIColor
    {
        public static readonly TUIColor Empty = new TUIColor ();
    }

    /// <summary>
    /// The format of a cell: its alignment and number format, over the cell style it was read from.
    /// </summary>
    public class TFlxFormat
    {
        public THFlxAlignment HAlignment;
        public string Format;
        internal ICellStyle Style;

        internal TFlxFormat ( ICellStyle style )
        {
            Style = style;
            HAlignment = style == null ? THFlxAlignment.general : (THFlxAlignment) style.Alignment;
            Format = style == null ? "General" : style.GetDataFormatString ();
        }
    }

    /// <summary>
    /// Number formats.
    /// </summary>
    public static class TFlxNumberFormat
    {
        /// <summary>
        /// Returns value as format shows it, and tells whether format shows a date part and a time part.
        /// </summary>
        public static string FormatValue ( object value, string format, ref TUIColor color, FlexCel.XlsAdapter.XlsFile workbook, out bool hasDate, out bool hasTime )
        {
            // The color and workbook arguments are ignored, so a colour section such as [Red]
            // leaves color as it was in this stub, unlike FlexCel, which sets color from the
            // format.
            hasDate = hasTime = false;
            string f = format.ToLowerInvariant ();
            List<char> parts = new List<char> ();
            for ( int i = 0; i < f.Length; i++ )
            {
                char c = f[i];
                if ( c == '"' ) i = f.IndexOf ( '"', i + 1 ) < 0 ? f.Length : f.IndexOf ( '"', i + 1 ); // quoted text
                else if ( c == '\\' || c == '_' || c == '*' ) i++; // escaped, padding and fill characters
                else if ( c == '[' ) // colour, locale or condition; [h], [mm] and [ss] are elapsed time
                {
                    int end = f.IndexOf ( ']', i ) < 0 ? f.Length : f.IndexOf ( ']', i );
                    string inner = f.Substring ( i + 1, Math.Max ( 0, end - i - 1 ) );
                    if ( inner.Length > 0 && inner.Trim ( 'h', 'm', 's' ).Length == 0 ) hasTime = true;
                    i = end;
                }
                else if ( f.Substring ( i ).StartsWith ( "am/pm" ) || f.Substring ( i ).StartsWith ( "a/p" ) )
                {
                    hasTime = true;
                    i += f[i + 1] == 'm' ? 4 : 2;
                }
                else if ( "ydhms".IndexOf ( c ) >= 0 && ( i == 0 || f[i - 1] != c ) ) parts.Add ( c );
            }
            for ( int i = 0; i < parts.Count; i++ )
            {
                // m is minutes right after an hour or right before seconds, else the month
                bool minutes = parts[i] == 'm' && ( ( i > 0 && parts[i - 1] == 'h' ) || ( i + 1 < parts.Count && parts[i + 1] == 's' ) );
                if ( parts[i] == 'h' || parts[i] == 's' || minutes ) hasTime = true;
                else hasDate = true;
            }
            return value is double d ? new DataFormatter ().FormatRawCellContents ( d, -1, format ) : Convert.ToString ( value );
        }
    }
}
