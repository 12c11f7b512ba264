/*
 * Fills two SourceGrid grids from the model: a two-column table of extreme values with a caption
 * per row, and a one-row strip of the eight stored error codes. InitGridControll rebuilds both
 * grids each time, and SyncViewWithModel only calls it again, so every refresh re-reads all values
 * from the model. InitStrings must run before InitControls, since the captions come from m_Str;
 * any exception during the build is caught and shown in a message box.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using SourceGrid;
using SourceGrid.Cells.Views;
using SourceGrid.Cells;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Controllers;

namespace PeldaRo
{
    class ViewErrorHistory
    {
        #region Variables
        Strings m_Str;
        Model m_Model;
        Util m_Util = new Util();

        SourceGrid.Grid m_GridRefExtremes;
        SourceGrid.Grid m_GridRefHistory;

        #endregion
        #region Constructor
        /// <summary>
        /// The ref parameters are copied into fields, so later reassignment of the caller's
        /// variables does not reach this view.
        /// </summary>
        public ViewErrorHistory(ref Model aModel, ref SourceGrid.Grid anExtemesGrid, ref SourceGrid.Grid anErrorHistoryGrid)
        {
            m_Model         = aModel;
            m_GridRefExtremes= anExtemesGrid;
            m_GridRefHistory= anErrorHistoryGrid;
        }
        #endregion

        /// <summary>
        /// Builds both grids on each call; every cell it fills is replaced by a new Header cell, so
        /// no cell from a previous build is kept at those positions.
        /// </summary>
        void InitGridControll()
        {
            try
            {
                m_GridRefExtremes.ClipboardMode          = ClipboardMode.All;  //Enable Copy/Paste
                m_GridRefExtremes.AutoStretchRowsToFitHeight = true;
                m_GridRefExtremes.AutoStretchColumnsToFitWidth = true;
                // With no fixed rows the Extremes caption sits in row 0 as an ordinary row, and
                // row 0, column 0 stays empty.
                m_GridRefExtremes.FixedRows = 0;
                m_GridRefExtremes.FixedColumns = 1;
                // 16 rows are created but only rows 0 to 14 get cells below, so the last row stays
                // empty.
                m_GridRefExtremes.RowsCount = m_GridRefExtremes.FixedRows + 16; // extremes nr of rows
                m_GridRefExtremes.ColumnsCount = m_GridRefExtremes.FixedColumns + 1;

                // Two views shared by many cells: clTitle for the history caption, clValue for
                // every extreme value and for the highlighted error.
                SourceGrid.Cells.Views.Cell clTitle = new SourceGrid.Cells.Views.Cell();
                clTitle.BackColor = Color.LightCyan;
                clTitle.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;

                SourceGrid.Cells.Views.Cell clValue = new SourceGrid.Cells.Views.Cell();
                clValue.BackColor = Color.LightYellow;                // Yellow background
                clValue.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;

                // Each row pairs a caption in column 0 with the model value in column 1; all are
                // Header cells, and value cells take the shared yellow view.
                m_GridRefExtremes[0, 1] = new SourceGrid.Cells.Header (m_Str.Extremes);
                m_GridRefExtremes[1, 0] = new SourceGrid.Cells.Header (m_Str.EngineRpm);
                // Engine speed and vehicle speed are passed as the model returns them; the other
                // values are formatted with F1, one decimal place, so a misfire count of 3 reads
                // 3.0.
                m_GridRefExtremes[1, 1] = new SourceGrid.Cells.Header (m_Model.GetExtremeEngineRpm());
                m_GridRefExtremes[1, 1].View = clValue;
                m_GridRefExtremes[2, 0] = new SourceGrid.Cells.Header (m_Str.VehicleSpeed);
                m_GridRefExtremes[2, 1] = new SourceGrid.Cells.Header (m_Model.GetExtremeVehicleSpeed());
                m_GridRefExtremes[2, 1].View = clValue;
                m_GridRefExtremes[3, 0] = new SourceGrid.Cells.Header (m_Str.CoolantTemp);
                m_GridRefExtremes[3, 1] = new SourceGrid.Cells.Header (m_Model.GetExtremeCoolantTemp().ToString("F1"));
                m_GridRefExtremes[3, 1].View = clValue;
                m_GridRefExtremes[4, 0] = new SourceGrid.Cells.Header (m_Str.IntakeTemp);
                m_GridRefExtremes[4, 1] = new SourceGrid.Cells.Header (m_Model.GetExtremeIntakeTemp().ToString("F1"));
                m_GridRefExtremes[4, 1].View = clValue;
                m_GridRefExtremes[5, 0] = new SourceGrid.Cells.Header (m_Str.MapValue);
                m_GridRefExtremes[5, 1] = new SourceGrid.Cells.Header (m_Model.GetExtremeMapValue().ToString("F1"));
                m_GridRefExtremes[5, 1].View = clValue;
                m_GridRefExtremes[6, 0] = new SourceGrid.Cells.Header (m_Str.KnockRetardCilinder1);
                m_GridRefExtremes[6, 1] = new SourceGrid.Cells.Header (m_Model.GetExtremeKnockRetardCil1().ToString("F1"));
                m_GridRefExtremes[6, 1].View = clValue;
                m_GridRefExtremes[7, 0] = new SourceGrid.Cells.Header (m_Str.KnockRetardCilinder2);
                m_GridRefExtremes[7, 1] = new SourceGrid.Cells.Header (m_Model.GetExtremeKnockRetardCil2().ToString("F1"));
                m_GridRefExtremes[7, 1].View = clValue;
                m_GridRefExtremes[8, 0] = new SourceGrid.Cells.Header (m_Str.KnockRetardCilinder3);
                m_GridRefExtremes[8, 1] = new SourceGrid.Cells.Header (m_Model.GetExtremeKnockRetardCil3().ToString("F1"));
                m_GridRefExtremes[8, 1].View = clValue;
                m_GridRefExtremes[9, 0] = new SourceGrid.Cells.Header (m_Str.KnockRetardCilinder4);
                m_GridRefExtremes[9, 1] = new SourceGrid.Cells.Header (m_Model.GetExtremeKnockRetardCil4().ToString("F1"));
                m_GridRefExtremes[9, 1].View = clValue;
                m_GridRefExtremes[10, 0] = new SourceGrid.Cells.Header(m_Str.NrOfMisFireCil1);
                m_GridRefExtremes[10, 1] = new SourceGrid.Cells.Header(m_Model.GetExtremeNrOffMisfiresCil1().ToString("F1"));
                m_GridRefExtremes[10, 1].View = clValue;
                m_GridRefExtremes[11, 0] = new SourceGrid.Cells.Header(m_Str.NrOfMisFireCil2);
                m_GridRefExtremes[11, 1] = new SourceGrid.Cells.Header(m_Model.GetExtremeNrOffMisfiresCil2().ToString("F1"));
                m_GridRefExtremes[11, 1].View = clValue;
                m_GridRefExtremes[12, 0] = new SourceGrid.Cells.Header(m_Str.NrOfMisFireCil3);
                m_GridRefExtremes[12, 1] = new SourceGrid.Cells.Header(m_Model.GetExtremeNrOffMisfiresCil3().ToString("F1"));
                m_GridRefExtremes[12, 1].View = clValue;
                m_GridRefExtremes[13, 0] = new SourceGrid.Cells.Header(m_Str.NrOfMisFireCil4);
                m_GridRefExtremes[13, 1] = new SourceGrid.Cells.Header(m_Model.GetExtremeNrOffMisfiresCil4().ToString("F1"));
                m_GridRefExtremes[13, 1].View = clValue;
                m_GridRefExtremes[14, 0] = new SourceGrid.Cells.Header(m_Str.FlyMapDelta);
                m_GridRefExtremes[14, 1] = new SourceGrid.Cells.Header(m_Model.GetExtremeFlyMapDelta().ToString("F1"));
                m_GridRefExtremes[14, 1].View = clValue;

                m_GridRefExtremes.AutoSizeCells();   // Make sure that the cells are sized correctly

                m_GridRefHistory.ClipboardMode = ClipboardMode.All;  //Enable Copy/Paste
                m_GridRefHistory.AutoStretchRowsToFitHeight = true;
                m_GridRefHistory.AutoStretchColumnsToFitWidth = true;
                m_GridRefHistory.FixedRows = 0;
                m_GridRefHistory.FixedColumns = 1;
                // One row of nine columns: the caption in column 0 and error slots 1 to 8 in
                // columns 1 to 8.
                m_GridRefHistory.RowsCount = m_GridRefHistory.FixedRows + 1; // errors nr of rows
                m_GridRefHistory.ColumnsCount = m_GridRefHistory.FixedColumns + 8;

                m_GridRefHistory[0, 0] = new SourceGrid.Cells.Header(m_Str.ErrorHistory);
                m_GridRefHistory[0, 0].View = clTitle;

                // Slot numbers passed to GetErrorInHistory start at 1; X4 shows each code as four
                // uppercase hex digits, so 291 reads 0123.
                for (int i = 0; i < 8; i++)
                    m_GridRefHistory[0, m_GridRefHistory.FixedColumns + i] = new SourceGrid.Cells.Header(m_Model.GetErrorInHistory(i + 1).ToString("X4"));   // Error values
                // Highlights the column of the last stored error: with 3 errors, column 3, which
                // holds GetErrorInHistory(3), gets the yellow view; with none, no cell is
                // highlighted.
                if (m_Model.GetNrOfErrorsInHistory() > 0)
                    m_GridRefHistory[0, m_GridRefHistory.FixedColumns + m_Model.GetNrOfErrorsInHistory() - 1].View = clValue;

                m_GridRefHistory.AutoSizeCells();   // Make sure that the cells are sized correctly
            }
            catch (Exception ex)
            {
                MessageBox.Show("ViewErrorHistory: InitGridControll " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Builds the grids; m_Str must already be set by InitStrings.
        /// </summary>
        public void InitControls()
        {   
            InitGridControll();
        }
        public void InitStrings()
        {
            m_Str = new Strings();
        }
       /// <summary>
       /// Refreshes by rebuilding both grids; InitGridControll already catches and reports its own
       /// exceptions.
       /// </summary>
       public void SyncViewWithModel()
        {
            try
            {
                InitGridControll();
            }
            catch (Exception ex)
            {
                MessageBox.Show("ViewErrorHistory: SyncViewWithModel " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
