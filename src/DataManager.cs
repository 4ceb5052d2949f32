using System;
using System.Data;
using System.Data.OleDb;
using System.Collections;
using System.Collections.ObjectModel;
using System.Windows.Forms;
using System.IO;
namespace NxNet_V2
{   
    /* Imports File Data files of Microsoft Excel, Access and text types into an ADO.NET structure where it can be easily manipulated */
    public class DataManager : System.Data.DataSet
    {
        //Private Constants
        private const double LO = 0.111111;
        private const double HI = 0.999999;
        //Private Variables
        private int _cols;									//Columns in InputData
        private int _cases;                                 //Rows in InputData
        private double[] _max;                              //Stores maximum value for each column of inputData
        private double[] _min;								//Stores minimum value for each column of inputData
        private bool _normalise;                            //Indicates if inputData has been normalised         
        private int _trainingsize;                          //Size of Training set from Training/Verify/EvalSplit
        private int _verifysize;							//Size of Verify set from Training/Verify/EvalSplit
        private int _evalsize;                              //Size of Evaluation set from Training/Verify/EvalSplit
        private int[] _trainsample;							//Row numbers for training set
        private int[] _verifysample;						//Row numbers for verification set
        private int[] _evalsample;							//Row numbers for evaluation set
        /* ADO Data objects */
        private OleDbConnection _connection;                //Connection object to data source
        private OleDbConnectionStringBuilder _connection_builder = new OleDbConnectionStringBuilder();
        private OleDbDataAdapter _data_adapter;             //Adaptor that populates the data structure 
        public Collection<string> DataSourceTableNames = new Collection<string>(); //holds table names in selected Database
        //Constructors
        public DataManager()                    //Default Constructor defaults settings of new object		
        {
            _cases = 0;                         //Initialise Number of rows
            _cols = 0;                          //Initialise number of columns
            _trainingsize = _verifysize = _evalsize = 0;
            _normalise = false;                 //Set normalized and scaled flags to false;
        }
        //Properties
        public int Cases { get { return _cases; } }
        public int DataColumns { get { return _cols; } }
        public bool NormaliseData { get { return _normalise; } set { _normalise = value; } }
		//Functions and Subroutines
        //Initialises Connection to data source file object
        public bool InitiatiseConnection(string datasource)
        {
            //Use OLEDB driver to read the file object in the format required by its filetype
            _connection_builder.Clear();    //drops the Extended Properties of a source opened before
            _connection_builder.Provider = "Microsoft.Jet.OLEDB.4.0";
            //Determine file object file type and set up Connection String appropriately
            switch (Path.GetExtension(datasource))
            {
                case ".xls": //Microsoft Excel 97 to 2003 compatible file
                    _connection_builder.DataSource = datasource;
                    _connection_builder.Add("Extended Properties", "Excel 8.0");
                    break;
                case ".mdb": //Microsoft Access file
                    _connection_builder.DataSource = datasource;
                    break;
                case ".txt":
                case ".csv": //comma separated or tab-delimited text file
                    /* Text driver expects a directory as file source but user can only select a file object file
                     * So DataSource data source must be separated */
                    _connection_builder.DataSource = Path.GetDirectoryName(datasource);
                    _connection_builder.Add("Extended Properties", "text;HDR=Yes;FMT=Delimited");
                    break;
                default:
                    MessageBox.Show("Error: Data source file type not recognised\nShould be: .xls, .mdb, .txt or .csv","Error",MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;

            }
            Boolean success = false;
            // The connection is opened only to prove that the connection string works. The using
            // block disposes it either way.
            using (_connection = new OleDbConnection(_connection_builder.ConnectionString))
            {
                try
                {
                    _connection.Open();
                    success = true;
                    _connection.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            return success; 
        }

        //Examines data source object to report Table Names of all tables contained in data source object
        public bool IdentifyDataSourceTables()
        {
            DataTable sourceTables;

            using (_connection = new OleDbConnection(_connection_builder.ConnectionString))
            {
                try
                {
                    _connection.Open();
                    sourceTables = _connection.GetSchema("Tables");
                    DataSourceTableNames.Clear();
                    //create collection of table name strings that may be used in the data set
                    foreach (DataRow table in sourceTables.Rows)
                    {
                        // Turning '#' back into '.' restores the file name of each text table.
                        DataSourceTableNames.Add(table[2].ToString().Replace("#", ".")); //[2]:3rd column == TABLE_NAME
                    }
                    _connection.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            // An empty list also results when the schema read fails, so false covers both cases.
            if(DataSourceTableNames.Count != 0)
            {
                return true;
            }
            return false;
        }

        /* Populates the dataset with information from the selected table */
        public bool Initialise(string TableName,bool normalise,int train,int verify,int eval)
        {
            using (_connection = new OleDbConnection(_connection_builder.ConnectionString))
            {
                // The table name is bracket-quoted, with any ']' doubled, so that names containing
                // spaces or brackets still form a single identifier.
                _data_adapter = new OleDbDataAdapter("SELECT * FROM [" + (TableName ?? "").Replace("]", "]]") + "]", _connection);
                try
                {
                    _connection.Open();
                    // Tables are cleared first so that Tables[0] is always the table just filled.
                    this.Tables.Clear();
                    _data_adapter.Fill(this,TableName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                _connection.Close();
                // If Fill failed, no table exists, so the method returns before any column or row
                // counts are taken.
                if (this.Tables.Count == 0) { return false; }
            }
            // Column 0 is treated as the row key. It is skipped when reading values (hence cols +
            // 1 below) and is used in the WHERE clause of UpdateDataSource, so _cols counts only
            // the value columns.
            _cols = this.Tables[0].Columns.Count - 1;	//Table columns
            _cases = this.Tables[0].Rows.Count;			//Table rows
            _normalise = normalise;
            /* Split sample set */
            _trainingsize = _cases * train / 100;
            _verifysize = _cases * verify / 100;
            _evalsize = _cases * eval / 100;
            _trainsample = new int[_trainingsize];
            _verifysample = new int[_verifysize];
            _evalsample = new int[_evalsize];
            // The index array covers only the summed set sizes, so only row numbers 0 to n-1 can
            // ever be placed into a sample.
            int[] index = new int[_trainingsize + _verifysize + _evalsize];			//create array of training/verify/evaluation indices
            int n = index.Length;
            for (int i = 0; i < index.Length; i++)				//populate array
            {
                index[i] = i;
            }
            Random rs = new Random();							//populate array to assign random rows to training/verify/evaluation sets 
            for (int i = 0; i < index.Length; i++)
            {
                int tmp = index[i];
                // Swapping with any position keeps the array a permutation, so every row number
                // appears exactly once and the three sets never share a row.
                int randomPos = rs.Next(n);
                index[i] = index[randomPos];
                index[randomPos] = tmp;
            }
            // The sets take consecutive slices of the shuffled array. Training starts at 0, verify
            // starts at _trainingsize, and eval starts at _trainingsize + _verifysize.
            _set_indices(index, _trainsample, 0);
            _set_indices(index, _verifysample, _trainingsize);
            _set_indices(index, _evalsample, _verifysize + _trainingsize);
            _max = new double[_cols]; _min = new double[_cols];
            // Starting from the extreme opposite values means the first value read always replaces
            // both bounds.
            for (int i = 0; i < _max.Length; i++)	//Initialise the arrays to rock bottom start values
            {
                _max[i] = double.MinValue;
                _min[i] = double.MaxValue;
            }
            //Examine Data column by column to fine minimum and maximum values of each column
            for (int cols = 0; cols < _cols; cols++)
            {
                // Min and max are found over every row, not just the sampled rows. Any value that
                // cannot be converted stops loading and returns false, even though the table has
                // already been filled.
                for (int rows = 0; rows < _cases; rows++)
                {
                    try
                    {
                        double val = Convert.ToDouble(this.Tables[0].Rows[rows].ItemArray[cols + 1]);
                        if (val < _min[cols]) _min[cols] = val;
                        if (val > _max[cols]) _max[cols] = val;
                    }
                    catch
                    {
                        MessageBox.Show("Error reading table: Row " + (rows + 1).ToString() + "\nNone numeric value or blank encountered","Error",MessageBoxButtons.OK,MessageBoxIcon.Error);
                        return false;
                    }
                }
            }
            // Normalise values if Normalise button chosen
            if (_normalise)
            {
                // This runs only after the min/max pass, so _min and _max hold the raw bounds.
                // Passing Max(i) and Min(i) to ScaleValue then maps a normalised value back to its
                // raw value.
                // Value columns are retyped as double first, so that normalised values are not
                // rounded to an integer column's type; a column's type can change only before it
                // holds data, so the rows are imported into a retyped copy that replaces the table.
                DataTable table = this.Tables[0].Clone();
                for (int cols = 0; cols < _cols; cols++) table.Columns[cols + 1].DataType = typeof(double);
                foreach (DataRow row in this.Tables[0].Rows) table.ImportRow(row);
                this.Tables.Clear();
                this.Tables.Add(table);
                for (int cols = 0; cols < _cols; cols++)
                {
                    for (int rows = 0; rows < _cases; rows++)
                    {
                        double val = Convert.ToDouble(this.Tables[0].Rows[rows][cols + 1]);
                        // For example, with min 10 and max 30, a raw value of 25 becomes (25 - 10)
                        // / 20 = 0.75. A column whose values are all equal becomes 0.
                        val = NormaliseValue(val, _max[cols], _min[cols]);
                        this.Tables[0].Rows[rows].BeginEdit();
                        // The value is stored as a double, since the column was retyped above.
                        this.Tables[0].Rows[rows][cols + 1] = val;
                        this.Tables[0].Rows[rows].EndEdit();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// This relies on _data_adapter having been created by Initialise, and it writes values
        /// back as they are currently held in the table, including any normalised values.
        /// </summary>
        public bool UpdateDataSource(ArrayList col_names)
        {
            using (_connection = new OleDbConnection(_connection_builder.ConnectionString))
            {
                //Create UpdateCommand for the update statement
                //The parameter query variable is spliced into the query statement below
                string strSetList = "";
                for (int x = 0; x < col_names.Count; x++)
                {
                    // Each name is bracket-quoted with ']' doubled, giving a SET list such as "[a]
                    // = ? , [b] = ?".
                    strSetList += "[" + Convert.ToString(col_names[x]).Replace("]", "]]") + "] " + "= ? ";
                    if (x < col_names.Count - 1)
                    {
                        strSetList += ", ";
                    }
                }
                //The placeholders are filled when the commands are executed
                //These updates all columns for a given record
                _data_adapter.UpdateCommand =
                        new OleDbCommand(@"UPDATE [" + Tables[0].TableName.Replace("]", "]]") + @"] SET " + strSetList + 
                        @" WHERE ([" + Tables[0].Columns[0].ColumnName.Replace("]", "]]") + @"] = ?)", _connection);
                //Populates the data_adapter.Update Parameter queries
                for (int x = 0; x < col_names.Count; x++)
                    _data_adapter.UpdateCommand.Parameters.Add(col_names[x].ToString(), OleDbType.Double, 8, col_names[x].ToString());
                //Not used in update statement but used to specify a where statement
                _data_adapter.UpdateCommand.Parameters.Add(Tables[0].Columns[0].ColumnName, OleDbType.Double, 8, Tables[0].Columns[0].ColumnName);
                try
                {
                    // Update sends only rows whose state is modified, using the UpdateCommand
                    // built above.
                    _data_adapter.Update(Tables[0]);
                    // Accepting changes marks the rows as unchanged, so a later call does not send
                    // them again.
                    this.AcceptChanges();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                _connection.Close();
            }
            return true;
        }

        /* SubFunctions for setting up training, verify and eval arrays */
        public double Max(int i) { return _max[i]; }
        public double Min(int i) { return _min[i]; }
        /// <summary>
        /// sample.Length decides how many value columns are read from column 1 onward, so it must
        /// not exceed DataColumns. The index must be below GetTrainingSampleSize().
        /// </summary>
        public void GetTrainingCase(int index, ref double[] sample)			//Access training sample at specified index
        {
            for (int i = 0; i < sample.Length; i++)
            {
                // Convert.ToDouble also reads a cell of another numeric type, such as an integer
                // column that was not normalised.
                sample[i] = Convert.ToDouble(Tables[0].Rows[_trainsample[index]].ItemArray[i + 1]);
            }
        }
        public void GetVerifyCase(int index, ref double[] sample)			//Access verification sample at specified index
        {
            for (int i = 0; i < sample.Length; i++)
            {
                sample[i] = Convert.ToDouble(Tables[0].Rows[_verifysample[index]].ItemArray[i + 1]);
            }
        }
        public void GetEvalCase(int index, ref double[] sample)				//Access evaluation sample at specified index
        {
            for (int i = 0; i < sample.Length; i++)
            {
                sample[i] = Convert.ToDouble(Tables[0].Rows[_evalsample[index]].ItemArray[i + 1]);
            }
        }

        public int GetTrainingSampleSize() { return _trainingsize; }
        public int GetVerifySampleSize() { return _verifysize; }
        public int GetEvalSampleSize() { return _evalsize; }
        /* Little utility routine which can be used for normalising your own data 
         * Normalise: from [min, max] to [0, 1]
         * Scale: from [0, 1] to [min, max] */
        public double NormaliseValue(double val, double max, double min) //Normalises Data
        {
            // For example, NormaliseValue(25, 30, 10) gives 0.75, and ScaleValue(0.75, 30, 10)
            // gives back 25.
            return max == min ? 0 : (val - min) / (max - min);
        }
        public double ScaleValue(double val, double max, double min) //Scales Output Data
        {
            return val * (max - min) + min;
        }
		
        
		
        //Private subroutines and functions
        private void _set_indices(int[] mainarray, int[] array, int start)	//Transfers portion of mainarray into array for use as 
        {																	//training/verify/evaluation samples
            // Copies mainarray[start .. start + array.Length - 1] into array, starting at position
            // 0.
            int size = array.Length;
            for (int i = start; i < start + size; i++)
            {
                array[i - start] = mainarray[i];
            }
        }
    }
}
