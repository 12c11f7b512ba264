using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Xunit;

namespace PeldaRo.Tests
{
    /// <summary>
    /// The ECU jobs (read, write, program, cell write, error codes, header repair) with the ECU
    /// stand-in: each job runs through the Model's own
    /// cycle from CS_MCC_EXECUTE_MASTER_COMMAND, behind the licence check.
    /// </summary>
    public class EcuJobTests
    {
        private static readonly Strings s_Str = new Strings();

        /// <summary>
        /// Connects, holds the cycle, queues a job with the Model's own CC_ method, lets the cycle
        /// run it from CS_MCC_EXECUTE_MASTER_COMMAND and waits until it is idle again.
        /// </summary>
        private static void RunJob(MainWindow aWindow, Action<Model> aQueueJob)
        {
            Model lModel = aWindow.Model;
            // Connecting only when the port is closed lets one test run several jobs in a row on a
            // single connection, as the program and error-code tests do.
            if (Ui.Run(() => !lModel.m_ObdPort.IsPortOpen()))
            {
                aWindow.Click("m_MenuItemEcuConnect");
                Assert.Contains(Ui.GetMessages(), m => m.Contains(s_Str.DialogSuccessfulConnected));
            }
            // The cycle is parked first and its state is set only after the job is queued, so the
            // job runs from CS_MCC_EXECUTE_MASTER_COMMAND and not from wherever the cycle happened
            // to be.
            aWindow.ParkCycle();
            aQueueJob(lModel);
            Priv.Set(lModel, "m_CycleState", Priv.Enum(lModel, "m_CycleState", "CS_MCC_EXECUTE_MASTER_COMMAND"));
            // Waits, with a limit of 60000, for the cycle to come back to
            // CS_MCC_WAIT_FOR_MASTER_COMMAND, which is taken as the job's end. If it never comes
            // back, the test fails with "the job did not end".
            Assert.True(Ui.WaitFor(() => Priv.Get<object>(lModel, "m_CycleState").ToString() == "CS_MCC_WAIT_FOR_MASTER_COMMAND", 60000), "the job did not end");
        }

        /// <summary>The stand-in's cell of a table, from its memory dump.</summary>
        private static int Cell(Dictionary<int, string[]> aTables, int anId, int aRow, int aCol)
        {
            // Splits the dumped row on single spaces and parses word aCol as hex; for a row "0012
            // 00FF 00ED", aCol 1 gives 255.
            return Convert.ToInt32(aTables[anId][aRow].Split(' ')[aCol], 16);
        }

        /// <summary>An error, communication error or exception message.</summary>
        private static bool IsFailure(string aMessage)
        {
            // A message counts as a failure only when it starts with one of the three titles
            // followed by "|"; the rest of the message is not looked at.
            return aMessage.StartsWith(s_Str.MsgTitleError + "|") || aMessage.StartsWith(s_Str.MsgErrorCommunicationErrorTitle + "|") || aMessage.StartsWith("Exception|");
        }

        private static void AssertNoFailure()
        {
            Assert.DoesNotContain(Ui.GetMessages(), IsFailure);
        }

        [Fact]
        public void ReadFillsEveryTableAndTheErrorCodesAndTheViewsShowThem()
        {
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = new MainWindow())
            {
                RunJob(lWindow, m => m.CC_SyncEcuIntoPc());
                AssertNoFailure();

                Model lModel = lWindow.Model;
                Dictionary<int, string[]> lEcu = lStandIn.Tables();
                foreach (DataTable lTable in lModel.m_TableArray)
                {
                    if (lTable == null || lTable.m_TableIdx == (int)Model.TableId.TT_INTERNAL_POWER_MEASUREMENT) continue;
                    Assert.True(lTable.GetTableState() == DataTable.TableState.TS_FILLED, "table " + lTable.m_TableIdx + " not read");
                    for (int r = 0; r < lTable.m_NrRows; r++)
                        for (int c = 0; c < lTable.m_NrCols; c++)
                            Assert.True(Cell(lEcu, lTable.m_TableIdx, r, c) == lTable.m_TableData[r, c], "table " + lTable.m_TableIdx + " cell " + r + "," + c);
                }
                // The two codes come back in this order, and the description list holds exactly
                // two entries.
                Assert.Equal(new[] { "P0123", "P0300" }, new[] { lModel.GetErrorCode(0), lModel.GetErrorCode(1) });
                Assert.Equal(2, lModel.m_ErrorCodeDescription.Count);

                ViewBase lFuel = lWindow.Field<ViewBase>("m_ViewFuelLambda1");
                // Grid cell [1,1] shows table cell [0,0], because row 0 and column 0 of the grid
                // are headers; the value is formatted with N0.
                Assert.Equal(lFuel.m_ConnectedTableRam.m_TableData[0, 0].ToString("N0"), Ui.Run(() => lFuel.m_GridRef[1, 1].Value));
                string lCodes = Ui.Run(() => lWindow.Field<TextBox>("m_TbErrorCodes").Text);
                Assert.Contains(" P0123 ", lCodes);
                Assert.Contains(" P0300 ", lCodes);
            }
        }

        /// <summary>The requests the stand-in received from the last one starting with aStart on.</summary>
        private static List<string> RequestsFrom(StandIn aStandIn, string aStart)
        {
            List<string> lRequests = new List<string>(aStandIn.Requests());
            // FindLastIndex picks the newest request with that start, so requests from earlier
            // jobs in the same test are cut off, and that request itself is at index 0. If no
            // request matches, lFirst is -1 and GetRange throws.
            int lFirst = lRequests.FindLastIndex(r => r.StartsWith(aStart));
            return lRequests.GetRange(lFirst, lRequests.Count - lFirst);
        }

        /// <summary>Opens the test map in the window and changes one cell of two RAM tables.</summary>
        private static void OpenTestMapAndChangeCells(MainWindow aWindow)
        {
            Assert.True(Ui.Run(() => aWindow.Model.ReadFromFile(MainWindow.TestMap)));
            // Adding 100 and 7 changes exactly one cell in each of two RAM tables, which is why
            // the write test expects exactly two cell writes.
            aWindow.Model.m_TableArray[(int)Model.TableId.TT_FUEL_LAMBDA_1_RAM].m_TableData[3, 4] += 100;
            aWindow.Model.m_TableArray[(int)Model.TableId.TT_IGNITION_CORRECTION_RAM].m_TableData[1, 2] += 7;
        }

        [Fact]
        public void WriteSendsExactlyTheChangedCellsIntoTheEcusRam()
        {
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = new MainWindow())
            {
                OpenTestMapAndChangeCells(lWindow);
                DataTable lFuel = lWindow.Model.m_TableArray[(int)Model.TableId.TT_FUEL_LAMBDA_1_RAM];
                DataTable lIgnition = lWindow.Model.m_TableArray[(int)Model.TableId.TT_IGNITION_CORRECTION_RAM];

                RunJob(lWindow, m => m.CC_SyncPcIntoEcu());
                AssertNoFailure();

                // 16-bit cell (3,4) of table 02 at byte 2 + (3 * 37 + 4) * 2, 8-bit cell (1,2) of
                // table 06 at byte 2 + 1 * 37 + 2.
                List<string> lWrites = new List<string>(lStandIn.Requests()).FindAll(r => r.StartsWith("5024"));
                Assert.Equal(2, lWrites.Count);
                // Worked out: 2 + (3 * 37 + 4) * 2 = 232, so the fuel write is "502402" + "00E8" +
                // the cell in four hex digits. For the ignition cell, 2 + 37 + 2 = 41 gives
                // "502406" + "0029" + two hex digits. The fuel write comes first.
                Assert.Equal("502402" + (2 + (3 * 37 + 4) * 2).ToString("X4") + lFuel.m_TableData[3, 4].ToString("X4"), lWrites[0]);
                Assert.Equal("502406" + (2 + 37 + 2).ToString("X4") + lIgnition.m_TableData[1, 2].ToString("X2"), lWrites[1]);

                Dictionary<int, string[]> lEcu = lStandIn.Tables();
                Assert.Equal(lFuel.m_TableData[3, 4], Cell(lEcu, 2, 3, 4));
                Assert.Equal(lIgnition.m_TableData[1, 2], Cell(lEcu, 6, 1, 2));
                // Table 01 still holds the value from before the edit, 100 lower, so the write
                // changed table 02 only.
                Assert.Equal(lFuel.m_TableData[3, 4] - 100, Cell(lEcu, 1, 3, 4));
                Assert.Equal(DataTable.CellWriteState.WTE_WRITTEN_TO_ECU, lFuel.m_CellWriteState[3, 4]);
            }
        }

        [Fact]
        public void ProgramCopiesRamIntoFlashAndTheVerificationPasses()
        {
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = new MainWindow())
            {
                // The write puts the ECU in programming mode with RAM tables that differ from FLASH.
                OpenTestMapAndChangeCells(lWindow);
                RunJob(lWindow, m => m.CC_SyncPcIntoEcu());
                // Messages from the preparing write are cleared, so the checks below see only
                // those of the programming job.
                Ui.ClearMessages();

                RunJob(lWindow, m => m.CC_FlashRamTablesInEcu());
                AssertNoFailure();
                Assert.Contains(Ui.GetMessages(), m => m.Contains(s_Str.DialogEcuProgrammedSuccessfully));
                Assert.Equal(0, Priv.Get<int>(lWindow.Model, "m_ErrorNr"));

                // The answer to the copy is taken as such: no interface reset follows it.
                List<string> lRequests = RequestsFrom(lStandIn, "504212");
                // lRequests[0] is the "504212" request itself, and the very next request must
                // start with "5043".
                Assert.StartsWith("5043", lRequests[1]);

                Dictionary<int, string[]> lEcu = lStandIn.Tables();
                // After programming, each RAM table dump equals its partner: 02 matches 01 and 06
                // matches 05. The Model's FLASH table also holds the edited fuel cell.
                Assert.Equal(lEcu[2], lEcu[1]);
                Assert.Equal(lEcu[6], lEcu[5]);
                DataTable lFlash = lWindow.Model.m_TableArray[(int)Model.TableId.TT_FUEL_LAMBDA_1_FLASH];
                Assert.Equal(lWindow.Model.m_TableArray[(int)Model.TableId.TT_FUEL_LAMBDA_1_RAM].m_TableData[3, 4], lFlash.m_TableData[3, 4]);
            }
        }

        [Fact]
        public void ReadErrorCodesReadsTheTwoStoredCodes()
        {
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = new MainWindow())
            {
                // A late answer to an earlier request is no code list: the read fails.
                RunJob(lWindow, m =>
                {
                    // An answer with mode 0x41 and PID 0x01 is queued ahead of the read, so the
                    // first answer the read meets belongs to another request.
                    Priv.Call(m.m_ObdPort, "EnqueueObdAnswer", new ObdComm.AnswerDescription { AnswerMode = 0x41, AnswerPID = 0x01 });
                    m.GetErrorCodesFromEcu();
                });
                Assert.Contains(Ui.GetMessages(), m => m.Contains(s_Str.DialogProblemReadingErrorCodes));

                // A read broken off after its first code does not make the next one skip it.
                Ui.ClearMessages();
                // Even with ErrorCounter at 1, the requests must still start at "120000", then go
                // on with "120100" and "120200", and end with "0101".
                RunJob(lWindow, m => { Priv.Set(m, "ErrorCounter", 1); m.GetErrorCodesFromEcu(); });
                AssertNoFailure();

                Assert.Equal(new[] { "120000", "120100", "120200", "0101" }, RequestsFrom(lStandIn, "120000").ToArray());
                Assert.Equal(2, lWindow.Model.m_ErrorCodeDescription.Count);
                string lCodes = Ui.Run(() => lWindow.Field<TextBox>("m_TbErrorCodes").Text);
                Assert.Contains(" P0123 ", lCodes);
                Assert.Contains(" P0300 ", lCodes);
            }
        }

        [Fact]
        public void HeaderRepairSendsTheHeaderListAndMakesItPermanent()
        {
            string[] lHeaders =
            {
                "CA30004A", "C74025", "C4B0183006", "C100000011", "C59E00400D", "C41C0021", "C1E101",
                "C0280000", "C02A0000", "C02C0000", "C02E0000", "C0300000", "C0320000", "C0340000", "C0360000",
                "C03800FF", "C03AC4B0", "C03C00FF", "C03EC100", "C07000FF", "C072C59E", "C07400FF", "C076C632",
                "C0100000", "C0120000", "C0140000", "C0160000", "C0180000", "C01A0000", "C01C0000", "C01E0000",
                "C0200007", "C02254B0", "C0240007", "C0265100", "C0600007", "C062559E", "C0640007", "C0665632",
            };
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = new MainWindow())
            {
                RunJob(lWindow, m => m.CC_RepairTableHeaders());
                // A message carrying the repair's success text is left out of the failure check,
                // so it passes even if it appears under one of the failure titles.
                Assert.DoesNotContain(Ui.GetMessages(), m => IsFailure(m) && !m.Contains(s_Str.DialogTableHeardersRepaired));
                Assert.Contains(Ui.GetMessages(), m => m.Contains(s_Str.DialogTableHeardersRepaired));

                // After the unlock: the header list, then the copy into FLASH.
                List<string> lRequests = RequestsFrom(lStandIn, "508F");
                // From the newest "508F" request on, index 0 is that request, indexes 1 to 39 are
                // the headers in order, and the one right after them is "504212".
                Assert.Equal(Array.ConvertAll(lHeaders, h => "5023" + h), lRequests.GetRange(1, lHeaders.Length).ToArray());
                Assert.Equal("504212", lRequests[lHeaders.Length + 1]);
            }
        }

        [Fact]
        public void ACellTypedIntoAGridReachesTheEcuAndAWriteWithoutAnswerEndsInTheCommunicationError()
        {
            using (StandIn lStandIn = new StandIn())
            using (MainWindow lWindow = new MainWindow())
            {
                RunJob(lWindow, m => m.CC_SyncEcuIntoPc());
                ViewBase lView = lWindow.Field<ViewBase>("m_ViewFuelLambda1");
                DataTable lRam = lView.m_ConnectedTableRam;

                MainWindow.TypeIntoCell(lView, 3, 4, "1234");
                Assert.True(Ui.WaitFor(() => lRam.m_CellWriteState[2, 3] == DataTable.CellWriteState.WTE_WRITTEN_TO_ECU));
                Assert.Equal(1234, Cell(lStandIn.Tables(), 2, 2, 3));
                AssertNoFailure();

                // The ECU stops answering: the cell is not written and the user is told.
                lStandIn.Dispose();
                // Grid cell (3,5) maps to table cell [2,4], the cell checked below.
                MainWindow.TypeIntoCell(lView, 3, 5, "2345");
                Assert.True(Ui.WaitForMessage(s_Str.MsgErrorCommunicationErrorBody));
                Assert.Equal(DataTable.CellWriteState.WTE_NOT_WRITTEN_TO_ECU, lRam.m_CellWriteState[2, 4]);
            }
        }

    }
}
