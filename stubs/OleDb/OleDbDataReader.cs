// Stand-in for the Microsoft ACE OLE DB 12.0 provider, a Windows component that Mono's System.Data.OleDb lacks:
// the rows of a SQLite query; Mono.Data.Sqlite finds columns by name regardless of case.
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbDataReader
	{
		private readonly SqliteDataReader reader;

		internal OleDbDataReader( SqliteDataReader reader )
		{
			this.reader = reader;
		}

		public bool HasRows
		{
			get { return reader.HasRows; }
		}

		public object this[ string name ]
		{
			get { return reader[ name ]; }
		}

		public object this[ int i ]
		{
			get { return reader[ i ]; }
		}

		public DataTable GetSchemaTable()
		{
			return reader.GetSchemaTable();
		}

		public bool Read()
		{
			return reader.Read();
		}

		public int GetOrdinal( string name )
		{
			return reader.GetOrdinal( name );
		}

		public void Close()
		{
			reader.Close();
		}
	}
}
