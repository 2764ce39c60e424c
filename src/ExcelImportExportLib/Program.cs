/*
 * Command-line entry point that checks its arguments, picks a conversion from the export type and
 * the file extensions, and passes the work to ExcelManager. The static constructor loads the
 * logging configuration before Main runs. Main then logs every argument, requires at least three,
 * strips quotes, and reads the optional column list (or "-quiet") and filter/sort. It confirms
 * that the input file exists and dispatches. Each failed check logs an error, shows a message box
 * and returns without converting.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace ExcelImportExport
{
	class Program
	{
		private static readonly ILog Log;

		static Program()
		{
			Log = LogManager.GetLogger(typeof (Program));

            // The config path is built from the executable's folder, so logging setup does not
            // depend on the current working directory.
            FileInfo info = new FileInfo(Path.GetDirectoryName(Application.ExecutablePath) + "\\ExcelImportExport.log.config" );
			XmlConfigurator.Configure(info);		
		}

		static void Main(string[] args)
		{
			BasicConfigurator.Configure();

			string outMsg = "ExcelImportExport\n\n";
			outMsg += "Number of arguments=" + args.Length + "\n\n";
			for ( int i = 0 ; i < args.Length ; i++ )
			{
				outMsg += "  arg[" + i + "]=" + args[i] + "\n";
			}
			Log.Info("================================================================================");
			Log.Info(outMsg);
			Log.Info("================================================================================");


			// Initialize Parameters
			string exportType = "";
			string inFile = "";
			string outFile = "";
			string columnList = string.Empty;
			string sqlFilterSort = string.Empty;
			bool quietMode = false;

			// Expected order: export type, input file, output file, then an optional column list
			// and an optional SQL filter/sort string.
			if ( args.Length < 3 )
			{
				Log.Error( "Too few arguments: " + args.Length + "\n" );
				MessageBox.Show( "Error! Problem with call to ImportExportExcel.  Please report this issue to support@vendor.example." );
				return;
			}

			exportType = Utilities.RemoveQuotes( args[ 0 ] );
			if ( !exportType.Equals( "ImportExport" ) && !exportType.Equals( "ReportRackLoadout" ) )
			{
				Log.Error( "exportType != to known value: " + exportType + "\n" );
				MessageBox.Show( "Error! Problem with call to ImportExportExcel.  Please report this issue to support@vendor.example." );
				return;
			}

			inFile = Utilities.RemoveQuotes( args[ 1 ] );
			outFile = Utilities.RemoveQuotes( args[ 2 ] );
			if ( args.Length > 3 )
				columnList = Utilities.RemoveQuotes( args[ 3 ] );
			// "-quiet" is only recognised in the fourth position, where it takes the column list's
			// place. For example, `ImportExport a.scx b.xls -quiet "ORDER BY x"` runs with no
			// column list, suppresses the completion boxes and still passes the filter.
			if ( columnList.Equals( "-quiet" ) )
			{
				columnList = "";
				quietMode = true;
			}

			if ( args.Length > 4 )
			{
				sqlFilterSort = Utilities.RemoveQuotes( args[ 4 ] );
			}

			// Only the input file is checked here; the output path is handed on unchecked.
			if ( !File.Exists( inFile ) )
			{
				Log.Error( "Input file doesn't exist!" + inFile + "\n" );
				MessageBox.Show( "Error! The input file: \n\n" + inFile + "\n\ndoesn't exist! Please specify another source file to convert!" );
				return;
			}

			ExcelManager xlManager = new ExcelManager( Log );

			// Pairs are tested in order by extension: xls→scx, scx→xls, xls→efx and efx→xls. Only
			// the scx→xls conversion receives the column list and filter/sort.
			if ( exportType.Equals( "ImportExport" ) )
			{
				if ( Utilities.isXLS( inFile ) && Utilities.isSCX( outFile ) )
				{
					xlManager.ConvertExcelToScript( inFile, outFile );

					if ( !quietMode )
					{
						MessageBox.Show( "Conversion from:\n\n" + inFile + "\n\nto\n\n" + outFile + "\n\ncompleted." );
					}
				}
				else if ( Utilities.isSCX( inFile ) && Utilities.isXLS( outFile ) )
				{
					xlManager.ConvertScriptToExcel( inFile, outFile, columnList, sqlFilterSort );

					if ( !quietMode )
					{
						MessageBox.Show( "Conversion from:\n\n" + inFile + "\n\nto\n\n" + outFile + "\n\ncompleted." );
					}

				}
				else if ( Utilities.isXLS( inFile ) && Utilities.isEFX( outFile ) )
				{
					xlManager.ConvertExcelToEffects( inFile, outFile );

					if ( !quietMode )
					{
						MessageBox.Show( "Conversion from:\n\n" + inFile + "\n\nto\n\n" + outFile + "\n\ncompleted." );
					}
				}
				else if ( Utilities.isEFX( inFile ) && Utilities.isXLS( outFile ) )
				{
					xlManager.ConvertEffectsToExcel( inFile, outFile );

					if ( !quietMode )
					{
						MessageBox.Show( "Conversion from:\n\n" + inFile + "\n\nto\n\n" + outFile + "\n\ncompleted." );
					}
				}
				else
				{
					// This is reached for any other pairing, such as scx→efx or two xls files.
					Log.Error( "No conversion exists for files: " + inFile + " and " + outFile + "\n" );
					MessageBox.Show( "Error! No conversion is suitable for the input file: \n\n" + inFile + "\n\nand output file: \n\n" + outFile + "\n\nPlease check the filenames!" );
					return;
				}

			}
			else if ( exportType.Equals( "ReportRackLoadout" ) )
			{
				// Rack loadout applies no extension checks to either file name.
				xlManager.WriteRackLoadout( inFile, outFile, columnList, sqlFilterSort );

				if ( !quietMode )
				{
					MessageBox.Show( "Rack Loadout Written:\n\n" + inFile + "\n\nto\n\n" + outFile + "\n\ncompleted." );
				}
			}
		}
	}
}
