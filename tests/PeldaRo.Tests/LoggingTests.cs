/*
 * Exercises the logging features end to end through MainWindow. Each test either connects through
 * the ECU menu to a StandIn and counts that StandIn's requests by prefix, or opens
 * MainWindow.TestMap and steps through its stored samples. Commands that run behind the licence
 * check are started by parking the cycle, queuing the command, setting m_CycleState to
 * CS_MCC_EXECUTE_MASTER_COMMAND, and then waiting until it is back at
 * CS_MCC_WAIT_FOR_MASTER_COMMAND. A stop is confirmed by taking a request count, waiting one
 * second and comparing, so the idle state has to be reached before that check.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace PeldaRo.Tests
{
    /// <summary>
    /// Slow OBD logging, Tech2 logging, the ECU's internal logging
    /// modes, fetching a power run, and stepping through logged samples.
    /// </summary>
    public class LoggingTests
    {
        /// <summary>
        /// One Strings instance is shared by every test and used to match the dialog texts found
        /// among the collected messages.
        /// </summary>
        private static readonly Strings s_Str = new Strings();

        /// <summary>Opens the window and connects to the stand-in through the ECU menu.</summary>
        private static MainWindow Connect()
        {
            MainWindow lWindow = new MainWindow();
            lWindow.Click("m_MenuItemEcuConnect");
            // Asserting the success dialog here means every caller starts from a live connection,
            // and a failed connect ends the test before any logging starts.
            Assert.Contains(Ui.GetMessages(), m => m.Contains(s_Str.DialogSuccessfulConnected));
            return lWindow;
        }

        /// <summary>
        /// Queues a command with aQueue and lets the Model's thread run it from
        /// CS_MCC_EXECUTE_MASTER_COMMAND, behind the licence check; waits until the cycle is idle.
        /// </summary>
        private static void RunBehindTheLicenceCheck(MainWindow aWindow, Action<Model> aQueue)
        {
            // The order is park, queue, then set the state, so the command is already queued when
            // the cycle is sent to CS_MCC_EXECUTE_MASTER_COMMAND.
            aWindow.ParkCycle();
            aQueue(aWindow.Model);
            Priv.Set(aWindow.Model, "m_CycleState", Priv.Enum(aWindow.Model, "m_CycleState", "CS_MCC_EXECUTE_MASTER_COMMAND"));
            // The wait allows up to 60000 ms. On a timeout, the failure text shows the state
            // reached and every collected message, joined by " / ".
            Assert.True(Ui.WaitFor(() => CycleState(aWindow) == "CS_MCC_WAIT_FOR_MASTER_COMMAND", 60000), CycleState(aWindow) + " " + string.Join(" / ", Ui.GetMessages()));
        }

        private static string CycleState(MainWindow aWindow)
        {
            // Returns the enum member's name, for example "CS_MCC_WAIT_FOR_MASTER_COMMAND", so
            // states compare as strings without naming the private enum type.
            return Priv.Get<object>(aWindow.Model, "m_CycleState").ToString();
        }

        private static int Count(StandIn aStandIn, string aPrefix)
        {
            // Counts every request whose text begins with aPrefix, so "5030" also matches longer
            // requests that start with it.
            return aStandIn.Requests().Count(r => r.StartsWith(aPrefix));
        }

        /// <summary>Asserts that no more requests starting with aPrefix come.</summary>
        private static void AssertNoMore(StandIn aStandIn, string aPrefix)
        {
            // This gives a one-second quiet window: a matching request that arrives during the
            // sleep makes the counts differ. Requests arriving later than one second go unseen.
            int lRequests = Count(aStandIn, aPrefix);
            Thread.Sleep(1000);
            Assert.Equal(lRequests, Count(aStandIn, aPrefix));
        }

        [Fact]
        public void SlowLoggingStoresTheStandInsReadingsAndStopEndsIt()
        {
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = Connect())
            {
                Model lModel = lWindow.Model;
                lWindow.Click("m_MenuItemStartLogging");
                // Waits up to 60000 ms for at least 20 stored samples, so the cell edit below
                // happens while logging is running.
                Assert.True(Ui.WaitFor(() => lModel.m_ObdLogger.GetNrOffLoggedSamples() >= 20, 60000));

                // A cell typed meanwhile is written, and the logging goes on.
                MainWindow.TypeIntoCell(lWindow.Field<ViewBase>("m_ViewFuelLambda1"), 3, 4, "1234");
                // Exactly one "5024" request must appear, which shows the typed cell is written
                // once between the logging requests.
                Assert.True(Ui.WaitFor(() => Count(lStandIn, "5024") == 1));
                int lLogged = Count(lStandIn, "5030");
                // More than five further "5030" requests after the write show that logging resumed
                // instead of stopping.
                Assert.True(Ui.WaitFor(() => Count(lStandIn, "5030") > lLogged + 5));
                lWindow.Click("m_MenuItemStopLogging");
                // Counts are only final once the cycle is back at CS_MCC_WAIT_FOR_MASTER_COMMAND;
                // before that, one more sample could still arrive.
                Assert.True(Ui.WaitFor(() => CycleState(lWindow) == "CS_MCC_WAIT_FOR_MASTER_COMMAND"));
                int lSamples = lModel.m_ObdLogger.GetNrOffLoggedSamples();
                AssertNoMore(lStandIn, "5030");
                Assert.Equal(lSamples, lModel.m_ObdLogger.GetNrOffLoggedSamples());
                // Each "5030" request yields exactly one stored sample, so the number of samples
                // equals the number of requests.
                Assert.Equal(lSamples, Count(lStandIn, "5030"));

                // The DataLogging tab shows the sample the Model's last UpdateLoggingView found newest.
                string lShown = Ui.Run(() => lWindow.Field<TextBox>("m_TbLoggingValues").Lines[0]);
                // Either of the last two samples is accepted, because the view may have refreshed
                // before the final sample was stored. lModel is passed by ref because
                // GetConvertedDataRow takes it that way.
                Assert.Contains(lShown, new[] { lSamples - 2, lSamples - 1 }.Select(i => lModel.m_ObdLogger.GetConvertedDataRow(i, ref lModel).m_TimeStamp));
            }
        }

        [Fact]
        public void Tech2LoggingStoresRowsUntilTheMenuStopsIt()
        {
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = Connect())
            {
                Model lModel = lWindow.Model;
                // Behind the log licence check, which activates Tech2 logging.
                lWindow.ParkCycle();
                lModel.m_Tech2LoggingActivated = true;
                // CC_StartTech2Logging must report success before the cycle is sent to
                // CS_MCC_EXECUTE_MASTER_COMMAND. Here the test waits for samples instead of the
                // idle state, because logging runs until the stop menu item is clicked.
                Assert.True(lModel.CC_StartTech2Logging());
                Priv.Set(lModel, "m_CycleState", Priv.Enum(lModel, "m_CycleState", "CS_MCC_EXECUTE_MASTER_COMMAND"));
                Assert.True(Ui.WaitFor(() => lModel.m_ObdLogger.GetNrOffLoggedSamples() >= 5));

                lWindow.Click("m_MenuItemStopTech2Logging");
                Assert.True(Ui.WaitFor(() => CycleState(lWindow) == "CS_MCC_WAIT_FOR_MASTER_COMMAND"));
                AssertNoMore(lStandIn, "2101");
                // Each "2101" request yields one stored row, so after stopping the two counts
                // match.
                Assert.Equal(Count(lStandIn, "2101"), lModel.m_ObdLogger.GetNrOffLoggedSamples());
            }
        }

        [Fact]
        public void StepsThroughTheSavedSamplesTheCrosshairsFollowAndClearRemovesThem()
        {
            using (MainWindow lWindow = new MainWindow())
            {
                Model lModel = lWindow.Model;
                // No connection is made in this test, so every sample comes from
                // MainWindow.TestMap.
                Assert.True(Ui.Run(() => lModel.ReadFromFile(MainWindow.TestMap)));
                SourceGrid.Grid lFuel = lWindow.Field<ViewBase>("m_ViewFuelLambda1").m_GridRef;
                TextBox lValues = lWindow.Field<TextBox>("m_TbLoggingValues");
                Assert.False(lFuel.CrossHair);

                // Test map sample s: time s / 2, rpm (0x0B00 + s) / 4, MAP 60 + s, fuel lambda 1
                // cell column 5 + s, row 4 + s / 2 (the grid adds one header row and column).
                Action<int> lShows = s =>
                {
                    Assert.True(lFuel.CrossHair);
                    // For s = 3 the column is 6 + 3 = 9 and the row is 5 + 3 / 2.0 = 6.5. For odd
                    // s the row is a fraction, so the crosshair sits between grid rows.
                    Assert.Equal(6 + s, lFuel.CrossHairColumn);
                    Assert.Equal(5 + s / 2.0, lFuel.CrossHairRow);
                    string[] lLines = Ui.Run(() => lValues.Lines);
                    // The first line is the timestamp s * 0.5 in the invariant 00000.000 format; s
                    // = 3 gives "00001.500".
                    Assert.Equal((s * 0.5).ToString("00000.000", System.Globalization.CultureInfo.InvariantCulture), lLines[0]);
                    // 0x0B00 is 2816, so s = 0 gives 2816 / 4 = 704.0.
                    Assert.Contains(s_Str.EngineRpm + " " + ((0x0B00 + s) / 4.0).ToString("F1"), lLines);
                    // With the 300 kPa fix active, the shown MAP is 1.2 times the stored value: s
                    // = 2 gives 62 * 1.2 = 74.4 instead of 62.0.
                    Assert.Contains(s_Str.MapValue + " " + ((60 + s) * (lModel.Is300kPaFixActive() ? 1.2 : 1.0)).ToString("F1"), lLines);
                    Assert.Contains(lLines, l => l.StartsWith(s_Str.InjectorTime + " "));
                };
                // The first step lands on sample 0, not sample 1, and five steps show samples 0 to
                // 4 in turn.
                for (int s = 0; s < 5; s++)
                {
                    lWindow.Click("m_MenuItemNextSample");
                    lShows(s);
                }
                // A sixth step past the last sample reports the end of the log and leaves sample 4
                // shown.
                lWindow.Click("m_MenuItemNextSample");
                Assert.Contains(Ui.GetMessages(), m => m.Contains(s_Str.DialogEndOfLog));
                lShows(4);

                for (int s = 3; s >= 0; s--)
                {
                    lWindow.Click("m_MenuItemPreviousSample");
                    lShows(s);
                }
                lWindow.Click("m_MenuItemPreviousSample");
                // Stepping back before sample 0 reports the start of the log and stays on sample
                // 0.
                Assert.Contains(Ui.GetMessages(), m => m.Contains(s_Str.DialogStartOfLog));
                lShows(0);

                // A map opened anew is stepped through from its first sample.
                lWindow.Click("m_MenuItemNextSample");
                // After the step above, the position is sample 1. The reload must reset it, clear
                // the crosshair and empty the values box, so that the next step shows sample 0 and
                // not sample 2.
                Assert.True(Ui.Run(() => lModel.ReadFromFile(MainWindow.TestMap)));
                Assert.False(lFuel.CrossHair);
                Assert.Equal("", Ui.Run(() => lValues.Text));
                lWindow.Click("m_MenuItemNextSample");
                lShows(0);

                lWindow.Click("m_MenuItemClearLoggedData");
                Assert.Contains(Ui.GetMessages(), m => m.Contains(s_Str.DialogClearLoggedData));
                // Clearing removes every logged sample, and the crosshair goes with them.
                Assert.Equal(0, lModel.m_ObdLogger.GetNrOffLoggedSamples());
                Assert.False(lFuel.CrossHair);

                // The throttle speed columns lie 500 rpm apart: 2500 rpm is column 5.
                ViewThrottleSpeed lThrottle = lWindow.Field<ViewThrottleSpeed>("m_ViewThrottleSpeed");
                Ui.Run(() => lThrottle.PositionCrossHair(true, 1, 2500));
                // The grid column is the table column plus one for the header column: 2500 / 500 =
                // table column 5, which is grid column 6.
                Assert.Equal(1 + 5, lThrottle.m_GridRef.CrossHairColumn);
            }
        }

        [Fact]
        public void EachInternalLoggingModeIsSentAndTheEcuStateThenReportsIt()
        {
            // Each tuple holds the mode, the request prefix the StandIn must receive for it, and
            // the dialog text that follows. ILM_LOGGING_OFF comes last, so the ECU ends in normal
            // mode.
            var lModes = new[]
            {
                Tuple.Create(Model.INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING, "505101", s_Str.DialogInternalClosedLoopLoggingActive),
                Tuple.Create(Model.INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING, "505103", s_Str.DialogInternalIgnitionAndKnockLoggingActive),
                Tuple.Create(Model.INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT, "505102", s_Str.DialogPrePowerMeasurementMessage1),
                Tuple.Create(Model.INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF, "505100", s_Str.DialogEcuReturnedToNormalMode),
            };
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = Connect())
            {
                Model lModel = lWindow.Model;
                foreach (var lMode in lModes)
                {
                    // Messages are cleared for each mode so that a dialog left over from an
                    // earlier mode cannot satisfy this mode's check.
                    Ui.ClearMessages();
                    RunBehindTheLicenceCheck(lWindow, m => m.CC_SetInternalLoggingMode(lMode.Item1));
                    Assert.Contains(Ui.GetMessages(), m => m.Contains(lMode.Item3));
                    // Only the latest "5051" request is compared, because the earlier modes left
                    // their own requests in the log.
                    Assert.StartsWith(lMode.Item2, lStandIn.Requests().Last(r => r.StartsWith("5051")));

                    // An ECU read's state request reports the mode the ECU now runs.
                    lModel.m_InternalLoggingMode = Model.INTERNAL_LOGGING_MODE.ILM_LAST;
                    int lStateReads = Count(lStandIn, "5002");
                    RunBehindTheLicenceCheck(lWindow, m => m.CC_SyncEcuIntoPc());
                    // Exactly one new "5002" request must be made per sync.
                    Assert.Equal(lStateReads + 1, Count(lStandIn, "5002"));
                    Assert.Equal(lMode.Item1, lModel.m_InternalLoggingMode);
                }
            }
        }

        [Fact]
        public void FetchingAPowerRunAddsAPowerTable()
        {
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = Connect())
            {
                Model lModel = lWindow.Model;
                RunBehindTheLicenceCheck(lWindow, m => m.CC_SetInternalLoggingMode(Model.INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT));
                // Switching to power measurement adds no run yet; m_PowerTableArray stays empty
                // until the data is fetched.
                Assert.Empty(lModel.m_PowerTableArray);

                RunBehindTheLicenceCheck(lWindow, m => m.GetPowerMeasurementDataFromEcu());
                Assert.Single(lModel.m_PowerTableArray);
                DataTable lRun = lModel.m_PowerTableArray[0];
                // Each row of the StandIn's table 0xF8 is a string of space-separated hex values.
                // Each value is parsed with base 16 and compared with the fetched table cell by
                // cell.
                string[] lRows = lStandIn.Tables()[0xF8];
                Assert.Equal(lRows.Length, lRun.m_NrRows);
                for (int r = 0; r < lRun.m_NrRows; r++)
                    for (int c = 0; c < lRun.m_NrCols; c++)
                        Assert.Equal(Convert.ToInt32(lRows[r].Split(' ')[c], 16), lRun.m_TableData[r, c]);
                // A nonzero value at row 0, column 3 shows that the fetched run carries data and
                // is not an all-zero table.
                Assert.NotEqual(0, lRun.m_TableData[0, 3]);
            }
        }
    }
}
