/*
 * Checks MainWindow start-up and shutdown. Every table view's grid must have one header row and
 * one header column more than its RAM table and start with CELL_INIT_VALUE, an empty UseEcuUnits
 * setting must give the scaled units, and disposing the window must stop the Model's cycle, OBD
 * and TC08 threads. The settings test edits the running application's config file and restores it
 * in finally, refreshing appSettings so that later tests read the original.
 */
using System;
using System.Configuration;
using System.IO;
using System.Threading;
using Xunit;

namespace PeldaRo.Tests
{
    /// <summary>
    /// The window starts with every view joined to the Model, and closing it ends the threads.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void EveryTableGridIsSizedFromItsTable()
        {
            using (MainWindow lWindow = new MainWindow())
            {
                string[] lViews = { "m_ViewFuelLambda1", "m_ViewWarmupCorr", "m_ViewShortPulseAdder", "m_ViewFuelAfr", "m_ViewAfrAirTempCorr",
                    "m_ViewAfrCoolantTempCorr", "m_ViewIgnCorrection", "m_ViewIgnAirTemp", "m_ViewIdlingRpm", "m_ViewIdlingFuel",
                    "m_ViewIdleBaseIgnition", "m_ViewIdleCtrlIgnition", "m_ViewTransientThrottleDelta", "m_ViewTransientMapDelta",
                    "m_ViewTransientMapCorrection", "m_ViewTransientMapDuration", "m_ViewThrottleSpeed", "m_ViewThrottlePedalResponse" };
                foreach (string lName in lViews)
                {
                    ViewBase lView = lWindow.Field<ViewBase>(lName);
                    Assert.Equal(lView.m_ConnectedTableRam.m_NrRows + 1, lView.m_GridRef.RowsCount);
                    Assert.Equal(lView.m_ConnectedTableRam.m_NrCols + 1, lView.m_GridRef.ColumnsCount);
                    // Grid [1, 1] is the first data cell, past the header row and column.
                    Assert.Equal(ViewBase.CELL_INIT_VALUE, lView.m_GridRef[1, 1].Value);
                }
                Assert.Equal(21, lWindow.Field<SourceGrid.Grid>("m_GridInternalLogging").RowsCount);
                // No collected message means no dialog was raised while the views were joined to
                // the Model.
                Assert.Empty(Ui.GetMessages());
            }
        }

        [Fact]
        public void AnEmptyUseEcuUnitsSettingShowsTheScaledUnits()
        {
            // The setting is emptied in the config file, as a user edits it.
            string lConfig = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            string lText = File.ReadAllText(lConfig);
            // Fails early if the config no longer holds the exact text being replaced, because the
            // replace would then change nothing.
            Assert.Contains("key=\"UseEcuUnits\" value=\"False\"", lText);
            File.WriteAllText(lConfig, lText.Replace("key=\"UseEcuUnits\" value=\"False\"", "key=\"UseEcuUnits\" value=\"\""));
            try
            {
                using (MainWindow lWindow = new MainWindow())
                {
                    // A factor of 0.3 with no message shows that the empty value was read without
                    // error and gave the scaled units.
                    Assert.Equal(0.3, lWindow.Field<ViewBase>("m_ViewIdleBaseIgnition").m_DisplayValueFactor[0, 0]);
                    Assert.Empty(Ui.GetMessages());
                }
            }
            finally
            {
                File.WriteAllText(lConfig, lText);
                // RefreshSection drops the cached appSettings, so the restored file is read again.
                ConfigurationManager.RefreshSection("appSettings");
            }
        }

        [Fact]
        public void ClosingTheWindowEndsEveryThreadOfTheModel()
        {
            MainWindow lWindow = new MainWindow();
            Thread lCycle = Priv.Get<Thread>(lWindow.Model, "m_MainCycleThread");
            Thread lObd = Priv.Get<Thread>(lWindow.Model.m_ObdPort, "m_ObdCommThread");
            Thread lPico = Priv.Get<Thread>(lWindow.Model.m_PicoTech, "m_TC08LoggingThread");
            // All three threads must be running before disposal, or the joins below would show
            // nothing.
            Assert.True(lCycle.IsAlive && lObd.IsAlive && lPico.IsAlive);

            lWindow.Dispose();
            // Each Join waits up to 5000 ms and returns false if the thread is still running.
            Assert.True(lCycle.Join(5000));
            Assert.True(lObd.Join(5000));
            Assert.True(lPico.Join(5000));
        }
    }
}
