// Stand-in for the Microsoft ACE OLE DB 12.0 provider, a Windows component that Mono's System.Data.OleDb lacks:
// the SQL runs as written on the connection's SQLite database.
using Mono.Data.Sqlite;

namespace System.Data.OleDb
{
	public class OleDbCommand
	{
		private readonly SqliteCommand command;

		public OleDbCommand( string cmdText, OleDbConnection connection )
		{
			command = new SqliteCommand( cmdText, connection.Sqlite );
		}

		public OleDbDataReader ExecuteReader()
		{
			return new OleDbDataReader( command.ExecuteReader() );
		}

		public int ExecuteNonQuery()
		{
			return command.ExecuteNonQuery();
		}
	}
}
