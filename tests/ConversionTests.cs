/*
 * Runs each conversion of ExcelManager end to end: a test builds its input with NPOI or SQLite in
 * a temporary directory, calls one manager method, then reads the output back and compares it as
 * rows of cell texts joined by "|". xUnit makes a new instance for every test, so the constructor
 * gives each test its own random directory and Dispose deletes it with every file in it. Jobs that
 * may show modal message boxes run inside ClosingMessageBoxes, which closes those boxes so the job
 * can return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using log4net;
using Mono.Data.Sqlite;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using Xunit;

namespace ExcelImportExport.Tests
{
	// the jobs of ExcelManager, on files each test makes; the forms need an X display (xvfb-run)
	public class ConversionTests : IDisposable
	{
		/// <summary>
		/// A random name under the temp folder, new for every test instance, so tests never share
		/// files.
		/// </summary>
		private readonly string dir = Path.Combine( Path.GetTempPath(), Path.GetRandomFileName() );
		private readonly ExcelManager manager = new ExcelManager( LogManager.GetLogger( typeof( ConversionTests ) ) );

		public ConversionTests()
		{
			Directory.CreateDirectory( dir );
		}

		public void Dispose()
		{
			Directory.Delete( dir, true );
		}

		[Fact]
		public void ExcelToScript()
		{
			// The sheet holds a header row and one event; QTY is left blank and the workbook has
			// no MS or TYPE column.
			string xlsx = MakeWorkbook( "show.xlsx", new object[] { "CUE", "Event Description", "ADDR", "PFT", "QTY", "POS" },
				new object[] { 1, "Opening", "1A", 2, null, "ABCDEFGHIJKLMNOPQRS" } );
			string scx = Path.Combine( dir, "show.scx" );

			manager.ConvertExcelToScript( xlsx, scx );

			// Traced expectations: ADDR "1A" is read as hexadecimal, 0x1A = 26; PFT 2 is stored as
			// 200; the blank QTY and the missing MS become 0; POS is cut to its first 16 letters;
			// the missing TYPE reads back as an empty text.
			Assert.Equal( new[] { "1|Opening|26|200|0|ABCDEFGHIJKLMNOP|0|" },
				Query( scx, "SELECT CUE, [Event Description], ADDR, PFT, QTY, POS, MS, TYPE FROM EVENTS" ) );
		}

		[Fact]
		public void ExcelToScriptKeepsPftWithAnMsColumnAndZeroesANonNumber()
		{
			// The second row's CUE is text, and every row has an MS column.
			string xlsx = MakeWorkbook( "show.xls", new object[] { "CUE", "MS", "PFT" },
				new object[] { 1, 1500, 3 }, new object[] { "two", 2500, 4 }, new object[] { 3, 3500, 5 } );
			string scx = Path.Combine( dir, "show.scx" );

			ClosingMessageBoxes( () => manager.ConvertExcelToScript( xlsx, scx ) );

			// The text CUE "two" becomes 0, and with MS present PFT stays 3, 4, 5 rather than
			// becoming 300, 400, 500 as in ExcelToScript.
			Assert.Equal( new[] { "1|1500|3", "0|2500|4", "3|3500|5" }, Query( scx, "SELECT CUE, MS, PFT FROM EVENTS" ) );
		}

		[Fact]
		public void ScriptToExcel()
		{
			string scx = MakeDatabase( "show.scx", "CREATE TABLE EVENTS (CUE smallint, ADDR smallint, POS varchar(10))",
				"INSERT INTO EVENTS VALUES (1, 26, 'A'), (2, 4095, 'B'), (3, 5, NULL)" );
			string xlsx = Path.Combine( dir, "show.xlsx" );

			// Columns come out in the order named, not the table's; the filter drops CUE 1 and
			// sorts the rest descending.
			manager.ConvertScriptToExcel( scx, xlsx, "ADDR,CUE,POS", "WHERE CUE > 1 ORDER BY CUE DESC" );

			// ADDR is written as three hex digits (5 gives 005, 4095 gives FFF), and the NULL POS
			// reads back empty.
			Assert.Equal( new[] { "ADDR|CUE|POS", "005|3|", "FFF|2|B" }, ReadWorkbook( xlsx ).Select( r => r.Text ) );
		}

		[Fact]
		public void ScriptToExcelWithABadFilterWritesNoFile()
		{
			string scx = MakeDatabase( "show.scx", "CREATE TABLE EVENTS (CUE smallint)", "INSERT INTO EVENTS VALUES (1)" );
			string xlsx = Path.Combine( dir, "show.xlsx" );

			// NOSUCH is no column of EVENTS, so the query fails; the job must then leave no output
			// file at all, not even an empty one.
			manager.ConvertScriptToExcel( scx, xlsx, "", "WHERE NOSUCH = 1" );

			Assert.False( File.Exists( xlsx ) );
		}

		[Fact]
		public void ExcelToEffects()
		{
			string xls = MakeWorkbook( "effects.xls", new object[] { "TYPE", "CAL", "Effect Description" },
				new object[] { new string( 'T', 40 ), 75, "Red peony" }, new object[] { "Comet", 50, null }, new object[] { "Mine", "n/a", null } );
			string efx = Path.Combine( dir, "effects.efx" );

			ClosingMessageBoxes( () => manager.ConvertExcelToEffects( xls, efx ) );

			// EFFECTID is numbered 0, 1, 2 in sheet order, the 40-letter TYPE is cut to 35, the
			// text CAL "n/a" becomes 0 and blank descriptions read back empty.
			Assert.Equal( new[] { "0|75|" + new string( 'T', 35 ) + "|Red peony", "1|50|Comet|", "2|0|Mine|" },
				Query( efx, "SELECT EFFECTID, CAL, TYPE, [Effect Description] FROM EFFECTS ORDER BY EFFECTID" ) );
		}

		[Fact]
		public void EffectsToExcel()
		{
			string efx = MakeDatabase( "effects.efx", "CREATE TABLE EFFECTS (EFFECTID integer, CAL smallint, TYPE varchar(36))",
				"INSERT INTO EFFECTS VALUES (0, 75, 'Peony'), (1, 50, 'Comet')" );
			string xls = Path.Combine( dir, "effects.xls" );

			manager.ConvertEffectsToExcel( efx, xls );

			// EFFECTID is not exported: only CAL and TYPE come out, rows in table order.
			Assert.Equal( new[] { "CAL|TYPE", "75|Peony", "50|Comet" }, ReadWorkbook( xls ).Select( r => r.Text ) );
		}

		[Fact]
		public void RackLoadout()
		{
			// Rows 1 and 2 share POS A and Rack1; row 3 has no rack, row 4 the marker <<NOMATCH>>,
			// and rows 5 and 6 come in CUE order although POS E sorts after D.
			string scx = MakeDatabase( "show.scx",
				"CREATE TABLE EVENTS (CUE smallint, MS bigint, POS varchar(10), QTY smallint, CUSTOM1 varchar(128), CUSTOM2 varchar(128), CUSTOM3 varchar(128), CUSTOM4 varchar(128), CAMERA varchar(255))",
				"INSERT INTO EVENTS VALUES (1, 1500, 'A', 2, 'x', 'Rack1', '', 'Red', '4'), (2, 61000, 'A', 1, 'x', 'Rack1', '', 'Red', '4')," +
				" (3, 3723004, 'B', 1, 'x', '', '', '', '0'), (4, 0, 'C', 1, 'x', '<<NOMATCH>>', '', '', '0')," +
				" (5, 0, 'E', 1, 'x', 'Rack3', '', 'Blue', ''), (6, 0, 'D', 1, 'x', 'Rack2', '', '', '0')" );
			string xlsx = Path.Combine( dir, "loadout.xlsx" );

			manager.WriteRackLoadout( scx, xlsx, "", "ORDER BY CUE" );

			List<Row> rows = ReadWorkbook( xlsx );
			// Each run of one POS is followed by a total row summing QTY (2 + 1 = 3) and an empty
			// row. MS becomes hh:mm:ss.fff, e.g. 3723004 ms = 1 h 2 min 3 s 4 ms. CAMERA goes to
			// TUBECOUNT; the total shows 3 of 4 = 75% for Rack1 and 0% for Rack3 with a blank
			// CAMERA, but no percentage for an empty rack, the marker, or a CAMERA of 0.
			Assert.Equal( new[] {
				"CUE|TIME|POS|QTY|RACK NAME|ADDRESS|INST|TUBECOUNT",
				"1|00:00:01.500|A|2|Rack1||Red|4",
				"2|00:01:01.000|A|1|Rack1||Red|4",
				"||A|3|Rack1|Total Qty (75%)|Red|",
				"|||||||",
				"3|01:02:03.004|B|1||||0",
				"||B|1||Total Qty||",
				"|||||||",
				"4|00:00:00.000|C|1|<<NOMATCH>>|||0",
				"||C|1|<<NOMATCH>>|Total Qty||",
				"|||||||",
				"5|00:00:00.000|E|1|Rack3||Blue|",
				"||E|1|Rack3|Total Qty (0%)|Blue|",
				"|||||||",
				"6|00:00:00.000|D|1|Rack2|||0",
				"||D|1|Rack2|Total Qty||" }, rows.Select( r => r.Text ) );
			// Column 0 fills, row by row: the header, Rack1 and Rack3 data rows and the empty rows
			// have none; totals share one colour, except the empty rack's total, which takes its
			// data row's colour; the marker row and the Rack2 row each get a colour of their own.
			Assert.Equal( new[] { "", "", "", "E0FFFF", "", "D3D3D3", "D3D3D3", "", "FFB6C1", "E0FFFF", "", "", "E0FFFF", "", "F5DEB3", "E0FFFF" },
				rows.Select( r => r.Fill( 0 ) ) );
			// Only the ADDRESS cell of the 75% total row is checked for a fill of its own.
			Assert.Equal( "BFFF00", rows[ 3 ].Fill( 5 ) );
		}

		/// <summary>
		/// One sheet row as read back: the NPOI row, for style checks, and its cells' texts joined
		/// by "|".
		/// </summary>
		private class Row
		{
			public IRow Cells;
			public string Text;

			public string Fill( int col )
			{
				ICellStyle style = Cells.GetCell( col ).CellStyle;
				// A solid fill gives its colour as six hex digits (bytes E0, FF, FF give
				// "E0FFFF"); any other pattern counts as no fill, "".
				return style.FillPattern == FillPattern.SolidForeground ? BitConverter.ToString( style.FillForegroundColorColor.RGB ).Replace( "-", "" ) : "";
			}
		}

		// answers the message boxes that a job shows, as its user would
		private static void ClosingMessageBoxes( Action job )
		{
			// A Windows Forms timer ticks only through a message loop; while the job waits in a
			// modal box, that box's loop runs Tick, which closes each modal form every 200 ms.
			// ToList copies the list first, since closing a form removes it from OpenForms.
			using ( Timer timer = new Timer { Interval = 200 } )
			{
				timer.Tick += ( sender, e ) => Application.OpenForms.Cast<Form>().Where( f => f.Modal ).ToList().ForEach( f => f.Close() );
				timer.Start();
				job();
			}
		}

		private string MakeWorkbook( string name, params object[][] rows )
		{
			// A name ending in .xls gives an Excel 97-2003 book, any other an Office Open XML one.
			IWorkbook book = name.EndsWith( ".xls" ) ? (IWorkbook) new HSSFWorkbook() : new XSSFWorkbook();
			ISheet sheet = book.CreateSheet( "Show" );
			book.CreateSheet( "Notes" ); // an empty sheet after the first, as workbooks often have
			for ( int r = 0; r < rows.Length; r++ )
				for ( int c = 0; c < rows[ r ].Length; c++ )
				{
					ICell cell = ( sheet.GetRow( r ) ?? sheet.CreateRow( r ) ).CreateCell( c );
					// Ints become numeric cells and strings text cells; a null leaves the created
					// cell blank.
					if ( rows[ r ][ c ] is int )
						cell.SetCellValue( (int) rows[ r ][ c ] );
					else if ( rows[ r ][ c ] != null )
						cell.SetCellValue( (string) rows[ r ][ c ] );
				}
			string path = Path.Combine( dir, name );
			using ( FileStream fs = File.Create( path ) )
				book.Write( fs );
			return path;
		}

		private static List<Row> ReadWorkbook( string path )
		{
			IWorkbook book;
			using ( FileStream fs = File.OpenRead( path ) )
				book = WorkbookFactory.Create( fs );
			ISheet sheet = book.GetSheetAt( 0 );
			// The header's width sets the field count of every row, so missing or blank cells
			// still take a place: an empty row of 8 columns reads "|||||||".
			int width = sheet.GetRow( 0 ).LastCellNum;
			return Enumerable.Range( 0, sheet.LastRowNum + 1 ).Select( r => new Row {
				Cells = sheet.GetRow( r ),
				Text = string.Join( "|", Enumerable.Range( 0, width ).Select( c => sheet.GetRow( r ).GetCell( c )?.ToString() ?? "" ) ) } ).ToList();
		}

		private string MakeDatabase( string name, params string[] statements )
		{
			string path = Path.Combine( dir, name );
			// SQLite creates the file on Open, and the statements run in the order given.
			using ( SqliteConnection conn = new SqliteConnection( "Data Source=" + path ) )
			{
				conn.Open();
				foreach ( string sql in statements )
					new SqliteCommand( sql, conn ).ExecuteNonQuery();
			}
			return path;
		}

		private static List<string> Query( string path, string sql )
		{
			List<string> rows = new List<string>();
			using ( SqliteConnection conn = new SqliteConnection( "Data Source=" + path ) )
			{
				conn.Open();
				SqliteDataReader reader = new SqliteCommand( sql, conn ).ExecuteReader();
				while ( reader.Read() )
					rows.Add( string.Join( "|", Enumerable.Range( 0, reader.FieldCount ).Select( i => Convert.ToString( reader[ i ] ) ) ) );
			}
			return rows;
		}
	}
}
