/*
 * Edits the grids of a window and checks the RAM table behind them: the stored value, its view and
 * write labels, the queued ECU command, and refused input with its messages. It also covers
 * selection edits in percent, in absolute numbers and in the grid's shown unit, the return to the
 * FLASH values, smoothing by a corner click, and the throttle presets. Grid positions are one row
 * and one column past table positions, since the grid's row 0 and column 0 are headers, so grid
 * (3,4) is table [2,3].
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace PeldaRo.Tests
{
    /// <summary>
    /// Editing table cells in the grids, a selection, smoothing and the throttle
    /// presets.
    /// </summary>
    public class EditTests
    {

        [Fact]
        public void ATypedValueIsStoredLabelledAndSentAndAnOutOfRangeValueIsRefused()
        {
            using (MainWindow lWindow = MainWindow.WithTestMap())
            {
                ViewBase lView = lWindow.Field<ViewBase>("m_ViewFuelLambda1");
                DataTable lRam = lView.m_ConnectedTableRam;
                Strings lStr = new Strings();

                // With the cycle parked, the write command is still in the queue when checked
                // below, and the cell is still WTE_NOT_WRITTEN_TO_ECU.
                lWindow.ParkCycle();
                MainWindow.TypeIntoCell(lView, 3, 4, "1234");
                Assert.Equal(1234, lRam.m_TableData[2, 3]);
                Assert.Equal(DataTable.CellViewState.CS_USER_MODIFIED, lRam.m_CellViewState[2, 3]);
                Assert.Equal(DataTable.CellWriteState.WTE_NOT_WRITTEN_TO_ECU, lRam.m_CellWriteState[2, 3]);
                Assert.Equal(Color.Blue, lView.m_GridRef[3, 4].View.ForeColor);
                Assert.Contains(lStr.PopupModified, lView.m_GridRef[3, 4].ToolTipText);
                Assert.True(lWindow.Model.DataChanged());
                Assert.Contains("CC_WRITE_LABELLED_CELLS_TO_ECU", lWindow.QueuedCommands());

                int lBefore = lRam.m_TableData[4, 4];
                MainWindow.TypeIntoCell(lView, 5, 5, "99999");
                // 99999 lies outside the table's valid range, so it is refused with
                // DialogValueConstrain and table cell [4,4] keeps its old value.
                Assert.True(Ui.WaitForMessage(lStr.DialogValueConstrain));
                Assert.Equal(lBefore, lRam.m_TableData[4, 4]);

                MainWindow.TypeIntoCell(lView, 5, 5, "+5");
                // A leading "+" makes the text invalid input rather than a value out of range.
                Assert.True(Ui.WaitForMessage(lStr.DialogInvalidInput));
                Assert.Equal(lBefore, lRam.m_TableData[4, 4]);

                // The placeholder passes the check but is no value: the cell keeps its own.
                DataTable.CellViewState lState = lRam.m_CellViewState[4, 4];
                MainWindow.TypeIntoCell(lView, 5, 5, ViewBase.CELL_INIT_VALUE);
                Assert.Equal(lBefore, lRam.m_TableData[4, 4]);
                Assert.Equal(lState, lRam.m_CellViewState[4, 4]);
                Assert.NotEqual(ViewBase.CELL_INIT_VALUE, lView.m_GridRef[5, 5].Value);
            }
        }

        [Fact]
        public void EditingASelectionChangesExactlyTheSelectedCells()
        {
            using (MainWindow lWindow = MainWindow.WithTestMap())
            {
                ViewBase lView = lWindow.Field<ViewBase>("m_ViewIgnCorrection");
                DataTable lRam = lView.m_ConnectedTableRam;
                DataTable lFlash = lView.m_ConnectedTableFlash;
                int[,] lOriginal = (int[,])lRam.m_TableData.Clone();

                Ui.Run(() => lView.m_GridRef.Selection.SelectRange(new SourceGrid.Range(2, 3, 3, 4), true));
                Model.LastSelection lSelection = lWindow.Model.m_LastSelection;
                // The selection object is taken once and passed to each later
                // ModifySelectedTableCells call, so each call acts on the range selected last.
                Assert.Same(lView.m_GridRef, lSelection.SelectedGrid);

                // A selection that reaches into the header fails, and does not block the next one.
                Ui.Run(() => lView.m_GridRef.Selection.SelectRange(new SourceGrid.Range(0, 3, 1, 3), true));
                Assert.False(Ui.Run(() => lWindow.Model.ModifySelectedTableCells(lSelection, 10, Model.SelectionMode.SM_PERCENTAGE)));
                Assert.Contains(Ui.GetMessages(), m => m.StartsWith("Exception|"));
                Ui.Run(() => lView.m_GridRef.Selection.SelectRange(new SourceGrid.Range(2, 3, 3, 4), true));

                Assert.True(Ui.Run(() => lWindow.Model.ModifySelectedTableCells(lSelection, 10, Model.SelectionMode.SM_PERCENTAGE)));
                for (int r = 0; r < lRam.m_NrRows; r++)
                    for (int c = 0; c < lRam.m_NrCols; c++)
                    {
                        // The grid range of rows 2 to 3 and columns 3 to 4 is table rows 1 to 2
                        // and columns 2 to 3.
                        bool lSelected = (r == 1 || r == 2) && (c == 2 || c == 3);
                        double lShown = lOriginal[r, c] + lView.m_DisplayOffset[r, c];
                        // The 10 % is applied to the shown value (the cell plus its display
                        // offset), then the offset is taken off again and the result is capped at
                        // 255. With cell 100 and offset 20: 120 * 1.1 = 132, and 132 - 20 = 112.
                        int lExpected = lSelected ? (int)System.Math.Min(255, System.Math.Round(lShown + lShown * 10 / 100 - lView.m_DisplayOffset[r, c])) : lOriginal[r, c];
                        Assert.Equal(lExpected, lRam.m_TableData[r, c]);
                    }

                // Set to a value in the unit the grid shows (factor 0.354), then to a text that is no number.
                Ui.Answer = DialogResult.OK;
                Ui.Input = "30.1";
                lWindow.Click("m_MenuItemEditSelection");
                // 30.1 in shown units divided by the factor 0.354 is about 85.03, stored as 85.
                // Shown back, 85 * 0.354 = 30.09, which reads "30.1" with format N1.
                Assert.Equal(85, lRam.m_TableData[1, 2]);
                Assert.Equal(85, lRam.m_TableData[2, 3]);
                Assert.Equal((30.1).ToString("N1"), lView.m_GridRef[3, 4].Value);
                Ui.Input = "abc";
                lWindow.Click("m_MenuItemEditSelection");
                // A text that is no number is refused with DialogInvalidInput, and the cells keep
                // 85.
                Assert.Contains(Ui.GetMessages(), m => m.Contains(new Strings().DialogInvalidInput));
                Assert.Equal(85, lRam.m_TableData[2, 3]);
                Ui.Answer = DialogResult.Yes;

                Ui.Run(() => lWindow.Model.ModifySelectedTableCells(lSelection, 1000, Model.SelectionMode.SM_ABSOLUTE));
                // 1000 lies above the table's range, so the cell ends at m_MaxValidValue.
                Assert.Equal(lRam.m_MaxValidValue, lRam.m_TableData[2, 3]);

                lWindow.Click("m_MenuItemEditSelectionBackToOriginal");
                // Going back to the original copies the FLASH values into the selected RAM cells.
                Assert.Equal(lFlash.m_TableData[2, 3], lRam.m_TableData[2, 3]);
                Assert.Equal(lFlash.m_TableData[1, 2], lRam.m_TableData[1, 2]);
            }
        }

        [Fact]
        public void EditingWithoutASelectionSaysSo()
        {
            using (MainWindow lWindow = new MainWindow())
            {
                lWindow.Click("m_MenuItemEditSelectionBackToOriginal");
                // In a fresh window nothing has been selected, so the command only reports
                // DialogNoDataSelected.
                Assert.Contains(Ui.GetMessages(), m => m.Contains(new Strings().DialogNoDataSelected));
            }
        }

        [Fact]
        public void TheTopLeftHeaderSmoothsAFilledFuelTableAndLeavesAnEmptyOne()
        {
            using (MainWindow lWindow = new MainWindow())
            {
                ViewBase lView = lWindow.Field<ViewBase>("m_ViewFuelLambda1");
                Ui.Run(() => lView.m_GridRef.PerformCellClick(0, 0));
                Assert.Contains(Ui.GetMessages(), m => m.Contains(new Strings().DialogSmoothenTable));
                // Without a map the table is empty, so the click shows DialogSmoothenTable and the
                // corner stays INIT_VALUE.
                Assert.Equal(DataTable.INIT_VALUE, lView.m_ConnectedTableRam.m_TableData[0, 0]);

                Ui.Run(() => lWindow.Model.ReadFromFile(MainWindow.TestMap));
                int lCorner = lView.m_ConnectedTableRam.m_TableData[0, 0];
                Ui.Run(() => lView.m_GridRef.PerformCellClick(0, 0));
                Assert.NotEqual(lCorner, lView.m_ConnectedTableRam.m_TableData[0, 0]);
                // Once the table is filled, the corner click changes the corner cell, labels it
                // CS_APP_MODIFIED, and the grid shows the new value.
                Assert.Equal(DataTable.CellViewState.CS_APP_MODIFIED, lView.m_ConnectedTableRam.m_CellViewState[0, 0]);
                Assert.Equal(lView.m_ConnectedTableRam.m_TableData[0, 0].ToString("N0"), lView.m_GridRef[1, 1].Value);
            }
        }

        [Fact]
        public void AThrottlePresetFillsThePedalTable()
        {
            using (MainWindow lWindow = MainWindow.WithTestMap())
            {
                DataTable lPedal = lWindow.Model.m_TableArray[(int)Model.TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM];
                Ui.Run(() => lWindow.Field<ComboBox>("m_CbThrottlePreset").SelectedIndex = 1);
                // Index 1 gives the linear preset and index 2 the sport one; only row 0 of the
                // pedal table is compared with each.
                Assert.Equal(new Util().m_PresetOrgTbLinear, Row(lPedal));
                Ui.Run(() => lWindow.Field<ComboBox>("m_CbThrottlePreset").SelectedIndex = 2);
                Assert.Equal(new Util().m_PresetOrgTbSport, Row(lPedal));
            }
        }

        private static int[] Row(DataTable aTable)
        {
            int[] lRow = new int[aTable.m_NrCols];
            for (int c = 0; c < lRow.Length; c++) lRow[c] = aTable.m_TableData[0, c];
            return lRow;
        }
    }
}
