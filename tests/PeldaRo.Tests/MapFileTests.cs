/*
 * Checks map file round trips and the dialogs around them through MainWindow, writing temporary
 * .smp files to the system temp folder. A map is read from MainWindow.TestMap, edited, written
 * with WriteToFile and read back, and then its tables, trims, note, error codes, power run and log
 * are compared. Other tests damage a row checksum, make a save fail by placing the file name under
 * an existing file, or cancel the save prompts. The assembly attribute turns off parallel test
 * runs, so every test in this assembly runs one at a time.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PeldaRo.Tests
{
    /// <summary>
    /// Opening and saving a .smp map and what the General tab shows of it.
    /// </summary>
    public class MapFileTests
    {
        private static string TempFile(string aName)
        {
            // Builds a name such as peldaro_saved.smp in the temp folder; every run of a test
            // reuses the same file.
            return Path.Combine(Path.GetTempPath(), "peldaro_" + aName + ".smp");
        }

        [Fact]
        public void SavedMapOpensAgainWithTheSameContent()
        {
            string lFile = TempFile("saved");
            using (MainWindow lWindow = new MainWindow())
            {
                Model lModel = lWindow.Model;
                Assert.True(Ui.Run(() => lModel.ReadFromFile(MainWindow.TestMap)));

                // What the General tab shows of the map.
                Assert.Contains("P0123", lWindow.Field<TextBox>("m_TbErrorCodes").Text);
                Assert.Contains("P0300", lWindow.Field<TextBox>("m_TbErrorCodes").Text);
                Assert.Equal("-3.1 %", lWindow.Field<TextBox>("m_TbFuelTrim00").Text);
                Assert.Equal(new Util().ConvertInt2FuelTrimPercentage(lModel.m_FuelTrimLongTermArray[18]).ToString("N1") + " %", lWindow.Field<TextBox>("m_TbFuelTrim19").Text);
                // Cell [0, 1] of the freeze frame grid holds the first error code.
                Assert.Equal("P0123", lWindow.Field<SourceGrid.Grid>("m_GridFreezeFrame")[0, 1].Value);
                Assert.StartsWith("Test map", lWindow.Field<TextBox>("m_TbNote").Text);

                // The note box is the map's note.
                Ui.Run(() => lWindow.Field<TextBox>("m_TbNote").Text = "Edited note" + Environment.NewLine + "second line");
                // The note is read after the box is edited, which shows that editing the box
                // writes through to the Model and that the edited note is what gets saved.
                string lNote = lModel.GetNoteText();
                int[][] lTables = CopyTables(lModel);
                // Copies are taken because reading the file back may refill the same arrays, and
                // comparing arrays with themselves would always pass.
                int[] lTrims = (int[])lModel.m_FuelTrimLongTermArray.Clone();

                Ui.Run(() => lModel.WriteToFile(lFile, true));
                // A successful save clears the changed flag.
                Assert.False(lModel.DataChanged());
                Assert.True(Ui.Run(() => lModel.ReadFromFile(lFile)));

                Assert.Equal(lTables, CopyTables(lModel));
                Assert.Equal(lTrims, lModel.m_FuelTrimLongTermArray);
                // Carriage returns and surrounding whitespace are dropped before comparing, so
                // line-ending differences between the box and the file do not count.
                Assert.Equal(lNote.Replace("\r", "").Trim(), lModel.GetNoteText().Replace("\r", "").Trim());
                Assert.Equal(2, lModel.m_ErrorCodeDescription.Count);
                Assert.Single(lModel.m_PowerTableArray);
                // The test map carries two error codes, one power run and five logged samples, and
                // all of them must survive the round trip.
                Assert.Equal(5, lModel.m_ObdLogger.GetNrOffLoggedSamples());
            }
        }

        [Fact]
        public void OpeningAMapThatDiffersFromFlashShowsTheDifferingCellsGreen()
        {
            string lFile = TempFile("changed");
            using (MainWindow lWindow = MainWindow.WithTestMap())
            {
                // Adding 100 to RAM cell [2, 3] makes the saved map differ in that one cell only.
                lWindow.Field<ViewBase>("m_ViewFuelLambda1").m_ConnectedTableRam.m_TableData[2, 3] += 100;
                Ui.Run(() => lWindow.Model.WriteToFile(lFile, true));
            }
            using (MainWindow lWindow = new MainWindow())
            {
                Ui.Answer = DialogResult.OK;
                Ui.Input = lFile;
                lWindow.Click("m_MenuItemOpenMap");
                SourceGrid.Grid lGrid = lWindow.Field<ViewBase>("m_ViewFuelLambda1").m_GridRef;
                // Grid cell [3, 4] is table cell [2, 3] shifted by the header row and column. Only
                // that cell turns green, while its neighbour [3, 5] stays black.
                Assert.Equal(System.Drawing.Color.FromArgb(20, 150, 20), lGrid[3, 4].View.ForeColor);
                Assert.Equal(System.Drawing.Color.Black, lGrid[3, 5].View.ForeColor);
            }
        }

        [Fact]
        public void MapWithAWrongRowChecksumIsRefusedAndLeftUnlocked()
        {
            string lFile = TempFile("damaged");
            string[] lLines = File.ReadAllLines(MainWindow.TestMap);
            int lRow = Array.IndexOf(lLines, "TABLE_ID: 05") + 1;
            // The first line after "TABLE_ID: 05" gets its first two characters replaced with
            // "FF", which breaks that row's checksum without changing the line's length.
            lLines[lRow] = "FF" + lLines[lRow].Substring(2);
            File.WriteAllLines(lFile, lLines);

            using (MainWindow lWindow = MainWindow.WithTestMap())
            {
                // A step first puts the crosshair on a sample, so its disappearance later shows
                // that the refused map emptied the log.
                lWindow.Click("m_MenuItemNextSample");
                SourceGrid.Grid lFuel = lWindow.Field<ViewBase>("m_ViewFuelLambda1").m_GridRef;
                Assert.True(lFuel.CrossHair);

                Assert.False(Ui.Run(() => lWindow.Model.ReadFromFile(lFile)));
                // Opening the file with FileShare.None throws if the refused read left it open, so
                // reaching the end of the using block shows the file was released.
                using (FileStream lStream = new FileStream(lFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                // A closed StreamReader returns null for BaseStream, so this checks that the Model
                // closed its reader.
                Assert.Null(Priv.Get<StreamReader>(lWindow.Model, "m_StreamReader").BaseStream);
                // The refused map emptied the log: no crosshair stays on a sample.
                Assert.False(lFuel.CrossHair);
            }
        }

        [Fact]
        public void ASaveThatFailsKeepsTheChangesAndTheWindow()
        {
            using (MainWindow lWindow = MainWindow.WithTestMap())
            {
                Ui.Run(() => lWindow.Model.WriteToFile(TempFile("first"), true));
                // The new name places map.smp under the file just written, where no folder can be
                // made, so the next save fails.
                lWindow.Model.SetFileName(Path.Combine(TempFile("first"), "map.smp"));
                lWindow.Model.SetNoteText("changed");

                // Exit, Yes to saving: the save fails, so nothing is lost and the window stays.
                lWindow.Click("m_MenuItemExitPorgram");
                // The failed save is reported as a message starting with "Exception|Model:
                // WriteToFile". The changed flag and the visible form then show that nothing was
                // discarded.
                Assert.Contains(Ui.GetMessages(), m => m.StartsWith("Exception|Model: WriteToFile"));
                Assert.True(lWindow.Model.DataChanged());
                Assert.True(Ui.Run(() => lWindow.Form.Visible));
            }
        }

        [Fact]
        public void SavingAMapWithoutANameAsksForOne()
        {
            using (MainWindow lWindow = new MainWindow())
            {
                Ui.Answer = DialogResult.Cancel;
                lWindow.Click("m_MenuItemSaveMap");
                Assert.Contains(Ui.GetMessages(), m => m.StartsWith("DialogForm|"));
                // Cancelling the name dialog leaves the file name empty.
                Assert.Equal("", lWindow.Model.GetFileName());
            }
        }

        [Fact]
        public void ClosingAChangedMapAsksToSaveAndCancelKeepsTheWindow()
        {
            using (MainWindow lWindow = new MainWindow())
            {
                Ui.Run(() => lWindow.Model.ReadFromFile(MainWindow.TestMap));
                lWindow.Model.SetNoteText("changed");
                Ui.Answer = DialogResult.Cancel;
                lWindow.Click("m_MenuItemExitPorgram");
                Assert.Contains(Ui.GetMessages(), m => m.Contains(new Strings().DialogSaveModifications));
                Assert.True(Ui.Run(() => lWindow.Form.Visible));
            }
        }

        /// <summary>
        /// Flattens each non-null table's int[,] into an int[] with Buffer.BlockCopy, which counts
        /// in bytes, hence Length * sizeof(int). Null slots stay null in the copy. Every present
        /// table must be TS_FILLED, so a partly loaded table fails here instead of comparing as
        /// equal.
        /// </summary>
        private static int[][] CopyTables(Model aModel)
        {
            int[][] lCopy = new int[aModel.m_TableArray.Length][];
            for (int i = 0; i < lCopy.Length; i++)
            {
                if (aModel.m_TableArray[i] == null) continue;
                Assert.Equal(DataTable.TableState.TS_FILLED, aModel.m_TableArray[i].GetTableState());
                lCopy[i] = new int[aModel.m_TableArray[i].m_TableData.Length];
                Buffer.BlockCopy(aModel.m_TableArray[i].m_TableData, 0, lCopy[i], 0, lCopy[i].Length * sizeof(int));
            }
            return lCopy;
        }
    }
}
