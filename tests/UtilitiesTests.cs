/*
 * Checks the Utilities helpers: extension tests that choose a conversion, stripping of quotes
 * around a path, and the colour scale from red through yellow to green.
 */
using System.Drawing;
using Xunit;

namespace ExcelImportExport.Tests
{
	public class UtilitiesTests
	{
		[Fact]
		public void FileTypesPickTheConversion()
		{
			// Extension matches ignore case, and .xlsx passes the .xls test too.
			Assert.True( Utilities.isXLS( "Show.XLS" ) );
			Assert.True( Utilities.isXLS( "show.xlsx" ) );
			Assert.False( Utilities.isXLS( "show.scx" ) );
			Assert.True( Utilities.isSCX( "C:\\Shows\\SHOW.SCX" ) );
			// The name must end in the extension; .scx inside it is not enough.
			Assert.False( Utilities.isSCX( "show.scx.bak" ) );
			Assert.True( Utilities.isEFX( "effects.Efx" ) );
			Assert.False( Utilities.isEFX( "effects.xlsx" ) );
		}

		[Fact]
		public void RemoveQuotesStripsOnlyTheOuterQuotes()
		{
			Assert.Equal( "C:\\My Shows\\a.scx", Utilities.RemoveQuotes( "\"C:\\My Shows\\a.scx\"" ) );
			// A quote that does not wrap the whole text is left alone.
			Assert.Equal( "say \"hi", Utilities.RemoveQuotes( "say \"hi" ) );
		}

		[Fact]
		public void MakeRGRunsFromRedThroughYellowToGreenAndClamps()
		{
			Assert.Equal( Color.FromArgb( 255, 0, 0 ), Utilities.makeRG( 0 ) );
			Assert.Equal( Color.FromArgb( 255, 255, 0 ), Utilities.makeRG( 0.5 ) );
			Assert.Equal( Color.FromArgb( 0, 255, 0 ), Utilities.makeRG( 1 ) );
			// Inputs outside 0 to 1 are clamped: -3 gives red as 0 does, 7.5 green as 1 does.
			Assert.Equal( Utilities.makeRG( 0 ), Utilities.makeRG( -3 ) );
			Assert.Equal( Utilities.makeRG( 1 ), Utilities.makeRG( 7.5 ) );
		}
	}
}
