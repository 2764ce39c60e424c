// Stand-in for the Microsoft ACE OLE DB 12.0 provider, a Windows component that Mono's System.Data.OleDb lacks.
// A .scx or .efx database is a SQLite file (Mono.Data.Sqlite); a workbook ("Extended Properties=Excel ...")
// is read with NPOI into an in-memory SQLite database, each sheet a table named as the provider names it: "Sheet1$".
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;
using NPOI.SS.UserModel;

namespace System.Data.OleDb
{
	public class OleDbConnection
	{
		internal readonly SqliteConnection Sqlite;
		private readonly string workbook;

		public OleDbConnection( string connectionString )
		{
			DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
			string source = (string) builder[ "Data Source" ];
			if ( builder.ContainsKey( "Extended Properties" ) )
			{
				workbook = source;
				source = ":memory:";
			}
			Sqlite = new SqliteConnection( "Data Source=" + source );
		}

		public void Open()
		{
			Sqlite.Open();
			if ( workbook != null )
				LoadWorkbook();
		}

		public void Close()
		{
			Sqlite.Close();
		}

		public DataTable GetSchema( string collectionName )
		{
			return Sqlite.GetSchema( collectionName );
		}

		// each sheet a table: its first row the column names, numbers as numbers, text as text, empty cells as NULL
		private void LoadWorkbook()
		{
			IWorkbook book;
			using ( FileStream fs = File.OpenRead( workbook ) )
				book = WorkbookFactory.Create( fs );
			for ( int s = 0; s < book.NumberOfSheets; s++ )
			{
				ISheet sheet = book.GetSheetAt( s );
				IRow header = sheet.GetRow( sheet.FirstRowNum );
				List<string> names = new List<string>();
				List<string> parameters = new List<string>();
				for ( int c = 0; c < ( header == null ? 1 : header.LastCellNum ); c++ )
				{
					string name = Convert.ToString( CellValue( header?.GetCell( c ) ) );
					names.Add( "[" + ( name.Length > 0 ? name : "F" + ( c + 1 ) ) + "]" );
					parameters.Add( "@p" + c );
				}
				string table = "[" + sheet.SheetName + "$]";
				new SqliteCommand( "CREATE TABLE " + table + " (" + string.Join( ",", names ) + ")", Sqlite ).ExecuteNonQuery();

				SqliteCommand insert = new SqliteCommand( "INSERT INTO " + table + " VALUES (" + string.Join( ",", parameters ) + ")", Sqlite );
				for ( int r = sheet.FirstRowNum + 1; header != null && r <= sheet.LastRowNum; r++ )
				{
					IRow row = sheet.GetRow( r );
					if ( row == null )
						continue;
					insert.Parameters.Clear();
					for ( int c = 0; c < names.Count; c++ )
						insert.Parameters.AddWithValue( parameters[ c ], CellValue( row.GetCell( c ) ) ?? DBNull.Value );
					insert.ExecuteNonQuery();
				}
			}
		}

		private static object CellValue( ICell cell )
		{
			if ( cell == null )
				return null;
			CellType type = cell.CellType == CellType.Formula ? cell.CachedFormulaResultType : cell.CellType;
			if ( type == CellType.Numeric )
				return cell.NumericCellValue;
			if ( type == CellType.Boolean )
				return cell.BooleanCellValue;
			if ( type == CellType.String && cell.StringCellValue.Length > 0 )
				return cell.StringCellValue;
			return null;
		}
	}
}
