/*
 * Checks the power measurement view against the Model's power runs by reading the view's private
 * m_PointPairListArr list of ZedGraph curves. Each run contributes nine curves, then the mean
 * torque, then the mean power, so MeanPower indexes from a run's first list. A reference run
 * appends its lists after the map's own. The EGR test changes the fuel correction array and one
 * cell's write state before clicking the process button, then checks which fuel cells changed.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;
using ZedGraph;

namespace PeldaRo.Tests
{
    /// <summary>
    /// Power and torque curves from the map's power run, a reference run, and EGR processing.
    /// </summary>
    public class PowerTests
    {
        private static List<PointPairList> Curves(MainWindow aWindow)
        {
            return Priv.Get<List<PointPairList>>(aWindow.Field<object>("m_ViewPowerMeasurement"), "m_PointPairListArr");
        }

        /// <summary>The mean power curve: it follows the run's nine curves and the mean torque.</summary>
        private static PointPairList MeanPower(MainWindow aWindow, int aFirstList)
        {
            // aFirstList + 10 skips the nine curves at +0 to +8 and the mean torque at +9; with
            // aFirstList 0 this is list 10.
            return Curves(aWindow)[aFirstList + 9 + 1];
        }

        [Fact]
        public void ASavedPowerRunGivesTheSameCurvesWhenOpenedAgain()
        {
            string lFile = Path.Combine(Path.GetTempPath(), "peldaro_power.smp");
            using (MainWindow lWindow = new MainWindow())
            {
                Assert.True(Ui.Run(() => lWindow.Model.ReadFromFile(MainWindow.TestMap)));
                // Cloned so that the comparison after reading the file back is not made against a
                // list the reload may have changed.
                PointPairList lPower = MeanPower(lWindow, 0).Clone();
                Assert.True(lPower.Count > 10);
                // The last point's power lies above the first point's, showing the curve rises
                // over the run.
                Assert.True(lPower[lPower.Count - 1].Y > lPower[0].Y);
                Assert.Contains(new Strings().PmGraphLabelPower, lWindow.Field<TextBox>("m_TbPreRunConditions").Text);

                Ui.Run(() => lWindow.Model.WriteToFile(lFile, true));
                Assert.True(Ui.Run(() => lWindow.Model.ReadFromFile(lFile)));
                Assert.Equal(lPower, MeanPower(lWindow, 0));
            }
        }

        [Fact]
        public void AReferenceAddsItsCurvesAndRemoveClearsThem()
        {
            using (MainWindow lWindow = new MainWindow())
            {
                Ui.Run(() => lWindow.Model.ReadFromFile(MainWindow.TestMap));
                int lOwnLists = Curves(lWindow).Count;

                Ui.Run(() =>
                {
                    lWindow.Model.ReadPowerReferenceFromFile(MainWindow.TestMap);
                    // The view is synced after the reference is loaded, and both steps run inside
                    // a single Ui.Run call.
                    Priv.Call(lWindow.Field<object>("m_ViewPowerMeasurement"), "SyncViewWithModel");
                });
                Assert.Single(lWindow.Model.m_ReferencePowerTableArray);
                // The reference is the same file, so it doubles the list count, and its mean power
                // at offset lOwnLists equals the map's own.
                Assert.Equal(2 * lOwnLists, Curves(lWindow).Count);
                Assert.Equal(MeanPower(lWindow, 0), MeanPower(lWindow, lOwnLists));
                Assert.NotEqual("", lWindow.Field<TextBox>("m_TbPreRunRefConditions").Text);

                lWindow.Click("m_MenuItemPowerMeasurementRemoveAll");
                Assert.Contains(Ui.GetMessages(), m => m.Contains(new Strings().DialogRemovePowerMeasurementAll));
                // Removing all clears both run arrays, the curves, the graph and the conditions
                // text, and it disables the load and EGR buttons.
                Assert.Empty(lWindow.Model.m_ReferencePowerTableArray);
                Assert.Empty(lWindow.Model.m_PowerTableArray);
                Assert.Empty(Curves(lWindow));
                Assert.Empty(lWindow.Field<ZedGraphControl>("m_ZgPowerMeasurement").GraphPane.CurveList);
                Assert.Equal("", lWindow.Field<TextBox>("m_TbPreRunConditions").Text);
                Assert.False(lWindow.Field<Button>("m_BtLoadPowerMeasurement").Enabled);
                Assert.False(lWindow.Field<Button>("m_BtProcessEgrInputData").Enabled);
            }
        }

        [Fact]
        public void EgrProcessingCorrectsTheFuelCellsTheRunPassed()
        {
            using (MainWindow lWindow = new MainWindow())
            {
                Ui.Run(() => lWindow.Model.ReadFromFile(MainWindow.TestMap));
                lWindow.ParkCycle();
                DataTable lFuel = lWindow.Model.m_TableArray[(int)Model.TableId.TT_FUEL_LAMBDA_1_RAM];
                int[,] lBefore = (int[,])lFuel.m_TableData.Clone();

                // The run also passed row 0 below a cell written to the ECU: row 0's zero pressure
                // gives no factor for that cell.
                Model.FUEL_COR_CLASS.FUEL_CORR[,] lRun = lWindow.Model.m_FuelCorClass.m_FuelCorrArr;
                int lCell = 0;
                while (lRun[lCell / Model.FUEL_COR_CLASS.NR_OF_COLS, lCell % Model.FUEL_COR_CLASS.NR_OF_COLS].m_TotalCounts == 0) lCell++;
                int lCol = lCell % Model.FUEL_COR_CLASS.NR_OF_COLS;
                // Requiring the row to be above 2 keeps row 1 from neighbouring the found cell, so
                // row 1's only link to the run is the copy into row 0.
                Assert.True(lCell / Model.FUEL_COR_CLASS.NR_OF_COLS > 2);
                // Row 0 in that column gets the found cell's entry, so the run also passes row 0,
                // and the row 1 cell next to it is marked as written to the ECU.
                lRun[0, lCol] = lRun[lCell / Model.FUEL_COR_CLASS.NR_OF_COLS, lCol];
                lFuel.m_CellWriteState[1, lCol] = DataTable.CellWriteState.WTE_WRITTEN_TO_ECU;
                // lPassed is taken after these edits, so the checks below count row 0 as passed.
                Model.FUEL_COR_CLASS.FUEL_CORR[,] lPassed = (Model.FUEL_COR_CLASS.FUEL_CORR[,])lWindow.Model.m_FuelCorClass.m_FuelCorrArr.Clone();

                Button lButton = lWindow.Field<Button>("m_BtProcessEgrInputData");
                Assert.True(lButton.Enabled);
                lWindow.Click("m_BtProcessEgrInputData");

                int lCorrected = 0;
                for (int r = 0; r < lFuel.m_NrRows; r++)
                    for (int c = 0; c < lFuel.m_NrCols; c++)
                    {
                        // Corrected cells also pass their value on to their four neighbours.
                        bool lNear = false;
                        for (int d = -1; d <= 1; d += 2)
                        {
                            // With d = -1 and d = 1, the cells above, below, left and right are
                            // each checked; the bounds tests skip neighbours that lie outside the
                            // table at its edges.
                            lNear |= (r + d >= 0 && r + d < lFuel.m_NrRows && lPassed[r + d, c].m_TotalCounts > 0);
                            lNear |= (c + d >= 0 && c + d < lFuel.m_NrCols && lPassed[r, c + d].m_TotalCounts > 0);
                        }
                        // Passed cells must change. A cell next to a passed cell may or may not
                        // change and is not checked. Every other cell must keep its value.
                        if (lPassed[r, c].m_TotalCounts > 0)
                        {
                            Assert.NotEqual(lBefore[r, c], lFuel.m_TableData[r, c]);
                            lCorrected++;
                        }
                        else if (!lNear)
                            Assert.Equal(lBefore[r, c], lFuel.m_TableData[r, c]);
                    }
                Assert.True(lCorrected > 5);
                // Row 1 neighbours the passed row 0 but was marked as written, and it must keep
                // its value.
                Assert.Equal(lBefore[1, lCol], lFuel.m_TableData[1, lCol]);
                // Processing disables the button and queues CC_WRITE_LABELLED_CELLS_TO_ECU.
                Assert.False(lButton.Enabled);
                Assert.Contains("CC_WRITE_LABELLED_CELLS_TO_ECU", lWindow.QueuedCommands());
            }
        }
    }
}
