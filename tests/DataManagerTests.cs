/*
 * Tests DataManager against small generated tables: a comma- or tab-delimited text file of 100
 * rows, and an .xls workbook written with NPOI. WriteData builds each file in a fresh temporary
 * folder, and Loaded connects to it and initialises it with a 60/20/20 split. The tests check
 * table listing, per-column bounds, normalisation, the split, failure on bad cells and writing
 * changed values back. The two calls expected to fail run inside ClosingMessageBoxes, so a message
 * box can't block the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using Xunit;

namespace NxNet_V2.Tests
{
    public class DataManagerTests
    {
        // Writes a table of 100 rows to a new folder: Id, x1 in 0..9, x2 in 10..55 and y = x1 + x2.
        internal static string WriteData(string fileName, string delimiter = ",")
        {
            // A random folder per call keeps files of the same name, such as data.csv, from
            // clashing between tests.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            List<string> lines = new List<string> { string.Join(delimiter, "Id", "x1", "x2", "y") };
            for (int i = 0; i < 100; i++)
            {
                // Row i = 37 gives x1 = 7, x2 = 10 + 5 * 3 = 25 and y = 32, written as 38,7,25,32;
                // each (x1, x2) pair occurs exactly once.
                int x1 = i % 10, x2 = 10 + 5 * (i / 10);
                lines.Add(string.Join(delimiter, i + 1, x1, x2, x1 + x2));
            }
            string file = Path.Combine(folder, fileName);
            File.WriteAllLines(file, lines);
            return file;
        }

        /// <summary>
        /// The table is opened under the file's own name; with 100 rows the 60/20/20 split yields
        /// 60, 20 and 20 cases.
        /// </summary>
        internal static DataManager Loaded(string file, bool normalise)
        {
            DataManager dm = new DataManager();
            Assert.True(dm.InitiatiseConnection(file));
            Assert.True(dm.Initialise(Path.GetFileName(file), normalise, 60, 20, 20));
            return dm;
        }

        // Runs action while a Windows Forms timer closes each message box that it shows.
        static T ClosingMessageBoxes<T>(Func<T> action)
        {
            // A Windows Forms timer ticks only while a message loop runs, so the ticks come from a
            // message box's modal loop and close the first open form.
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += delegate { if (Application.OpenForms.Count > 0) Application.OpenForms[0].Close(); };
                timer.Start();
                return action();
            }
        }

        [Fact]
        public void ConnectsToATextFileAndListsItsTable()
        {
            string file = WriteData("data.csv");
            DataManager dm = new DataManager();

            Assert.True(dm.InitiatiseConnection(file));
            Assert.True(dm.IdentifyDataSourceTables());
            Assert.Equal(new[] { "data.csv" }, dm.DataSourceTableNames);
        }

        [Fact]
        public void ConnectionFailsForAnUnknownTypeOrAMissingFolder()
        {
            // The random folder under the temporary path is never created, so the connection can't
            // find the file.
            string missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "data.csv");
            foreach (string file in new[] { "data.doc", missing })
                Assert.False(ClosingMessageBoxes(() => new DataManager().InitiatiseConnection(file)));
        }

        [Fact]
        public void InitialiseLoadsNormalisesAndSplitsTheTable()
        {
            DataManager dm = Loaded(WriteData("data.csv"), true);

            Assert.Equal(100, dm.Cases);
            Assert.Equal(3, dm.DataColumns);
            Assert.Equal(new[] { 60, 20, 20 }, new[] { dm.GetTrainingSampleSize(), dm.GetVerifySampleSize(), dm.GetEvalSampleSize() });
            // Min(i) and Max(i) count data columns from zero, skipping Id: x1 spans 0 to 9, x2 10
            // to 55 and y 10 to 64.
            Assert.Equal(new double[] { 0, 10, 10 }, new[] { dm.Min(0), dm.Min(1), dm.Min(2) });
            Assert.Equal(new double[] { 9, 55, 64 }, new[] { dm.Max(0), dm.Max(1), dm.Max(2) });
            // Every row lies in exactly one sample; scaled back, each case is a row of the file.
            List<double[]> cases = new List<double[]>();
            for (int i = 0; i < 60; i++) { double[] c = new double[3]; dm.GetTrainingCase(i, ref c); cases.Add(c); }
            for (int i = 0; i < 20; i++) { double[] c = new double[3]; dm.GetVerifyCase(i, ref c); cases.Add(c); }
            for (int i = 0; i < 20; i++) { double[] c = new double[3]; dm.GetEvalCase(i, ref c); cases.Add(c); }
            HashSet<string> rows = new HashSet<string>();
            foreach (double[] c in cases)
            {
                Assert.All(c, v => Assert.InRange(v, 0.0, 1.0));
                // ScaleValue with a column's maximum and minimum turns a normalised value back
                // into the file's value, so raw must keep y = x1 + x2.
                double[] raw = c.Select((v, i) => dm.ScaleValue(v, dm.Max(i), dm.Min(i))).ToArray();
                Assert.Equal(raw[0] + raw[1], raw[2], 9);
                // The rounded (x1, x2) pair differs for each of the 100 rows, so 100 keys show
                // that every row was drawn once and none twice.
                rows.Add(Math.Round(raw[0]) + "," + Math.Round(raw[1]));
            }
            Assert.Equal(100, rows.Count);
        }

        [Fact]
        public void CasesHoldWholeNumbersUnnormalisedAndZeroForAConstantColumn()
        {
            double[] c = new double[3];
            // Without normalisation the cases hold the file's whole numbers, so the sum compares
            // exactly.
            Loaded(WriteData("data.csv"), false).GetTrainingCase(0, ref c);
            Assert.Equal(c[0] + c[1], c[2]);

            string file = WriteData("data.csv");
            // Every data line, skipping the header, gets 7 as its last field, which makes y
            // constant with equal maximum and minimum.
            File.WriteAllLines(file, File.ReadAllLines(file).Select((line, i) => i == 0 ? line : line.Substring(0, line.LastIndexOf(',')) + ",7"));
            DataManager dm = Loaded(file, true);
            dm.GetTrainingCase(0, ref c);
            // A constant column normalises to 0, and ScaleValue maps 0 back to 7.
            Assert.Equal(0, c[2]);
            Assert.Equal(7, dm.ScaleValue(c[2], dm.Max(2), dm.Min(2)));
        }

        [Fact]
        public void InitialiseFailsOnABlankOrNonNumericCell()
        {
            foreach (string bad in new[] { "", "abc" })
            {
                string file = WriteData("data.csv");
                string[] lines = File.ReadAllLines(file);
                // lines[5] is the fifth data row, 5,4,10,14; x2 is replaced by a blank or by text.
                lines[5] = "5,4," + bad + ",7";
                File.WriteAllLines(file, lines);
                DataManager dm = new DataManager();
                Assert.True(dm.InitiatiseConnection(file));

                Assert.False(ClosingMessageBoxes(() => dm.Initialise("data.csv", true, 60, 20, 20)));
            }
        }

        [Fact]
        public void UpdateDataSourceWritesAChangedValueBackToItsRow()
        {
            string file = WriteData("data.txt", "\t");
            string[] before = File.ReadAllLines(file);
            DataManager dm = Loaded(file, false);

            // Rows[3] is the row with Id 4 (x1 = 3, x2 = 10, y = 13), found at index 4 of the
            // file's lines because the header comes first.
            dm.Tables[0].Rows[3]["y"] = 999;
            Assert.True(dm.UpdateDataSource(new ArrayList { "y" }));

            string[] after = File.ReadAllLines(file);
            Assert.Equal("4\t3\t10\t999", after[4]);
            // Restoring that one line and comparing the whole file shows that no other row, the
            // header or the tabs changed.
            after[4] = before[4];
            Assert.Equal(before, after);
        }

        [Fact]
        public void ExcelSheetLoadsAndTakesAChangeBack()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xls");
            HSSFWorkbook book = new HSSFWorkbook();
            ISheet sheet = book.CreateSheet("Data");
            string[] header = { "Id", "x", "y" };
            IRow first = sheet.CreateRow(0);
            for (int c = 0; c < 3; c++) first.CreateCell(c).SetCellValue(header[c]);
            // Each row holds Id = r, x = 2r and y = 3r for r from 1 to 10, so Max(1), the y
            // column, is 30.
            for (int r = 1; r <= 10; r++)
                for (int c = 0; c < 3; c++) (sheet.GetRow(r) ?? sheet.CreateRow(r)).CreateCell(c).SetCellValue(r * (c + 1));
            using (FileStream stream = File.Create(file)) book.Write(stream);
            DataManager dm = new DataManager();

            Assert.True(dm.InitiatiseConnection(file));
            Assert.True(dm.IdentifyDataSourceTables());
            Assert.Equal(new[] { "Data$" }, dm.DataSourceTableNames);
            Assert.True(dm.Initialise("Data$", false, 60, 20, 20));
            Assert.Equal(10, dm.Cases);
            Assert.Equal(30, dm.Max(1));
            // Rows[1] is sheet row 2, where y was 6; sheet row 3 must still hold 9.
            dm.Tables[0].Rows[1]["y"] = 0.25;
            Assert.True(dm.UpdateDataSource(new ArrayList { "y" }));

            // The workbook is read back from disk, so the checks see what UpdateDataSource wrote
            // rather than the object built above.
            using (FileStream stream = File.OpenRead(file)) book = new HSSFWorkbook(stream);
            Assert.Equal(0.25, book.GetSheet("Data").GetRow(2).GetCell(2).NumericCellValue);
            Assert.Equal(9, book.GetSheet("Data").GetRow(3).GetCell(2).NumericCellValue);
        }
    }
}
