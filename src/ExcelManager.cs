/*
 * Converts between spreadsheets and two kinds of database files: .scx files hold an EVENTS table
 * and .efx files hold an EFFECTS table, and both sides are read and written through the ACE OLE DB
 * provider. The two import methods read the first worksheet, copy a bundled empty database to the
 * output path, clear its table, and then build one INSERT statement per worksheet row by matching
 * upper-cased headers to a fixed field list. The three export methods load a table into an
 * UltraDataSource bound to the grid of an invisible FakeForm, and UltraGridExcelExporter writes
 * that grid to disk. The private hex and time helpers format values at these boundaries: ADDR is
 * hex text in spreadsheets and an integer in the databases, and MS becomes clock text in rack
 * loadouts. Each public method opens its own connections, so calls share nothing but the logger.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

using System.Data;
using System.Data.OleDb;
using Infragistics.Win.UltraWinGrid;
using Infragistics.Win.UltraWinGrid.ExcelExport;
using Infragistics.Win.UltraWinDataSource;
using System.Drawing;
using log4net;

namespace ExcelImportExport
{
    /// <summary>
    /// Holds no state beyond the logger. Each conversion is a single self-contained call, so one
    /// instance can run several conversions one after another.
    /// </summary>
    public class ExcelManager
    {
        /// <summary>
        /// Logger that every public method writes progress lines and caught exceptions to. It is
        /// used without a null check.
        /// </summary>
        private log4net.ILog Log;

        public ExcelManager(log4net.ILog log)
        {
            // Every public method calls Log on its first line, so a null logger passed here makes
            // any conversion fail immediately with a NullReferenceException.
            this.Log = log;
        }

        /// <summary>
        /// converts a nibble (0 to 15) into a hex digit
        /// </summary>
        /// <param name="nibble">number to be converted to a hex digit</param>
        /// <returns>string representing a single hex digit</returns>
        private string GetHex(int nibble)
        {
            // Maps 0–15 to "0"–"9" and upper-case "A"–"F", and any other value to an empty string.
            // ToHex only passes values masked to four bits, which are always in range.
            switch (nibble)
            {
                case 0: return "0";
                case 1: return "1";
                case 2: return "2";
                case 3: return "3";
                case 4: return "4";
                case 5: return "5";
                case 6: return "6";
                case 7: return "7";
                case 8: return "8";
                case 9: return "9";
                case 10: return "A";
                case 11: return "B";
                case 12: return "C";
                case 13: return "D";
                case 14: return "E";
                case 15: return "F";
                default: return "";
            }
        }

        /// <summary>
        /// converts a hex digit into a number from 0 to 15
        /// </summary>
        /// <param name="ch">string holding a singe hex digit</param>
        /// <returns>the number from 0 to 15 equal to the passed hex digit</returns>
        private int GetNibble(string ch)
        {
            // Lower-casing first lets one set of cases accept both "A" and "a". Any character that
            // is not a hex digit, and also an empty string, falls to the default and counts as 0.
            ch = ch.ToLower();
            switch (ch)
            {
                case "0": return 0;
                case "1": return 1;
                case "2": return 2;
                case "3": return 3;
                case "4": return 4;
                case "5": return 5;
                case "6": return 6;
                case "7": return 7;
                case "8": return 8;
                case "9": return 9;
                case "a": return 10;
                case "b": return 11;
                case "c": return 12;
                case "d": return 13;
                case "e": return 14;
                case "f": return 15;
                default: return 0;
            }
        }

        /// <summary>
        /// converts an integer to a hex value padded with leading zeros
        /// </summary>
        /// <param name="value">number to be converted</param>
        /// <param name="padding">minimum number of hex digits</param>
        /// <returns>string holding a hex version of the passed value</returns>
        private string ToHex(Int32 value, int padding)
        {
            // Builds the digits from least to most significant by prepending each one. Example: 31
            // gives nibble 15 ("F"); then 31/16 = 1 gives "1F"; then 1/16 = 0 stops the loop. With
            // padding 3 the result is "01F".
            string newHex = "";
            // A do-while is used so that an input of 0 still produces one digit, "0", which
            // padding 3 then turns into "000".
            do
            {
                // Masking with 0x0F keeps the lowest four bits, which make one hex digit, and
                // dividing by 16 then drops those bits.
                Int32 nibble = value & 0x0F;
                newHex = GetHex(nibble) + newHex;
                value = value / 16;
            }
            while (value > 0);

            // Padding only adds zeros and never truncates, so a value needing more digits than
            // padding comes back in full; for example, 4096 with padding 3 gives "1000".
            while (newHex.Length < padding)
                newHex = "0" + newHex;

            return newHex;
        }

        /// <summary>
        /// converts a hex digit string into an integer
        /// </summary>
        /// <param name="val">string holding a hex number</param>
        /// <returns>the number converted from the passed hex string</returns>
        private Int32 FromHexToInt(string val)
        {
            // Accumulates in Horner form: each new digit shifts the running total up by one hex
            // place. Example: "2a" gives 2, then 2*16+10 = 42. An empty string returns 0. Non-hex
            // characters count as digit 0 instead of being skipped, so "1 2" gives 1*256+0*16+2 =
            // 258.
            Int32 newVal = 0;
            for (int i = 0; i < val.Length; i++)
                newVal = (newVal * 16) + GetNibble(val.Substring(i, 1));
            return newVal;
        }

        /// <summary>
        /// removes all spaces from the passed string
        /// </summary>
        /// <param name="str">the string to remove spaces from</param>
        /// <returns>the string with no spaces</returns>
        private string RemoveSpaces(string str)
        {
            // Thin wrapper that passes a single space as the character to strip.
            return RemoveCharacter(str, " ");
        }

        /// <summary>
        /// removes all passed character from the passed string
        /// </summary>
        /// <param name="str">the string to remove character from</param>
        /// <param name="ch">the character to remove from the string</param>
        /// <returns>the string with no characters</returns>
        private string RemoveCharacter(string str, string ch)
        {
            // Compares each one-character substring with ch, so ch is expected to be a single
            // character; a longer ch can never match and the input comes back unchanged. The
            // import methods call this with an apostrophe, so values can sit inside the
            // single-quoted literals they build.
            string destStr = "";
            for (int i = 0; i < str.Length; i++)
                if (!str.Substring(i, 1).StartsWith(ch))
                    destStr += str[i];
            return destStr;
        }

        /// <summary>
        /// reads in the Excel file and creates a new .scx show file from it
        /// Excel Columns should be added to this struct if new data is needed for the .scx file
        /// </summary>
        /// <param name="inFile">Excel (.xls/.xlsx) file to read in</param>
        /// <param name="outFile">new .scx file name to create</param>
        public void ConvertExcelToScript(string inFile, string outFile)
        {
            // Import order: the worksheet is opened and read first, and only then is outFile
            // overwritten with the empty template, EVENTS cleared, and one row inserted per
            // worksheet row. A worksheet with no data rows leaves outFile untouched.
            Log.Info("Starting ConvertExcelToScript");
            // Exact, case-sensitive header that turns off the PFT scaling and POS shortening
            // below. When the worksheet has an "MS" column, PFT values are copied unchanged and
            // POS is kept at full length.
            string pfMS = "MS";
            bool usingPFT = false;
            // Fields of the EVENTS table in column order. Each INSERT lists its values by position
            // only, so any change to this array must stay in step with the template's EVENTS
            // columns. Each entry pairs a name, matched against upper-cased worksheet headers,
            // with an SQL type whose "varchar" prefix decides whether a value is quoted.
            TableField[] scriptTable = new TableField[]
            {
                new TableField("CUE", "smallint", "not null default 0"),
                new TableField("MACRO", "smallint", "default 0"),
                new TableField("GROUP", "varchar(48)"),
                new TableField("TABLE", "varchar(32)"),
                new TableField("MODE", "varchar(32)"),
                new TableField("TIME", "integer", "not null default 0"),
                new TableField("HH", "tinyint", "not null default 0"),
                new TableField("MM", "tinyint", "not null default 0"),
                new TableField("SS", "tinyint", "not null default 0"),
                new TableField("FF", "tinyint", "not null default 0"),
                new TableField("MS", "bigint", "not null default 0"),
                new TableField("NEXT", "varchar(8)"),
                new TableField("EVENT DESCRIPTION", "varchar(52)"),
                new TableField("PFT", "integer", "default 0"),
                new TableField("ADDR", "smallint", "default 0"),
                new TableField("CONTROL", "varchar(32)"),
                new TableField("MODULE", "smallint", "default 0"),
                new TableField("PIN", "smallint", "default 0"),
                new TableField("CGHZ", "smallint", "default 0"),
                new TableField("LOCK1", "varchar(10)"),
                new TableField("LOCK2", "varchar(10)"),
                new TableField("LOCK3", "varchar(10)"),
                new TableField("LOCK4", "varchar(10)"),
                new TableField("LOCK5", "varchar(10)"),
                new TableField("LOCK6", "varchar(10)"),
                new TableField("LOCK7", "varchar(10)"),
                new TableField("LOCK8", "varchar(10)"),
                new TableField("POS", "varchar(10)"),
                new TableField("ANGLE", "varchar(64)"),
                new TableField("QTY", "smallint", "default 0"),
                new TableField("CAL", "smallint", "default 0"),
                new TableField("TYPE", "varchar(36)"),
                new TableField("DUR", "smallint", "default 0"),
                new TableField("EFFECT DESCRIPTION", "varchar(128)"),
                new TableField("REF", "varchar(50)"),
                new TableField("MFG", "varchar(64)"),
                new TableField("MAGAZINE", "varchar(6)"),
                new TableField("PRICE1", "real"),
                new TableField("PRICE2", "real"),
                new TableField("PRICE3", "real"),
                new TableField("CUSTOM1", "varchar(128)"),
                new TableField("CUSTOM2", "varchar(128)"),
                new TableField("CUSTOM3", "varchar(128)"),
                new TableField("CUSTOM4", "varchar(128)"),
                new TableField("CUSTOM5", "varchar(128)"),
                new TableField("CUSTOM6", "varchar(128)"),
                new TableField("CUSTOM7", "varchar(128)"),
                new TableField("CUSTOM8", "varchar(128)"),
                new TableField("PAN", "varchar(255)"),
                new TableField("TILT", "varchar(255)"),
                new TableField("CAMERA", "varchar(255)"),
                new TableField("VISUALREFERENCE", "varchar(255)"),
                new TableField("BEAM", "varchar(255)"),
                new TableField("WORLD", "varchar(64)"),
                new TableField("OBJECT", "varchar(255)"),
                new TableField("PICTURELINK", "varchar(255)"),
                new TableField("VIDEOLINK", "varchar(255)")
            };

            // Name-to-field lookup used when a matched value is written. Hashtable.Add throws on a
            // repeated key, so the field names above must stay distinct.
            Hashtable colHash = new Hashtable();
            for (int i = 0; i < scriptTable.Length; i++)
                colHash.Add(scriptTable[i].name, scriptTable[i]);

            // With "Excel 12.0 XML" as its extended property, the ACE provider reads the workbook
            // as a database in which each worksheet appears as a table.
            OleDbConnection conn = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + inFile + ";Extended Properties=Excel 12.0 XML;");
            OleDbCommand comm;
            OleDbDataReader reader;

            try
            {
                conn.Open();
                // Column 2 of the "Tables" schema rows is TABLE_NAME, so only the first worksheet
                // the provider lists is imported. A workbook with no tables throws here, and the
                // catch below reports it.
                string tableName = conn.GetSchema("Tables").Rows[0].ItemArray[2].ToString();
                comm = new OleDbCommand(string.Format("SELECT * FROM [{0}]", tableName), conn);
                reader = comm.ExecuteReader();
            }
            catch (System.Threading.ThreadInterruptedException)
            {
                // Thread interruption is rethrown ahead of the general catch, so it reaches the
                // caller instead of becoming a message box.
                throw;
            }
            catch (Exception eOuter)
            {
                Log.Warn("ConvertExcelToScript: An unexpected exception was caught reading in the .xls file! - ", eOuter);
                // A failure opening the workbook is logged and shown to the user, and the method
                // returns without creating outFile.
                MessageBox.Show(string.Format("An unexpected exception was caught reading in the .xls file! {0}", eOuter.ToString()));
                return;
            }

            try
            {
                // Everything below runs only when the worksheet has at least one data row. The
                // finally block closes the reader and the workbook connection on every exit,
                // including the early returns inside.
                if (reader.HasRows)
                {
                    // GetSchemaTable returns one row per result column, in column order, so schema
                    // row i describes reader column i.
                    DataTable dt = reader.GetSchemaTable();
                    string[] stringColNames = new String[dt.Rows.Count];
                    int colCount = dt.Rows.Count;
                    object[] repackedCols = new object[dt.Rows.Count];

                    for (int row = 0; row < dt.Rows.Count; row++)
                    {
                        // The MS test uses the header exactly as the workbook gives it, before
                        // upper-casing, so a header "ms" does not count. The upper-cased copy is
                        // what lets "Cue" or "cue" match the field "CUE" later.
                        string colName = (string)dt.Rows[row]["ColumnName"];
                        if (colName == pfMS)
                            usingPFT = true;
                        stringColNames[row] = colName.ToUpper();
                    }

                    // The header list is logged once per run, which shows which worksheet columns
                    // were present when a field comes out empty or defaulted.
                    string colNames = string.Join(", ", stringColNames);
                    Log.Info(string.Format("ConvertExcelToScript: found these columns: {0}", colNames));



                    try
                    {
                        // FileMode.Create overwrites any existing outFile. The stream is closed
                        // before the same file is opened again through OLE DB below.
                        FileStream fs = new FileStream(outFile, FileMode.Create);
                        // The empty_scx resource supplies the database structure, so it must
                        // contain an EVENTS table whose columns line up with scriptTable.
                        byte[] bytes = global::ExcelImportExport.Properties.Resources.empty_scx;
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Close();
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception eOuter)
                    {
                        Log.Warn("ConvertExcelToScript: An unexpected exception was caught creating the new .scx file! - ", eOuter);
                        MessageBox.Show(string.Format("An unexpected exception was caught creating the new .scx file! {0}", eOuter.ToString()));
                        return;
                    }

                    // Declared outside the try so the insert loop and the final Close can use it
                    // after the try ends.
                    OleDbConnection conn2;
                    try
                    {
                        // With no extended properties, the provider opens the copied template as
                        // an Access database rather than as a workbook.
                        conn2 = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + outFile);
                        conn2.Open();
                        // Removes every row the template carries, so the output holds only
                        // imported rows; WHERE TRUE matches all rows.
                        OleDbCommand comm2 = new OleDbCommand("DELETE FROM EVENTS WHERE TRUE", conn2);
                        comm2.ExecuteNonQuery();
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception eOuter)
                    {
                        Log.Warn("ConvertExcelToScript: An unexpected exception was caught formatting the data in the .scx file! - ", eOuter);
                        MessageBox.Show(string.Format("An unexpected exception was caught formatting the data in the .scx file! {0}", eOuter.ToString()));
                        return;
                    }

                    // Collects worksheet headers whose values could not be written as numbers. It
                    // is keyed by header, so each header is reported once however many rows fail,
                    // and it is reported after all rows are processed.
                    Dictionary<string, string> unknownColumns = new Dictionary<string, string>();
                    // Row counter used only in the failure log. It is incremented before each
                    // INSERT is built, so the first data row is logged as row 1.
                    int rowNo = 0;
                    while (reader.Read())
                    {
                        // Every cell is read by header name and turned into text up front, so
                        // later steps work only on strings. Convert.ToString turns DBNull from an
                        // empty cell into an empty string.
                        for (int col = 0; col < colCount; col++)
                            repackedCols[col] = Convert.ToString(reader[stringColNames[col]]);

                        rowNo++;
                        // One value plus a comma is appended per scriptTable field, so the
                        // statement always supplies exactly one value per field, whether or not
                        // the worksheet has that column.
                        string comString = "INSERT INTO EVENTS VALUES (";
                        for (int col = 0; col < scriptTable.Length; col++)
                        {
                            string colVal = null;
                            // Linear search for the worksheet column with the same upper-cased
                            // name. The break below stops at the first match, so with duplicate
                            // headers the earliest one wins.
                            for (int i = 0; i < stringColNames.Length; i++)
                            {
                                if (scriptTable[col].name.CompareTo(stringColNames[i]) == 0)
                                {
                                    // Apostrophes are dropped so the value can be placed between
                                    // single quotes; for example, "it's" is stored as "its".
                                    colVal = RemoveCharacter(repackedCols[i].ToString(), "'");
                                    // ADDR arrives as hex text and is stored as its decimal value:
                                    // "1F" becomes "31", and an empty cell becomes "0".
                                    if (stringColNames[i].CompareTo("ADDR") == 0)
                                        colVal = Convert.ToString(FromHexToInt(colVal));

                                    // When there is no MS column, PFT is scaled by 100: "12"
                                    // becomes "1200". Text that is not a whole number, such as
                                    // "1.5" or an empty cell, becomes "0", because a failed
                                    // TryParse leaves temp at 0.
                                    if (!usingPFT && stringColNames[i].CompareTo("PFT") == 0)
                                    {
                                        Int32 temp = 0;
                                        Int32.TryParse(colVal, out temp);
                                        temp = temp * 100;
                                        colVal = Convert.ToString(temp);

                                    }
                                    // Also only when there is no MS column, POS text is cut to its
                                    // first 16 characters; empty values skip the check.
                                    if (!usingPFT && stringColNames[i].CompareTo("POS") == 0
                                        && !String.IsNullOrEmpty(colVal))
                                    {
                                        colVal = colVal.Length > 16 ? colVal.Substring(0, 16) : colVal;
                                    }
                                    try
                                    {
                                        // Every matched header has a colHash entry, because it
                                        // equals a field name. Fields whose type does not start
                                        // with "varchar" take the numeric path, and all others are
                                        // quoted.
                                        if (!((TableField)colHash[stringColNames[i]]).type.ToLower().StartsWith("varchar"))
                                        {
                                            // if the original value is null, replace with zero...
                                            if (colVal.Length == 0)
                                            {
                                                comString += "0";
                                            }
                                            else
                                            {
                                                // if the string value has a comman, replace it with a decimal.
                                                colVal = colVal.Replace(',', '.');
                                                double number;
                                                // After the comma swap, "2,5" parses as 2.5 under
                                                // the invariant culture, while "1,234.5" becomes
                                                // "1.234.5", fails, and goes to the catch below. The
                                                // checked text, not the parsed number, is what is
                                                // appended to the statement.
                                                if (!double.TryParse(colVal, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                                                    throw new FormatException(string.Format("'{0}' is not a number", colVal));
                                                comString += colVal;
                                            }
                                        }
                                        else
                                        {
                                            // Text fields are quoted as they are; only POS is
                                            // shortened above, and then only when there is no MS
                                            // column.
                                            comString += "'" + colVal + "'";
                                        }
                                    }
                                    catch (System.Threading.ThreadInterruptedException)
                                    {
                                        throw;
                                    }
                                    catch (Exception)
                                    {
                                        // A value that is not a number records its header and the
                                        // offending text, and 0 is written in its place so the row
                                        // is still inserted.
                                        unknownColumns[stringColNames[i]] = colVal;
                                        comString += "0";
                                    }
                                    // Stops at the first matching worksheet column. colVal is now
                                    // non-null, which keeps the default step below from appending
                                    // a second value for this field.
                                    break;
                                }
                            }
                            // colVal is still null only when no worksheet header matched this
                            // field. Numeric fields then get 0 and text fields an empty string, so
                            // a sheet with only a few columns still produces complete rows.
                            if (colVal == null)
                            {
                                // If we don't have a string value, determine if it is a number or string and set it to the appropriate default...
                                if (!scriptTable[col].type.ToLower().StartsWith("varchar"))
                                {
                                    comString += "0";
                                }
                                else
                                {
                                    comString += "''";
                                }
                            }

                            comString += ",";
                        }
                        // Drops the comma added after the last field before the VALUES list is
                        // closed.
                        comString = comString.Substring(0, comString.Length - 1);
                        comString += ")";
                        try
                        {
                            // Each row is a separate statement with no surrounding transaction, so
                            // rows inserted before a failure remain in outFile.
                            OleDbCommand comm2 = new OleDbCommand(comString, conn2);
                            comm2.ExecuteNonQuery();
                        }
                        catch (System.Threading.ThreadInterruptedException)
                        {
                            throw;
                        }
                        catch (Exception eOuter)
                        {
                            // A failed insert logs the exception, the row's original cell texts,
                            // the statement, and the headers flagged so far, then returns. The
                            // remaining worksheet rows are not imported, and no message box is
                            // shown for this case.
                            Log.Warn("ConvertExcelToScript: An unexpected exception was caught writing data to .scx file! - ", eOuter);
                            var origRowValues = String.Join("}, {", repackedCols);
                            Log.Warn(string.Format("ConvertExcelToScript: Original row {0} values: {{{1}}}", rowNo, origRowValues));
                            Log.WarnFormat("ConvertExcelToScript: {0}", comString);
                            var unclist = String.Join(",", unknownColumns.Keys);
                            Log.WarnFormat("ConvertExcelToScript: Problems found with these columns : {0}", unclist);
                            
                            return;
                        }
                    }

                    // Headers with bad numeric values are reported once, after all rows are in,
                    // both in the log and in a message box.
                    if (unknownColumns.Keys.Count > 0)
                    {
                        string unklist = String.Join(",", unknownColumns.Keys);
                        Log.WarnFormat("ConvertExcelToScript: Problems found with these columns : {0}", unklist);
                        MessageBox.Show(string.Format("Problems found with these columns : {0}", unklist));
                    }

                    conn2.Close();
                }

            }
            finally
            {
                // Runs on every exit from the try, including the returns taken when the output
                // file cannot be created, opened or written.
                reader.Close();
                conn.Close();
            }
            Log.Info("ConvertExcelToScript: Done");

        }

        /// <summary>
        /// compiles an Excel file out of the known columns in the passed .scx file
        /// </summary>
        /// <param name="inFile">the .scx file to read in</param>
        /// <param name="outFile">the new Excel .xlsx file to write out</param>
        /// <param name="columnList">a comma seperated list of column names to insert into the spreadsheet - all columns if str is null or empty</param>
        /// <param name="sqlFilterSort">the SQL string with all column names Cue-Videolink (or none if str is null or empty)</param>
        public void ConvertScriptToExcel(string inFile, string outFile, string columnList, string sqlFilterSort)
        {
            // Export steps: open the .scx file, select the requested columns from EVENTS, mirror
            // them into an UltraDataSource with matching grid band columns, copy every row, and
            // hand the grid to the exporter. Failures are logged only: nothing is shown to the
            // user, and only thread interruption is rethrown.
            Log.Info("Starting ConvertScriptToExcel, opening OleDbConnection...");
            OleDbConnection conn = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + inFile);
            try {
                conn.Open();
            }
            catch (System.Threading.ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception eOuter)
            {
                Log.Warn("ConvertScriptToExcel: An unexpected exception was caught opening OleDbConnection! - ", eOuter);
                // If the database cannot be opened, the method returns without creating outFile.
                return;
            }
            conn.GetSchema("Views");

            string columnsString = "";
            // A null or empty column list selects every column, in table order.
            if (string.IsNullOrEmpty(columnList))
            {
                columnsString = "*";
            }
            else
            {
                // Each comma-separated name is wrapped in brackets so names containing spaces
                // work; for example, "CUE,EVENT DESCRIPTION" becomes "[CUE],[EVENT DESCRIPTION]".
                string[] columnListStrings = columnList.Split(',');
                for (int i = 0; i < columnListStrings.Length; i++)
                {
                    columnsString += "[" + columnListStrings[i] + "],";
                }
                // Removes the comma after the last bracketed name.
                columnsString = columnsString.Substring(0, columnsString.Length - 1); // strip of final comma
            }

            
            Log.Info("ConvertScriptToExcel: Opening OleDbCommand for the reader...");
            // sqlFilterSort is appended verbatim after "FROM EVENTS ", so it must be empty or a
            // complete trailing clause such as WHERE or ORDER BY. A null value concatenates as
            // nothing.
            OleDbCommand comm = new OleDbCommand("SELECT " + columnsString + " FROM EVENTS " + sqlFilterSort, conn);
            
            OleDbDataReader reader;
            try
            {
                // A column list or trailing clause the provider rejects fails here; the failure is
                // logged, the connection closed, and no spreadsheet is written.
                reader = comm.ExecuteReader();
            }
            catch (System.Threading.ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception eOuter)
            {
                Log.Warn("ConvertScriptToExcel: An unexpected exception was caught opening reader! - ", eOuter);
                conn.Close();
                return;
            }

            try
            {
                // An empty result writes no spreadsheet at all; only a log line records it.
                if (reader.HasRows)
                {
                    Log.Info("ConvertScriptToExcel: Reading rows and creating UltraGridBands...");
                    DataTable dt = reader.GetSchemaTable();
                    UltraDataSource ds = new UltraDataSource();
                    UltraGridBand band = new UltraGridBand("Band 0", -1);
                    String[] colNames = new String[dt.Rows.Count];
                    System.Type[] tTypes = new System.Type[dt.Rows.Count];

                    for (int row = 0; row < dt.Rows.Count; row++)
                    {
                        string colName = (string)dt.Rows[row]["ColumnName"];
                        Type colType;
                        // ADDR gets a string column type because each of its values is replaced by
                        // hex text below. The name comparison ignores case.
                        if (colName.ToLower().CompareTo("addr") == 0)
                            colType = System.Type.GetType("System.String");
                        else
                            colType = (System.Type)dt.Rows[row]["DataType"];
                        // Slots are filled by the reader's ordinal for each name, so colNames and
                        // tTypes follow the result's column order.
                        int dataOrdinal = reader.GetOrdinal(colName);

                        colNames[dataOrdinal] = colName;
                        tTypes[dataOrdinal] = colType;
                    }
                    // The data source and the grid band receive the same columns in the same
                    // order, which lets the row loop below write by position.
                    for (int col = 0; col < dt.Rows.Count; col++)
                    {
                        ds.Band.Columns.Add(colNames[col], tTypes[col]);
                        band.Columns.Add(colNames[col]);
                    }

                    Log.Info("ConvertScriptToExcel: Making call to FakeForm...");
                    // The exported grid belongs to this FakeForm. Showing it at zero opacity and
                    // without a taskbar entry keeps it out of the user's view while it is filled
                    // and exported.
                    FakeForm ff = new FakeForm();
                    ff.Opacity = 0;
                    ff.ShowInTaskbar = false;
                    ff.Show();


                    UltraGrid grid = ff.grid;
                    // The band defined above is added to the grid layout and the data source is
                    // assigned, so rows added to ds are the rows the exporter reads from the grid.
                    grid.DisplayLayout.BandsSerializer.Add(band);
                    grid.DataSource = ds;

                    while (reader.Read())
                    {
                        UltraDataRow newRow = ds.Rows.Add();
                        for (int col = 0; col < colNames.Length; col++)
                        {
                            if (colNames[col].ToLower().CompareTo("addr") == 0)
                            {
                                // Address integers are shown as at least three upper-case hex
                                // digits: 31 becomes "01F" and 4096 becomes "1000". A null ADDR
                                // makes Convert.ToInt32 throw, and the catch below logs it.
                                newRow[col] = ToHex(Convert.ToInt32(reader[colNames[col]]), 3);
                            }
                            else
                            {
                                // Other columns keep the reader's value, which matches the column
                                // type taken from the schema.
                                newRow[col] = reader[colNames[col]];
                            }
                        }
                    }
                    Log.Info("ConvertScriptToExcel: calling UltraWinGrid to ExcelExporter...");
                    UltraGridExcelExporter exporter = new UltraGridExcelExporter();
                    // The exporter writes the grid's columns and rows to outFile in the file
                    // format chosen by the caller's path.
                    exporter.Export(grid, outFile);
                }
                else
                {
                    Log.Info("ConvertScriptToExcel: reader had no rows!");
                }
            }
            catch (System.Threading.ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception eOuter)
            {
                Log.Warn("ConvertScriptToExcel: An unexpected exception was caught during Excel construction! - ", eOuter);
                conn.Close();
                return;
            }
            finally
            {
                // Runs on every path out of the try, including the return from the catch.
                reader.Close();
                conn.Close();
            }
            Log.Info("ConvertScriptToExcel Complete");


        }

        /// <summary>
        /// reads in the Excel file and creates a new .efx file from it
        /// Excel Columns should be added to this struct if new data is needed for the .efx file
        /// </summary>
        /// <param name="inFile">Excel (.xls/.xlsx) file to read in</param>
        /// <param name="outFile">new .efx file name to create</param>
        public void ConvertExcelToEffects(string inFile, string outFile)
        {
            // Follows the same steps as ConvertExcelToScript, but into the EFFECTS table of a .efx
            // template, with a generated row number as the first value and fixed length cuts on
            // text fields. Unlike the script import, an exception escaping the row handling is
            // shown, logged and rethrown to the caller.
            Log.Info("Starting ConvertExcelToEffects");
            // Here a header spelled exactly "CUSTOM5" is what turns off the PFT scaling below.
            string pfMS = "CUSTOM5";
            bool usingPFT = false;
            // Field order must match the EFFECTS columns that follow its first column, because the
            // INSERT supplies rowNo first and the rest by position.
            TableField[] effTable = new TableField[]
            {
                new TableField("CAL", "smallint", "default 0"),
                new TableField("TYPE", "varchar(36)"),
                new TableField("PFT", "integer", "default 0"),
                new TableField("DUR", "smallint", "default 0"),
                new TableField("EFFECT DESCRIPTION", "varchar(128)"),
                new TableField("REF", "varchar(50)"),
                new TableField("MFG", "varchar(64)"),
                new TableField("MAGAZINE", "varchar(6)"),
                new TableField("PRICE1", "real"),
                new TableField("PRICE2", "real"),
                new TableField("PRICE3", "real"),
                new TableField("CUSTOM1", "varchar(128)"),
                new TableField("CUSTOM2", "varchar(128)"),
                new TableField("CUSTOM3", "varchar(128)"),
                new TableField("CUSTOM4", "varchar(128)"),
                new TableField("CUSTOM5", "varchar(128)"),
                new TableField("VISUALREFERENCE", "varchar(255)"),
                new TableField("BEAM", "varchar(255)"),
                new TableField("PICTURELINK", "varchar(255)"),
                new TableField("VIDEOLINK", "varchar(255)")
            };
            Hashtable colHash = new Hashtable();
            for (int i = 0; i < effTable.Length; i++)
                colHash.Add(effTable[i].name, effTable[i]);

            OleDbConnection conn = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + inFile + ";Extended Properties=Excel 12.0 XML;");
            OleDbCommand comm;
            OleDbDataReader reader;

            try
            {
                conn.Open();
                // As in the script import, only the first worksheet the provider lists is read.
                string tableName = conn.GetSchema("Tables").Rows[0].ItemArray[2].ToString();
                comm = new OleDbCommand(string.Format("SELECT * FROM [{0}]", tableName), conn);
                reader = comm.ExecuteReader();
            }
            catch (System.Threading.ThreadInterruptedException)
            {
                throw;
            }
            catch (Exception eOuter)
            {
                Log.Warn("ConvertExcelToEffects: An unexpected exception was caught reading in the .xls file!", eOuter);
                MessageBox.Show(string.Format("An unexpected exception was caught reading in the .xls file! {0}", eOuter.ToString()));
                return;
            }

            try {

                if (reader.HasRows)
                {
                    DataTable dt = reader.GetSchemaTable();
                    string[] stringColNames = new String[dt.Rows.Count];
                    int colCount = dt.Rows.Count;
                    object[] repackedCols = new object[dt.Rows.Count];

                    for (int row = 0; row < dt.Rows.Count; row++)
                    {
                        string colName = (string)dt.Rows[row]["ColumnName"];
                        if (colName == pfMS)
                            usingPFT = true;
                        stringColNames[row] = colName.ToUpper();
                    }

                    string colNames = string.Join(", ", stringColNames);
                    Log.Info(string.Format("ConvertExcelToEffects: found these columns: {0}", colNames));

                    try {
                        // Overwrites outFile with the empty effects template before it is opened
                        // as a database below.
                        FileStream fs = new FileStream(outFile, FileMode.Create);
                        byte[] bytes = global::ExcelImportExport.Properties.Resources.empty_efx;
                        fs.Write(bytes, 0, bytes.Length);
                        fs.Close();
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception eOuter)
                    {
                        Log.Warn("ConvertExcelToEffects: An unexpected exception was caught creating the new .efx file!", eOuter);
                        MessageBox.Show(string.Format("An unexpected exception was caught creating the new .efx file! {0}", eOuter.ToString()));
                        return;
                    }


                    OleDbConnection conn2;
                    try {
                        conn2 = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + outFile);
                        conn2.Open();
                        // Clears every row the template holds before the imported rows are added.
                        OleDbCommand comm2 = new OleDbCommand("DELETE FROM EFFECTS WHERE TRUE", conn2);
                        comm2.ExecuteNonQuery();
                    }
                    catch (System.Threading.ThreadInterruptedException)
                    {
                        throw;
                    }
                    catch (Exception eOuter)
                    {
                        Log.Warn("ConvertExcelToEffects: An unexpected exception was caught formatting the data in the .efx file!", eOuter);
                        MessageBox.Show(string.Format("An unexpected exception was caught formatting the data in the .efx file! {0}", eOuter.ToString()));
                        return;
                    }

                    Dictionary<string, string> unknownColumns = new Dictionary<string, string>();
                    // Numbering starts at 0. Because the failure log runs after the increment, the
                    // first row is logged as 1.
                    int rowNo = 0;
                    while (reader.Read())
                    {
                        for (int col = 0; col < colCount; col++)
                            repackedCols[col] = Convert.ToString(reader[stringColNames[col]]);

                        // The post-increment puts the current count in the leading value, so rows
                        // are numbered 0, 1, 2 in worksheet order.
                        string comString = "INSERT INTO EFFECTS VALUES (" + rowNo++ + ",";
                        for (int col = 0; col < effTable.Length; col++)
                        {
                            string colVal = null;
                            for (int i = 0; i < stringColNames.Length; i++)
                            {
                                if (effTable[col].name.CompareTo(stringColNames[i]) == 0)
                                {
                                    colVal = RemoveCharacter(repackedCols[i].ToString(), "'");
                                    if (stringColNames[i].CompareTo("ADDR") == 0)
                                        colVal = Convert.ToString(FromHexToInt(colVal));

                                    // Same ×100 scaling as the script import, applied when no
                                    // CUSTOM5 header exists; for example, "7" becomes "700".
                                    if (!usingPFT && stringColNames[i].CompareTo("PFT") == 0)
                                    {
                                        Int32 temp = 0;
                                        Int32.TryParse(colVal, out temp);
                                        temp = temp * 100;
                                        colVal = Convert.ToString(temp);
                                    }
                                    try
                                    {
                                        if (!((TableField)colHash[stringColNames[i]]).type.ToLower().StartsWith("varchar"))
                                        {
                                            // if the original value is null, replace with zero...
                                            if (colVal.Length == 0)
                                            {
                                                comString += "0";
                                            }
                                            else
                                            {
                                                // if the string value has a comman, replace it with a decimal.
                                                colVal = colVal.Replace(',', '.');
                                                double number;
                                                if (!double.TryParse(colVal, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                                                    throw new FormatException(string.Format("'{0}' is not a number", colVal));
                                                comString += colVal;
                                            }
                                        }
                                        else
                                        {
                                            // Text values are cut by header to fixed lengths: TYPE
                                            // to 35 characters, and the other listed fields to the
                                            // size in their varchar type. For example, a
                                            // 300-character BEAM keeps its first 255 characters.
                                            if (stringColNames[i].CompareTo("TYPE") == 0 && colVal.Length > 35)
                                                colVal = colVal.Substring(0, 35);
                                            if (stringColNames[i].CompareTo("EFFECT DESCRIPTION") == 0 && colVal.Length > 128)
                                                colVal = colVal.Substring(0, 128);
                                            if (stringColNames[i].CompareTo("REF") == 0 && colVal.Length > 50)
                                                colVal = colVal.Substring(0, 50);
                                            if (stringColNames[i].CompareTo("MFG") == 0 && colVal.Length > 64)
                                                colVal = colVal.Substring(0, 64);
                                            if (stringColNames[i].CompareTo("MAGAZINE") == 0 && colVal.Length > 6)
                                                colVal = colVal.Substring(0, 6);
                                            if (stringColNames[i].CompareTo("CUSTOM1") == 0 && colVal.Length > 128)
                                                colVal = colVal.Substring(0, 128);
                                            if (stringColNames[i].CompareTo("CUSTOM2") == 0 && colVal.Length > 128)
                                                colVal = colVal.Substring(0, 128);
                                            if (stringColNames[i].CompareTo("CUSTOM3") == 0 && colVal.Length > 128)
                                                colVal = colVal.Substring(0, 128);
                                            if (stringColNames[i].CompareTo("CUSTOM4") == 0 && colVal.Length > 128)
                                                colVal = colVal.Substring(0, 128);
                                            if (stringColNames[i].CompareTo("CUSTOM5") == 0 && colVal.Length > 128)
                                                colVal = colVal.Substring(0, 128);
                                            if (stringColNames[i].CompareTo("VISUALREFERENCE") == 0 && colVal.Length > 255)
                                                colVal = colVal.Substring(0, 255);
                                            if (stringColNames[i].CompareTo("BEAM") == 0 && colVal.Length > 255)
                                                colVal = colVal.Substring(0, 255);
                                            if (stringColNames[i].CompareTo("PICTURELINK") == 0 && colVal.Length > 255)
                                                colVal = colVal.Substring(0, 255);
                                            if (stringColNames[i].CompareTo("VIDEOLINK") == 0 && colVal.Length > 255)
                                                colVal = colVal.Substring(0, 255);
                                            comString += "'" + colVal + "'";
                                        }
                                    }
                                    catch (System.Threading.ThreadInterruptedException)
                                    {
                                        throw;
                                    }
                                    catch (Exception eOuter)
                                    {
                                        // Unlike the script import, the stored value is the
                                        // exception text rather than the cell value. Only the keys
                                        // are ever reported.
                                        unknownColumns[stringColNames[i]] = eOuter.ToString();
                                        comString += "0";
                                    }
                                    break;
                                }
                            }
                            // Fields with no matching header get 0 or an empty string, by type,
                            // exactly as in the script import.
                            if (colVal == null)
                            {
                                // If we don't have a string value, determine if it is a number or string and set it to the appropriate default...
                                if (!effTable[col].type.ToLower().StartsWith("varchar"))
                                {
                                    comString += "0";
                                }
                                else
                                {
                                    comString += "''";
                                }
                            }
                            comString += ",";
                        }
                        comString = comString.Substring(0, comString.Length - 1);
                        comString += ")";
                        try
                        {
                            OleDbCommand comm2 = new OleDbCommand(comString, conn2);
                            comm2.ExecuteNonQuery();
                        }
                        catch (System.Threading.ThreadInterruptedException)
                        {
                            throw;
                        }
                        catch (Exception eOuter)
                        {
                            // On insert failure the method logs and returns without rethrowing.
                            // The outer catch is not reached, and rows already inserted stay in
                            // outFile.
                            Log.Warn("ConvertExcelToEffects: An unexpected exception was caught writing data to .efx file! - ", eOuter);
                            var origRowValues = String.Join("}, {", repackedCols);
                            Log.Warn(string.Format("ConvertExcelToEffects: Original row {0} values: {{{1}}}", rowNo, origRowValues));
                            Log.WarnFormat("ConvertExcelToEffects: {0}", comString);

                            if (unknownColumns.Count > 0)
                            {
                                var unclist = String.Join(",", unknownColumns.Keys);
                                Log.WarnFormat("ConvertExcelToEffects: Problems found with these columns : {0}", unclist);
                            }
                            
                            return;
                        }
                    }

                    // Bad numeric headers are reported once, after all rows, in the log and in a
                    // message box.
                    if (unknownColumns.Keys.Count > 0)
                    {
                        string unklist = String.Join(",", unknownColumns.Keys);
                        Log.WarnFormat("ConvertExcelToEffects: Problems found with these columns : {0}", unklist);
                        MessageBox.Show(string.Format("Problems found with these columns : {0}", unklist));
                    }

                    conn2.Close();
                }
            }
            catch (Exception eOuter)
            {
                // Any other exception raised in the row handling is shown with its stack trace,
                // logged and rethrown; the finally block then closes the reader and connection.
                Log.Warn("ConvertExcelToEffects: Exception caught in XLS to EFX!", eOuter);
                MessageBox.Show("Exception caught in XLS to EFX:\n" + eOuter.Message + "\n" + eOuter.StackTrace);
                throw;
            }
            finally
            {
                reader.Close();
                conn.Close();
                // The completion line is logged even when the method leaves through an exception.
                Log.Info("ConvertExcelToEffects Complete.");
            }
        }

        /// <summary>
        /// compiles an Excel file out of the known columns in the passed .efx file
        /// </summary>
        /// <param name="inFile">the .efx file to read in</param>
        /// <param name="outFile">the new Excel .xlsx file to write out</param>
        public void ConvertEffectsToExcel(string inFile, string outFile)
        {
            // Exports every EFFECTS column except EFFECTID through the same invisible-grid route
            // as ConvertScriptToExcel. Opening the database and the reader happens outside the
            // try, so failures there go to the caller without a message box.
            Log.Info("Starting ConvertEffectsToExcel.");
            OleDbConnection conn = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + inFile);
            conn.Open();
            conn.GetSchema("Views");

            OleDbCommand comm = new OleDbCommand("SELECT * FROM EFFECTS", conn);
            OleDbDataReader reader = comm.ExecuteReader();
            try
            {
                if (reader.HasRows)
                {
                    DataTable dt = reader.GetSchemaTable();
                    UltraDataSource ds = new UltraDataSource();
                    UltraGridBand band = new UltraGridBand("Band 0", -1);
                    String[] colNames = new String[dt.Rows.Count];
                    System.Type[] tTypes = new System.Type[dt.Rows.Count];
                    // Counts the kept columns. colNames is sized for all schema rows, so when
                    // EFFECTID is skipped the last slot stays null, and the row loop below passes
                    // over it.
                    int actualRows = 0;
                    for (int row = 0; row < dt.Rows.Count; row++)
                    {
                        string colName = (string)dt.Rows[row]["ColumnName"];
                        // The match ignores case, so "EffectID" and "EFFECTID" are both dropped.
                        if (colName.ToLower().CompareTo("effectid") == 0)
                        {
                            // skip...
                        }
                        else
                        {
                            Type colType;
                            // ADDR is held as text because its value is replaced by hex digits
                            // below.
                            if (colName.ToLower().CompareTo("addr") == 0)
                                colType = System.Type.GetType("System.String");
                            else
                                colType = (System.Type)dt.Rows[row]["DataType"];
                            colNames[actualRows] = colName;
                            tTypes[actualRows] = colType;
                            actualRows++;
                        }
                    }
                    // Only the kept columns go into the data source and band, packed from the
                    // front in schema order.
                    for (int col = 0; col < actualRows; col++)
                    {
                        ds.Band.Columns.Add(colNames[col], tTypes[col]);
                        band.Columns.Add(colNames[col]);
                    }

                    FakeForm ff = new FakeForm();
                    ff.Opacity = 0;
                    ff.ShowInTaskbar = false;
                    ff.Show();

                    UltraGrid grid = ff.grid;
                    grid.DisplayLayout.BandsSerializer.Add(band);
                    grid.DataSource = ds;

                    while (reader.Read())
                    {
                        UltraDataRow newRow = ds.Rows.Add();
                        for (int col = 0; col < colNames.Length; col++)
                        {
                            // Skips the empty trailing slot left by the EFFECTID skip. The index
                            // col still lines up with the data source columns, because kept
                            // columns were packed from the front.
                            if (!string.IsNullOrEmpty(colNames[col]))
                            {
                                if (colNames[col].ToLower().CompareTo("addr") == 0)
                                {
                                    // Same three-digit hex formatting as the script export: 10
                                    // becomes "00A".
                                    newRow[col] = ToHex(Convert.ToInt32(reader[colNames[col]]), 3);
                                }
                                else
                                {
                                    newRow[col] = reader[colNames[col]];
                                }
                            }
                        }
                    }
                    UltraGridExcelExporter exporter = new UltraGridExcelExporter();
                    exporter.Export(grid, outFile);
                }
            }
            catch (Exception eOuter)
            {
                // Errors are shown and logged, then rethrown to the caller; the finally block
                // still closes the reader and connection.
                MessageBox.Show("Exception caught in EFX to XLS:\n" + eOuter.Message + "\n" + eOuter.StackTrace);
                Log.Info("ConvertExcelToEffects Exception:", eOuter);
                throw;
            }
            finally
            {
                reader.Close();
                conn.Close();
                Log.Info("ConvertExcelToEffects Complete.");
            }
        }

        /// <summary>
        /// More fancy version of ConvertScriptToExcel, can be used for a rack loadout version...
        /// </summary>
        /// <param name="inFile">the .scx file to read in</param>
        /// <param name="outFile">the new Excel file to create</param>
        /// <param name="columnList">a comma seperated list of column names to insert into the spreadsheet</param>
        /// <param name="sqlFilterSort">the SQL string with all column names Cue-Videolink - (or will crash program if invalid!)</param>
        public void WriteRackLoadout(string inFile, string outFile, string columnList, string sqlFilterSort)
        {
            // Builds a rack loadout sheet from EVENTS. Selected columns are copied as in
            // ConvertScriptToExcel but shown under swapped headers, and MS is rendered as clock
            // text. Each run of consecutive rows sharing POS, CUSTOM2 and CUSTOM4 is followed by a
            // colored tally row with the summed QTY and then a blank separator. Only the export
            // step is guarded; failures while opening or reading go to the caller.
            Log.Info("Start WriteRackLoadout(" + inFile + ", " + outFile + ")");
            // These are the column names that we are renameing...
            NameSwaps[] nameSwapList = new NameSwaps[]
            {
                new NameSwaps("CUE", "CUE", 0),
                new NameSwaps("MACRO", "MACRO",0),
                new NameSwaps("GROUP", "RACK SIZE", 0),
                new NameSwaps("TABLE", "RACK WEIGHT", 0),
                new NameSwaps("MODE", "RACK MATERIAL", 0),
                new NameSwaps("TIME", "TIME", 0),
                new NameSwaps("HH", "HH", 0),
                new NameSwaps("MM", "MM", 0),
                new NameSwaps("SS", "SS", 0),
                new NameSwaps("FF", "FF", 0),
                new NameSwaps("MS", "TIME", 0),
                new NameSwaps("NEXT", "NEXT", 0),
                new NameSwaps("Event Description", "Event Description", 0),
                new NameSwaps("PFT", "PFT",0),
                new NameSwaps("ADDR", "ADDR", 0),
                new NameSwaps("CONTROL", "CONTROL", 0),
                new NameSwaps("MODULE", "MODULE", 0),
                new NameSwaps("PIN", "PIN", 0),
                new NameSwaps("CGHZ", "CGHZ", 0),
                new NameSwaps("LOCK1", "LOCK1", 0),
                new NameSwaps("LOCK2", "LOCK2", 0),
                new NameSwaps("LOCK3", "LOCK3", 0),
                new NameSwaps("LOCK4", "LOCK4", 0),
                new NameSwaps("LOCK5", "LOCK5", 0),
                new NameSwaps("LOCK6", "LOCK6", 0),
                new NameSwaps("LOCK7", "LOCK7", 0),
                new NameSwaps("LOCK8", "LOCK8", 0),
                new NameSwaps("POS", "POS", 0),
                new NameSwaps("ANGLE", "ANGLE", 0),
                new NameSwaps("QTY", "QTY", 0),
                new NameSwaps("CAL", "CAL", 0),
                new NameSwaps("TYPE", "TYPE", 0),
                new NameSwaps("DUR", "DUR", 0),
                new NameSwaps("Effect Description", "Effect Description", 0),
                new NameSwaps("REF", "REF", 0),
                new NameSwaps("MFG", "MFG", 0),
                new NameSwaps("MAGAZINE", "MAGAZINE", 0),
                new NameSwaps("PRICE1", "PRICE1", 0),
                new NameSwaps("PRICE2", "PRICE2", 0),
                new NameSwaps("PRICE3", "PRICE3", 0),
                new NameSwaps("CUSTOM1", "RACKABLE", 0),
                new NameSwaps("CUSTOM2", "RACK NAME", 0),
                new NameSwaps("CUSTOM3", "ADDRESS", 0),
                new NameSwaps("CUSTOM4", "INST", 0),
                new NameSwaps("CUSTOM5", "ROW", 0),
                new NameSwaps("CUSTOM6", "TUBE", 0),
                new NameSwaps("CUSTOM7", "RACK MFG", 0),
                new NameSwaps("CUSTOM8", "RACK REF", 0),
                new NameSwaps("PAN", "PAN", 0),
                new NameSwaps("TILT", "TILT", 0),
                new NameSwaps("CAMERA", "TUBECOUNT", 0),
                new NameSwaps("VISUALREFERENCE", "VISUALREFERENCE", 0),
                new NameSwaps("BEAM", "BEAM", 0),
                new NameSwaps("WORLD", "WORLD", 0),
                new NameSwaps("OBJECT", "OBJECT", 0),
                new NameSwaps("PICTURELINK", "PICTURELINK", 0),
                new NameSwaps("VIDEOLINK", "VIDEOLINK", 0)
            };
            // Keys are the original column names with exact case, since Dictionary compares
            // ordinally by default. The schema loop below indexes this dictionary directly, so
            // every selected column must appear here under that exact name, or
            // KeyNotFoundException is thrown.
            Dictionary<string, NameSwaps> nameSwapHash = new Dictionary<string, NameSwaps>();
            for (int i = 0; i < nameSwapList.Length; i++)
                nameSwapHash.Add(nameSwapList[i].origName, nameSwapList[i]);

            // open database connection...
            OleDbConnection conn = new OleDbConnection("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + inFile);
            // The open happens outside any try, so a bad path throws to the caller.
            conn.Open();
            Log.Info("Database " + inFile + " open and ready to read...");

            conn.GetSchema("Views");

            // Do the column selection....

            string columnsString = "";
            if (string.IsNullOrEmpty(columnList))
            {
                columnsString = "*";
            }
            else
            {
                // Builds the same bracketed list as ConvertScriptToExcel; for example, "POS,QTY"
                // becomes "[POS],[QTY]".
                string[] columnListStrings = columnList.Split(',');
                for (int i = 0; i < columnListStrings.Length; i++)
                {
                    columnsString += "[" + columnListStrings[i] + "],";
                }
                columnsString = columnsString.Substring(0, columnsString.Length - 1); // strip of final comma
            }

            Log.Info("SELECT " + columnsString + " FROM EVENTS " + sqlFilterSort);
            // sqlFilterSort is appended verbatim, so ordering rows by the grouping columns is up
            // to the caller. The tally logic below only compares each row with the one before it.
            OleDbCommand comm = new OleDbCommand("SELECT " + columnsString + " FROM EVENTS " + sqlFilterSort, conn);
            OleDbDataReader reader = comm.ExecuteReader();
            if (reader.HasRows)
            {
                Log.Info("Reader.HasRows...");
                DataTable dt2 = reader.GetSchemaTable();
                UltraDataSource ds = new UltraDataSource();
                UltraGridBand band = new UltraGridBand("Band 0", -1);
                String[] colNames = new String[dt2.Rows.Count];
                System.Type[] tTypes = new System.Type[dt2.Rows.Count];

                // Get the column names and types...
                for (int row = 0; row < dt2.Rows.Count; row++)
                {
                    string colName = (string)dt2.Rows[row]["ColumnName"];
                    Type colType;
                    // MS gets a string column because its value is replaced by MStoHMS text.
                    if (colName.ToLower().CompareTo("ms") == 0)
                    {
                        colType = System.Type.GetType("System.String");
                    }
                    else
                    {
                        colType = (System.Type)dt2.Rows[row]["DataType"];
                    }
                    int dataOrdinal = reader.GetOrdinal(colName);

                    colNames[dataOrdinal] = colName;
                    tTypes[dataOrdinal] = colType;
                    // Records where each original column sits in the result; the row loop uses
                    // this to find POS, CUSTOM2, CUSTOM3, CUSTOM4, CAMERA and QTY. A column left
                    // out of the selection keeps the colIndex its entry was built with (0 for
                    // every entry here) and is then read from the first column.
                    nameSwapHash[colName].colIndex = dataOrdinal;
                }
                Log.Info("Create header names...");

                // Create the table with the appropriate column names and types...
                for (int col = 0; col < dt2.Rows.Count; col++)
                {
                    ds.Band.Columns.Add(colNames[col], tTypes[col]);
                    Log.Info("Column name " + colNames[col]);
                    // In this case we insert the swaped names that were set above.
                    // NOTE - This means that name lookups are mostly useless because
                    // the column names in the main def below use the swapped names
                    // now and not the original names! Be aware of this!!!
                    if (nameSwapHash.ContainsKey(colNames[col]))
                    {
                        Log.Info("    Swapped to " + nameSwapHash[colNames[col]].swapName);
                        // The second argument is the header shown in the export, so CUSTOM2
                        // appears as "RACK NAME" and CAMERA as "TUBECOUNT". The column key stays
                        // the original name, which is what the data source and the row code use.
                        band.Columns.Add(colNames[col], nameSwapHash[colNames[col]].swapName);
                    }
                    else
                    {
                        band.Columns.Add(colNames[col]);
                    }
                    if (colNames[col].ToLower().CompareTo("custom1") == 0)
                    {
                        // The CUSTOM1 column is kept in the data but hidden in the grid.
                        // band.Columns[col] is that column because columns were added in the same
                        // order as col.
                        band.Columns[col].Hidden = true;
                    }
                }
                Log.Info("Created table with matching columns...");

                // Create our external form to run the grid on...
                FakeForm df = new FakeForm();
                df.Opacity = 0;
                df.ShowInTaskbar = false;
                df.Show();

                // Create the grid and assign its table...
                UltraGrid grid = df.grid;
                grid.DisplayLayout.BandsSerializer.Add(band);
                grid.DataSource = ds;

                Log.Info("Reading rest of table rows and creating grid rows...");
                // Tally state: the previous row's group key (POS, CUSTOM2, CUSTOM4), its CAMERA
                // text, and the QTY summed since the group began.
                string lastRow = "";
                string lastName = "";
                string lastColor = "";
                int totalQty = 0;
                string lastCamera = "";
                // first makes the first record seed the last* values, so no tally is emitted
                // before it.
                bool first = true;
                UltraDataRow newRow;

                // Loop through all the rows from the database to...
                while (reader.Read())
                {
                    bool doTally = false;
                    newRow = ds.Rows.Add();

                    // The group values are read by the ordinals recorded in the schema loop, not
                    // by name.
                    string currRow = Convert.ToString(reader[nameSwapHash["POS"].colIndex]);
                    string currName = Convert.ToString(reader[nameSwapHash["CUSTOM2"].colIndex]);
                    string currColor = Convert.ToString(reader[nameSwapHash["CUSTOM4"].colIndex]);
                    string camera = Convert.ToString(reader[nameSwapHash["CAMERA"].colIndex]);
                    // QTY must convert to an integer; a null QTY makes Convert.ToInt32 throw,
                    // which ends the method with an exception.
                    Int32 currQty = Convert.ToInt32(reader[nameSwapHash["QTY"].colIndex]);
                    if (first)
                    {
                        lastRow = currRow;
                        lastName = currName;
                        lastColor = currColor;
                        lastCamera = camera;
                    }

                    // A change in any of the three key values closes the previous group. The row
                    // already added for this record becomes the tally row, carrying the previous
                    // key and total; a blank separator row follows, and a fresh row is added for
                    // the record itself.
                    if (currRow != lastRow || currName != lastName || currColor != lastColor)
                    {
                        Log.Info("Doing tally for " + currRow + " - " + currName);
                        newRow[nameSwapHash["POS"].colIndex] = lastRow;
                        newRow[nameSwapHash["CUSTOM2"].colIndex] = lastName;
                        newRow[nameSwapHash["CUSTOM4"].colIndex] = lastColor;
                        newRow[nameSwapHash["QTY"].colIndex] = totalQty;
                        // The tally row is light gray when the group had no CUSTOM2 value and
                        // light cyan otherwise.
                        if (lastName.CompareTo("") == 0)
                        {
                            // blank row...
                            grid.Rows[newRow.Index].Appearance.BackColor = Color.LightGray; //must have color!
                        }
                        else
                        {
                            grid.Rows[newRow.Index].Appearance.BackColor = Color.LightCyan; //empty rows want color!
                        }
                        // if the material has a color, do total qty percentages...
                        if (!string.IsNullOrEmpty(lastName) 
                            && !lastName.Equals("<<NOMATCH>>")
                            && !string.IsNullOrEmpty(lastColor))
                        {
                            // The percentage is the group's QTY total against the CAMERA value,
                            // truncated: a total of 30 with CAMERA "40" gives 75 and the label
                            // "Total Qty (75%)". A CAMERA that is empty, not a number, or 0 leaves
                            // pct at 0. The CUSTOM3 cell color comes from Utilities.makeRG applied
                            // to pct/100.
                            int camQty = 0;
                            int.TryParse(lastCamera, out camQty);
                            int pct = 0;
                            if (camQty > 0)
                            {
                                pct = (int)((double)totalQty / camQty * 100.0d);
                            }
                            newRow[nameSwapHash["CUSTOM3"].colIndex] = String.Format("Total Qty ({0}%)", pct);
                            grid.Rows[newRow.Index].Cells[nameSwapHash["CUSTOM3"].colIndex].Appearance.BackColor = Utilities.makeRG(pct / 100.0d);
                        }
                        else
                        {
                            // Groups with no name, the "<<NOMATCH>>" marker, or no CUSTOM4 value
                            // get the label without a percentage.
                            newRow[nameSwapHash["CUSTOM3"].colIndex] = "Total Qty";
                        }
                        // Reset here, before the current record's QTY is added in the column loop,
                        // so the new group's total starts with this record.
                        totalQty = 0;
                        // do blank row...
                        ds.Rows.Add();
                        doTally = true;
                    }
                    // The key advances on every record, so grouping only ever joins adjacent rows.
                    lastRow = currRow;
                    lastName = currName;
                    lastColor = currColor;
                    lastCamera = camera;
                    // After a tally the current record needs a row of its own, because newRow now
                    // holds the tally.
                    if (doTally)
                        newRow = ds.Rows.Add();
                    
                    // Row color depends on CUSTOM2 and CUSTOM4: gray for an empty name, pink for
                    // the "<<NOMATCH>>" marker, and wheat for a name with no CUSTOM4 value; all
                    // other rows keep the default.
                    if (currName == "")
                    {
                        // blank row...
                        grid.Rows[newRow.Index].Appearance.BackColor = Color.LightGray; //must have color!
                    }
                    else if (currName == "<<NOMATCH>>")
                    {
                        // row location not in current rack...
                        grid.Rows[newRow.Index].Appearance.BackColor = Color.LightPink;
                    }
                    else if (currName != "" && currColor == "")
                    {
                        // empty equipment charge background...
                        grid.Rows[newRow.Index].Appearance.BackColor = Color.Wheat;
                    }

                    // Copies every selected column by position. MS becomes clock text, and QTY is
                    // also added to the running group total.
                    for (int col = 0; col < colNames.Length; col++)
                    {

                        string lcName = colNames[col].ToLower();
                        if (lcName.CompareTo("ms") == 0)
                        {
                            // For example, an MS value of 3723004 is shown as "01:02:03.004".
                            newRow[col] = MStoHMS(Convert.ToInt32(reader[colNames[col]]));
                        }
                        else
                        {
                            newRow[col] = reader[colNames[col]];
                        }
                        if (lcName.CompareTo("qty") == 0)
                        {
                            // The group total grows by each record's QTY. The tally block above
                            // reads and then clears this total when the key changes.
                            totalQty += Convert.ToInt32(reader[colNames[col]]);
                        }
                    }
                    first = false;
                }
                // Need to do the last row in case there is a change in the table
                // at that last row!
                newRow = ds.Rows.Add();
                // The closing tally fills only POS, CUSTOM2, QTY and a plain "Total Qty" label;
                // CUSTOM4 stays empty and no percentage is computed.
                newRow[nameSwapHash["POS"].colIndex] = lastRow;
                newRow[nameSwapHash["CUSTOM2"].colIndex] = lastName;
                newRow[nameSwapHash["QTY"].colIndex] = totalQty;
                newRow[nameSwapHash["CUSTOM3"].colIndex] = "Total Qty";
                if (lastName.CompareTo("") == 0)
                {
                    // blank row...
                    grid.Rows[newRow.Index].Appearance.BackColor = Color.LightGray; //must have color!
                }
                else
                {
                    grid.Rows[newRow.Index].Appearance.BackColor = Color.LightCyan; //empty rows want color!
                }

                // Write out the Excel File....
                try
                {
                    Log.Info("Creating UltraGridExcel exporter...");
                    UltraGridExcelExporter exporter = new UltraGridExcelExporter();
                    Log.Info("Writing out grid row to UltraGridExcel exporter...");
                    // Only the export is wrapped. A failure here is logged and shown, and the
                    // method continues to close the reader and connection below.
                    exporter.Export(grid, outFile);
                }
                catch (Exception eOuter)
                {
                    Log.Warn("Export RackLoadout: An unexpected exception was caught while writing the Excel file!", eOuter);
                    MessageBox.Show(string.Format("Export RackLoadout: An unexpected exception was caught while writing the Excel file! \n\n{0}", eOuter.Message));
                }
            }
            // Also reached after an export failure, since that catch does not return.
            reader.Close();
            conn.Close();
            Log.Info("Finished WriteRackLoadout.");
        }
        /// <summary>
        /// Converts a number of milliseconds to a formatted string HH:mm:ss.SSS
        /// </summary>
        /// <param name="totalMS">the total milliseconds to convert</param>
        /// <returns>a formatted string of the form HH:mm:ss.SSS</returns>
        private string MStoHMS(int totalMS)
        {
            int hr, min, sec, ms;

            // Negative input is treated as 0, which gives "00:00:00.000".
            if (totalMS < 0)
                totalMS = 0;

            // Splits off whole hours, minutes and seconds in turn, subtracting each from the
            // remainder. Example: 3723004 ms gives 1 hour (remainder 123004), 2 minutes (remainder
            // 3004), 3 seconds and 4 ms.
            hr = (int)(totalMS / (1000.0 * 60 * 60));
            totalMS -= (hr * 1000 * 60 * 60);
            min = (int)(totalMS / (1000.0 * 60));
            totalMS -= (min * 1000 * 60);
            sec = (int)(totalMS / 1000.0);
            totalMS -= (sec * 1000);
            ms = totalMS;
            // The "00" and "000" formats pad to at least two and three digits but never cut, so
            // 100 hours prints as "100:00:00.000".
            return String.Format("{0,2:00}:{1,2:00}:{2,2:00}.{3,3:000}", hr, min, sec, ms); //cleaner string conversion...
        }
    }
}
