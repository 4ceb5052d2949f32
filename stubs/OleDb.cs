/* Stand-in for the Jet OLE DB provider (Microsoft.Jet.OLEDB.4.0), compiled into the library only off
 * Windows, where neither System.Data.OleDb nor the provider works. It holds just the members that
 * DataManager calls and does their work on the files themselves:
 *  - text source (Extended Properties "text;..."): Data Source is a folder, each .csv or .txt file in
 *    it is a table, comma or tab delimited, whose first line holds the column names;
 *  - Excel source (Extended Properties "Excel 8.0"): each sheet of the .xls file is a table named
 *    "Sheet$", whose first row holds the column names, read and written through NPOI;
 *  - Access source (.mdb): the Access database engine is not rebuilt, so Open throws.
 * It understands only the SELECT and UPDATE statements that DataManager writes. */
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;

namespace System.Data.OleDb
{
    public class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string Provider { get { return Convert.ToString(this["Provider"]); } set { this["Provider"] = value; } }
        public string DataSource { get { return Convert.ToString(this["Data Source"]); } set { this["Data Source"] = value; } }
    }

    public class OleDbConnection : IDisposable
    {
        internal readonly string DataSource;
        internal readonly string ExtendedProperties;

        public OleDbConnection(string connectionString)
        {
            // The Provider keyword is neither read nor required here, unlike System.Data.OleDb,
            // which throws ArgumentException for a connection string naming no provider; missing
            // keys become empty strings.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            object value;
            DataSource = builder.TryGetValue("Data Source", out value) ? value.ToString() : "";
            ExtendedProperties = builder.TryGetValue("Extended Properties", out value) ? value.ToString() : "";
        }

        internal bool IsText { get { return ExtendedProperties.StartsWith("text", StringComparison.OrdinalIgnoreCase); } }

        //Checks that the source can be read
        public void Open()
        {
            if (IsText)
            {
                if (!Directory.Exists(DataSource))
                    throw new DirectoryNotFoundException("'" + DataSource + "' is not a valid path.");
            }
            else if (ExtendedProperties.StartsWith("Excel", StringComparison.OrdinalIgnoreCase))
            {
                OpenWorkbook();
            }
            else
            {
                throw new NotSupportedException("Access databases (.mdb) cannot be opened here: the Access database engine is not available.");
            }
        }

        /// <summary>
        /// Empty in this stub, unlike the library, where Close releases the open provider
        /// connection; here nothing stays open, as each read opens the file anew.
        /// </summary>
        public void Close() { }

        public void Dispose() { }

        //Lists the tables; the third column, TABLE_NAME, names each one
        public DataTable GetSchema(string collectionName)
        {
            // The collection name is ignored and the table list is always returned, unlike the
            // library, which returns the collection asked for; only four of its columns are made.
            DataTable tables = new DataTable(collectionName);
            foreach (string column in new[] { "TABLE_CATALOG", "TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE" })
                tables.Columns.Add(column);
            if (IsText)
            {
                foreach (string file in Directory.GetFiles(DataSource))
                {
                    string extension = Path.GetExtension(file).ToLowerInvariant();
                    if (extension == ".csv" || extension == ".txt")
                        tables.Rows.Add(null, null, Path.GetFileName(file).Replace(".", "#"), "TABLE");
                }
            }
            else
            {
                HSSFWorkbook book = OpenWorkbook();
                for (int i = 0; i < book.NumberOfSheets; i++)
                    tables.Rows.Add(null, null, book.GetSheetName(i) + "$", "TABLE");
            }
            return tables;
        }

        internal HSSFWorkbook OpenWorkbook()
        {
            using (FileStream stream = File.OpenRead(DataSource))
                return new HSSFWorkbook(stream);
        }
    }

    public class OleDbCommand
    {
        internal readonly string CommandText;
        internal readonly OleDbConnection Connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();
    }

    public class OleDbParameterCollection
    {
        //The source column of each parameter, in the order of the ?s
        internal readonly List<string> SourceColumns = new List<string>();

        /// <summary>
        /// Name, type and size are ignored and nothing is returned, unlike the library, whose Add
        /// returns the new OleDbParameter; only the source column is kept, for Update to read row
        /// values by.
        /// </summary>
        public void Add(string name, OleDbType type, int size, string sourceColumn)
        {
            SourceColumns.Add(sourceColumn);
        }
    }

    public class OleDbDataAdapter
    {
        //A bracket-quoted name, with ']' doubled inside it
        private const string Name = @"\[((?:[^\]]|\]\])*)\]";
        private readonly OleDbCommand _select;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
        {
            _select = new OleDbCommand(selectCommandText, connection);
        }

        public OleDbCommand UpdateCommand { get; set; }

        //Runs "SELECT * FROM [table]" into a new table of the data set; numeric columns are typed Double,
        //or Integer where a text file holds only whole numbers
        public int Fill(DataSet dataSet, string srcTable)
        {
            Match select = Match(@"^SELECT \* FROM " + Name + "$", _select.CommandText);
            JetTable source = new JetTable(_select.Connection, Unquote(select.Groups[1].Value));
            // Always adds a new table, so a second Fill under the same name throws
            // DuplicateNameException, whereas the library's Fill loads into the existing table.
            DataTable table = dataSet.Tables.Add(srcTable);
            for (int c = 0; c < source.Header.Length; c++)
            {
                bool numeric = true, whole = _select.Connection.IsText;
                for (int r = 1; r < source.Rows.Count; r++)
                {
                    numeric &= source.Rows[r][c] == null || Number(source.Rows[r][c]) != null;
                    whole &= source.Rows[r][c] == null || int.TryParse(source.Rows[r][c], NumberStyles.Integer, CultureInfo.InvariantCulture, out _);
                }
                table.Columns.Add(source.Header[c], !numeric ? typeof(string) : whole ? typeof(int) : typeof(double));
            }
            for (int r = 1; r < source.Rows.Count; r++)
            {
                object[] values = new object[source.Header.Length];
                for (int c = 0; c < values.Length; c++)
                {
                    string cell = source.Rows[r][c];
                    values[c] = cell == null ? DBNull.Value : table.Columns[c].DataType != typeof(string) ? (object)Number(cell).Value : cell;
                }
                table.LoadDataRow(values, true);
            }
            return table.Rows.Count;
        }

        //Runs "UPDATE [table] SET [a] = ? , ... WHERE ([key] = ?)" for every modified row and writes the source back
        public int Update(DataTable dataTable)
        {
            Match update = Match(@"^UPDATE " + Name + @" SET (.*) WHERE \(" + Name + @" = \?\)$", UpdateCommand.CommandText);
            List<string> columns = new List<string>();
            foreach (Match set in Regex.Matches(update.Groups[2].Value, Name + @" = \?"))
                columns.Add(Unquote(set.Groups[1].Value));
            columns.Add(Unquote(update.Groups[3].Value));
            JetTable source = new JetTable(UpdateCommand.Connection, Unquote(update.Groups[1].Value));
            int[] indices = columns.ConvertAll(source.Column).ToArray();
            List<string> parameters = UpdateCommand.Parameters.SourceColumns;
            int key = indices.Length - 1, written = 0;
            foreach (DataRow row in dataTable.Rows)
            {
                // Added and deleted rows are skipped, where the library would run the insert or
                // delete command or throw for a missing one.
                if (row.RowState != DataRowState.Modified) continue;
                string keyValue = Text(row[parameters[key]]);
                for (int r = 1; r < source.Rows.Count; r++)
                {
                    // A row whose key matches nothing is passed over silently, unlike the library,
                    // which throws DBConcurrencyException when an update touches no record.
                    if (Text(source.Rows[r][indices[key]]) != keyValue) continue;
                    for (int p = 0; p < key; p++)
                        source.Set(r, indices[p], row[parameters[p]]);
                    written++;
                }
            }
            source.Save();
            // Rows stay Modified, unlike the library, which accepts each row's changes once
            // written.
            return written;
        }

        private static Match Match(string pattern, string commandText)
        {
            Match match = Regex.Match(commandText.Trim(), pattern);
            if (!match.Success) throw new NotSupportedException("Statement not understood: " + commandText);
            return match;
        }

        private static string Unquote(string name) { return name.Replace("]]", "]"); }

        internal static double? Number(string cell)
        {
            double value;
            return double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
        }

        //The text a value is written and compared as: numbers in one invariant form, null where blank
        internal static string Text(object value)
        {
            if (value == null || value is DBNull) return null;
            double? number = value is double ? (double)value : Number(value as string);
            return number.HasValue ? number.Value.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }

    //One table of the source as text cells (null where blank); Rows[0] holds the column names
    internal class JetTable
    {
        internal readonly List<string[]> Rows = new List<string[]>();
        private readonly string _path;
        private readonly char _delimiter;
        private readonly HSSFWorkbook _book;
        private readonly ISheet _sheet;

        internal JetTable(OleDbConnection connection, string name)
        {
            if (connection.IsText)
            {
                _path = Path.Combine(connection.DataSource, name);
                string[] lines = File.ReadAllLines(_path);
                _delimiter = lines.Length > 0 && lines[0].Contains("\t") ? '\t' : ',';
                foreach (string line in lines)
                    if (line.Length > 0) Rows.Add(Array.ConvertAll(line.Split(_delimiter), cell => cell.Length == 0 ? null : cell));
            }
            else
            {
                _path = connection.DataSource;
                _book = connection.OpenWorkbook();
                _sheet = _book.GetSheet(name.TrimEnd('$'));
                if (_sheet == null) throw new ArgumentException("The table '" + name + "' does not exist.");
                for (int r = 0; r <= _sheet.LastRowNum; r++)
                {
                    IRow row = _sheet.GetRow(r);
                    string[] cells = new string[row == null ? 0 : Math.Max((int)row.LastCellNum, 0)];
                    for (int c = 0; c < cells.Length; c++)
                        cells[c] = Cell(row.GetCell(c));
                    Rows.Add(cells);
                }
            }
            if (Rows.Count == 0) throw new InvalidDataException("The table '" + name + "' has no column names.");
            for (int r = 1; r < Rows.Count; r++)
            {
                string[] cells = Rows[r];
                Array.Resize(ref cells, Header.Length);
                Rows[r] = cells;
            }
        }

        internal string[] Header { get { return Rows[0]; } }

        internal int Column(string name)
        {
            int index = Array.IndexOf(Header, name);
            if (index < 0) throw new ArgumentException("No column named '" + name + "'.");
            return index;
        }

        internal void Set(int row, int column, object value)
        {
            Rows[row][column] = OleDbDataAdapter.Text(value);
            if (_sheet == null) return;
            ICell cell = (_sheet.GetRow(row) ?? _sheet.CreateRow(row)).GetCell(column, MissingCellPolicy.CREATE_NULL_AS_BLANK);
            if (value is double) cell.SetCellValue((double)value);
            else if (value == null || value is DBNull) cell.SetBlank();
            else cell.SetCellValue(Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        internal void Save()
        {
            if (_sheet == null)
            {
                File.WriteAllLines(_path, Rows.ConvertAll(cells => string.Join(_delimiter.ToString(), cells)));
                return;
            }
            using (FileStream stream = File.Create(_path))
                _book.Write(stream);
        }

        private static string Cell(ICell cell)
        {
            if (cell == null || cell.CellType == CellType.Blank) return null;
            if (cell.CellType == CellType.Numeric || (cell.CellType == CellType.Formula && cell.CachedFormulaResultType == CellType.Numeric))
                return cell.NumericCellValue.ToString("R", CultureInfo.InvariantCulture);
            string text = cell.ToString();
            return text.Length == 0 ? null : text;
        }
    }
}
