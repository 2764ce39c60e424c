// Stand-in for the Infragistics Windows Forms controls (Infragistics.Excel), which no registry serves:
// the workbook that UltraGridExcelExporter writes through, on NPOI.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;

namespace Infragistics.Excel
{
	public class Workbook
	{
		private readonly IWorkbook book;
		private readonly ISheet sheet;
		private readonly Dictionary<Color, ICellStyle> fills = new Dictionary<Color, ICellStyle>();

		// .xls is Excel 97-2003, any other name Office Open XML
		public Workbook( string fileName )
		{
			book = fileName.ToLower().EndsWith( ".xls" ) ? (IWorkbook) new HSSFWorkbook() : new XSSFWorkbook();
			sheet = book.CreateSheet( "Sheet1" );
		}

		public void SetCell( int row, int col, object value, Color back )
		{
			ICell cell = ( sheet.GetRow( row ) ?? sheet.CreateRow( row ) ).CreateCell( col );
			TypeCode code = Convert.GetTypeCode( value );
			if ( code >= TypeCode.SByte && code <= TypeCode.Decimal )
				cell.SetCellValue( Convert.ToDouble( value ) );
			else if ( code != TypeCode.Empty && code != TypeCode.DBNull && value.ToString().Length > 0 )
				cell.SetCellValue( value.ToString() );
			if ( !back.IsEmpty )
				cell.CellStyle = Fill( back );
		}

		public void Save( string fileName )
		{
			using ( FileStream fs = new FileStream( fileName, FileMode.Create ) )
				book.Write( fs );
		}

		private ICellStyle Fill( Color back )
		{
			ICellStyle style;
			if ( fills.TryGetValue( back, out style ) )
				return style;
			style = book.CreateCellStyle();
			style.FillPattern = FillPattern.SolidForeground;
			XSSFCellStyle xssfStyle = style as XSSFCellStyle;
			if ( xssfStyle != null )
				xssfStyle.SetFillForegroundColor( new XSSFColor( new byte[] { 255, back.R, back.G, back.B } ) );
			else // Excel 97-2003 fills from a palette of 56 colours: take the nearest
				style.FillForegroundColor = ( (HSSFWorkbook) book ).GetCustomPalette().FindSimilarColor( back.R, back.G, back.B ).Indexed;
			fills[ back ] = style;
			return style;
		}
	}
}
