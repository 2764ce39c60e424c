// Stand-in for the Infragistics Windows Forms controls (Infragistics.Win.UltraWinGrid.ExcelExport), which no registry serves.
using System.Drawing;
using Infragistics.Excel;
using Infragistics.Win.UltraWinDataSource;

namespace Infragistics.Win.UltraWinGrid.ExcelExport
{
	public class UltraGridExcelExporter
	{
		// writes one sheet: the captions of the grid's band, then the rows of its data source, hidden columns left out
		public void Export( UltraGrid grid, string fileName )
		{
			UltraGridColumnsCollection columns = grid.DisplayLayout.BandsSerializer[ 0 ].Columns;
			UltraDataRowsCollection rows = ( (UltraDataSource) grid.DataSource ).Rows;
			Workbook book = new Workbook( fileName );
			for ( int row = -1; row < rows.Count; row++ )
			{
				int sheetCol = 0;
				for ( int col = 0; col < columns.Count; col++ )
				{
					if ( columns[ col ].Hidden )
						continue;
					if ( row < 0 )
					{
						book.SetCell( 0, sheetCol++, columns[ col ].Caption, Color.Empty );
						continue;
					}
					Color back = grid.Rows[ row ].Cells[ col ].Appearance.BackColor;
					if ( back.IsEmpty )
						back = grid.Rows[ row ].Appearance.BackColor;
					book.SetCell( row + 1, sheetCol++, rows[ row ][ col ], back );
				}
			}
			book.Save( fileName );
		}
	}
}
