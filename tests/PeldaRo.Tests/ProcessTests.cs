/*
 * Runs measurement processing on MainWindow.WithTestMap with the cycle parked. The processing is
 * started either by calling the form's private ProcessMeasurements handler with three CheckBoxes
 * built on the spot, or through the button's dialog. Each test copies the fuel or ignition table
 * first and compares it afterwards, using Learned to tell the logged block apart from the rest.
 */
using System;
using System.Windows.Forms;
using Xunit;

namespace PeldaRo.Tests
{
    /// <summary>
    /// Processing the ECU's logged measurements into the fuel and ignition tables. The test
    /// map logged 20 samples with a +3.9 % trim in rows 4-9, columns 5-14, and knock in column 10.
    /// </summary>
    public class ProcessTests
    {
        private static MainWindow OpenTestMap()
        {
            MainWindow lWindow = MainWindow.WithTestMap();
            // The cycle is parked before the window is returned; the tests then read
            // QueuedCommands to see what processing queued.
            lWindow.ParkCycle();
            return lWindow;
        }

        /// <summary>Calls the window's handler with the options CtrlFormProcess hands on.</summary>
        private static void Process(MainWindow aWindow, bool anAutoFill, bool aSmoothen, bool aProcessKnock)
        {
            // The CheckBoxes exist only to carry Checked, in the order auto fill, smoothing,
            // knock.
            Ui.Run(() => Priv.Call(aWindow.Form, "ProcessMeasurements",
                new CheckBox { Checked = anAutoFill }, new CheckBox { Checked = aSmoothen }, new CheckBox { Checked = aProcessKnock }));
        }

        private static bool Learned(int aRow, int aCol)
        {
            // The bounds are half-open: rows 4 to 9 and columns 5 to 14.
            return aRow >= 4 && aRow < 10 && aCol >= 5 && aCol < 15;
        }

        [Fact]
        public void TheLoggedTrimChangesExactlyTheLearnedFuelCellsAndTheWriteIsQueued()
        {
            using (MainWindow lWindow = OpenTestMap())
            {
                DataTable lFuel = lWindow.Model.m_TableArray[(int)Model.TableId.TT_FUEL_LAMBDA_1_RAM];
                int[,] lBefore = (int[,])lFuel.m_TableData.Clone();
                Process(lWindow, false, false, false);

                // The expected trim comes from CalcFuelTrim(20, 2660). Each learned cell is scaled
                // by 1 + trim / 100 and rounded, so a +3.9 % trim turns 1000 into 1039. Math.Round
                // rounds halves to even.
                double lTrim = new Util().CalcFuelTrim(20, 20 * 133);
                for (int r = 0; r < lFuel.m_NrRows; r++)
                    for (int c = 0; c < lFuel.m_NrCols; c++)
                        Assert.Equal(Learned(r, c) ? (int)Math.Round(lBefore[r, c] * (1 + lTrim / 100)) : lBefore[r, c], lFuel.m_TableData[r, c]);

                Assert.Contains("CC_PROCESS_MEASUREMENTS_CLOSED_LOOP", lWindow.QueuedCommands());
                Assert.True(lWindow.Model.GetMeasurementsProcessed());
                // Grid cell [5, 6] is table cell [4, 5], the first learned cell, which shows green
                // after processing.
                Assert.Equal(System.Drawing.Color.FromArgb(20, 150, 20), lWindow.Field<SourceGrid.Grid>("m_GridFuelLambda1")[5, 6].View.ForeColor);
            }
        }

        [Fact]
        public void AutoFillFillsTheUnlearnedCellsFromTheLearnedOnes()
        {
            using (MainWindow lWindow = OpenTestMap())
            {
                DataTable lFuel = lWindow.Model.m_TableArray[(int)Model.TableId.TT_FUEL_LAMBDA_1_RAM];
                Process(lWindow, false, false, false);
                int[,] lProcessed = (int[,])lFuel.m_TableData.Clone();
                Ui.Run(() => lWindow.Model.AutofillNotLearnedCells(Model.TableId.TT_FUEL_LAMBDA_1_RAM));

                // [6, 8] is learned and keeps its processed value. [6, 4] lies just left of the
                // learned block, so it is filled and marked CS_USER_MODIFIED.
                Assert.Equal(lProcessed[6, 8], lFuel.m_TableData[6, 8]);
                Assert.NotEqual(lProcessed[6, 4], lFuel.m_TableData[6, 4]);
                Assert.Equal(DataTable.CellViewState.CS_USER_MODIFIED, lFuel.m_CellViewState[6, 4]);
            }
        }

        [Fact]
        public void KnockLowersTheIgnitionCorrectionWhereItWasLogged()
        {
            using (MainWindow lWindow = OpenTestMap())
            {
                DataTable lIgnition = lWindow.Model.m_TableArray[(int)Model.TableId.TT_IGNITION_CORRECTION_RAM];
                int[,] lBefore = (int[,])lIgnition.m_TableData.Clone();
                Process(lWindow, false, false, true);

                for (int r = 0; r < lIgnition.m_NrRows; r++)
                    for (int c = 0; c < lIgnition.m_NrCols; c++)
                    {
                        // Only learned cells in column 10, where knock was logged, must drop;
                        // every other cell keeps its value.
                        if (Learned(r, c) && c == 10)
                            Assert.True(lIgnition.m_TableData[r, c] < lBefore[r, c]);
                        else
                            Assert.Equal(lBefore[r, c], lIgnition.m_TableData[r, c]);
                    }
            }
        }

        [Fact]
        public void TheProcessButtonsDialogRunsTheProcessing()
        {
            using (MainWindow lWindow = OpenTestMap())
            {
                Button lButton = lWindow.Field<Button>("m_BtProcessMeasurements");
                Assert.Equal(new Strings().ProcessMeasurements, lButton.Text);
                DataTable lFuel = lWindow.Model.m_TableArray[(int)Model.TableId.TT_FUEL_LAMBDA_1_RAM];
                // Corner [0, 0] lies outside the learned block, so only auto fill or smoothing can
                // change it; a change shows those options were on.
                int lCorner = lFuel.m_TableData[0, 0];

                Ui.Answer = DialogResult.OK;
                lWindow.Click("m_BtProcessMeasurements");

                // Auto fill and smoothing are checked from the start.
                Assert.NotEqual(lCorner, lFuel.m_TableData[0, 0]);
                // After processing, the button shows MeasurementsProcessed and is disabled.
                Assert.Equal(new Strings().MeasurementsProcessed, lButton.Text);
                Assert.False(lButton.Enabled);
            }
        }
    }
}
