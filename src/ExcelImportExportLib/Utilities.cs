/*
 * Holds plain string records for table fields and column name swaps, plus static helpers. The
 * helpers strip surrounding quotes from command-line arguments, classify file names by
 * case-insensitive extension, and turn a fraction into a red-to-green color.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;

using Infragistics.Excel;

using Infragistics.Win.UltraWinGrid;
using Infragistics.Win;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

using ExcelImportExport.Properties;

namespace ExcelImportExport
{
	public class TableField
	{
		public string name;
		public string type;
		public string required;

		public TableField()
		{
			this.name = "";
			this.type = "";
			this.required = "";
		}

		public TableField( string _name, string _type, string _required )
		{
			this.name = _name;
			this.type = _type;
			this.required = _required;
		}

		public TableField( string _name, string _type )
		{
			this.name = _name;
			this.type = _type;
			this.required = "";
		}
	}

	public class NameSwaps
	{
		public string origName;
		public string swapName;
		public int colIndex;

		public NameSwaps()
		{
			this.origName = "";
			this.swapName = "";
			this.colIndex = 0;
		}

		public NameSwaps( string oName, string sName )
		{
			this.origName = oName;
			this.swapName = sName;
			this.colIndex = 0;
		}

		public NameSwaps( string oName, string sName, int index )
		{
			this.origName = oName;
			this.swapName = sName;
			this.colIndex = index;
		}
	}


	public class Utilities
	{

        /// <summary>
        /// Removes at most one quote from each end, and each end is checked on its own. A lone `"`
        /// becomes an empty string after the first strip.
        /// </summary>
        public static string RemoveQuotes( string str )
        {
            if ( str.StartsWith( "\"" ) )
            {
                str = str.Substring(1);
            }
            if ( str.EndsWith( "\"" ) )
            {
                str = str.Substring( 0, str.Length - 1 );
            }

            return str;
        }


		public static bool isXLS( string filename )
		{
			// Lower-casing makes the test case-insensitive, so "Data.XLSX" counts as a
			// spreadsheet.
			if ( filename.ToLower().EndsWith( ".xls" ) || filename.ToLower().EndsWith( "xlsx" ) )
				return true;
			return false;
		}

		public static bool isSCX( string filename )
		{
			if ( filename.ToLower().EndsWith( ".scx" ) )
				return true;
			return false;
		}

		public static bool isEFX( string filename )
		{
			if ( filename.ToLower().EndsWith( ".efx" ) )
				return true;
			return false;
		}

		/// <summary>
		/// The input is clamped to 0..1 and scaled to 0..510. Below 255, red stays 255 and green
		/// rises as 16·√v, reaching about 255 near the midpoint. Above that point, green stays 255
		/// and red falls as 255 − v′²/255. For example, 0.75 gives v = 382.5 and v′ = 127.5, so red
		/// = 255 − 63.75 ≈ 191. The value 0 gives pure red and 1 gives pure green.
		/// </summary>
		public static System.Drawing.Color makeRG( double value )
		{
			// value = 0 -> red, 1 -> green
			value = Math.Min( Math.Max( 0d, value ), 1d ) * 2 * 255;
			double red, green;
			if ( value < 255 )
			{
				red = 255;
				green = Math.Sqrt( value ) * 16;
				green = Math.Round( green );
			}
			else
			{
				green = 255;
				value -= 255;
				red = 255 - ( value * value / 255 );    // red of 255->0 gradual variation from green->red
				red = Math.Round( red ); 
			}
			System.Drawing.Color color = System.Drawing.Color.FromArgb( (int) red, (int) green, 0 );

			return color;
		}
	}
}
