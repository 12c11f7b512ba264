/*
 * Shows the idle base ignition table from the shared Model as a grid with MAP pressure column
 * headers, and switches between ECU units and converted units according to an app setting. The
 * constructor binds the RAM and flash tables and seeds per-cell factors and offsets. InitControls
 * calls this class's own InitGridControll, which runs the base setup, then overwrites those
 * factors and offsets and writes the headers. SyncViewWithModel refreshes the cells through
 * inherited code, and PositionCrossHair maps an x-axis reading to a column.
 */
using System;
using SourceGrid.Cells.Controllers;
using System.Drawing;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using System.Windows.Forms;

namespace PeldaRo
{
    class ViewIdleBaseIgnition : ViewBase
    {
        Strings m_Str;

        public ViewIdleBaseIgnition(ref Model aModel, ref SourceGrid.Grid anIdleBaseIgnGrid)
        {
            m_Model = aModel;
            m_GridRef = anIdleBaseIgnGrid;
            m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_IGN_BASE_IDLE_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_IGN_BASE_IDLE_FLASH];
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayNrOfDecimals = 0;
            for (int row = 0; row < m_ConnectedTableRam.m_NrRows; row++)
            {
                for (int col = 0; col < m_ConnectedTableRam.m_NrCols; col++)
                {
                    m_DisplayValueFactor[row, col] = 1;
                    // These offsets of 1 are temporary: InitGridControll overwrites every cell's
                    // offset with 0 or -53.
                    m_DisplayOffset[row, col] = 1;
                }
            }
        }
        
        public void InitStrings()
        {
            m_Str = new Strings();
        }

        /// <summary>
        /// Hides the ViewBase method of the same name; InitControls resolves to this version, which
        /// calls the base one first and then adjusts scaling and headers on top of it.
        /// </summary>
        private void InitGridControll()
        {
            try
            {
                m_TableFontSize = 8;
                base.InitGridControll();
                bool UseEcuUnits;
                // A missing or unparsable setting leaves UseEcuUnits false, which selects the
                // converted display with factor 0.3, offset -53 and one decimal.
                bool.TryParse(System.Configuration.ConfigurationManager.AppSettings["UseEcuUnits"], out UseEcuUnits);
                for (int row = 0; row < m_ConnectedTableRam.m_NrRows; row++)
                {
                    for (int col = 0; col < m_ConnectedTableRam.m_NrCols; col++)
                    {
                        if (UseEcuUnits)
                        {
                            // The decimal count is a single value, so setting it inside the loop
                            // writes the same number on every pass.
                            m_DisplayNrOfDecimals = 0;
                            m_DisplayValueFactor[row, col] = 1;
                            m_DisplayOffset[row, col] = 0;
                        }
                        else
                        {
                            m_DisplayNrOfDecimals = 1;
                            m_DisplayValueFactor[row, col] = 0.3;
                            m_DisplayOffset[row, col] = -53;
                        }
                    }
                }
                m_GridRef.CrossHairColor = Color.Red;
                m_GridRef[0, 0] = new SourceGrid.Cells.Header("Map [kPa]");
                for (int col = m_GridRef.FixedColumns; col < m_GridRef.FixedColumns + m_ConnectedTableFlash.m_NrCols; col++)
                {
                    // Columns below grid column 6 step by 10 and later ones by 5; if FixedRows is
                    // 1 and the correction factor is 1, grid columns 1 to 5 read 20 to 60, and
                    // columns 6 and 7 read 65 and 70.
                    if (col < 6)
                        m_GridRef[0, col] = new SourceGrid.Cells.Header(((10 + 10 * (col - m_GridRef.FixedRows + 1)) * m_Model.BUG_FIX_MapSensorCorrFactor()).ToString("F0"));
                    else
                        m_GridRef[0, col] = new SourceGrid.Cells.Header(((35 + 5 * (col - m_GridRef.FixedRows + 1)) * m_Model.BUG_FIX_MapSensorCorrFactor()).ToString("F0"));
                    m_GridRef[0, col].View.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
                }
                m_GridRef[1, 0] = new SourceGrid.Cells.Header("Ign"); 
                // Sizing runs after all headers are written, so the columns fit the new labels.
                m_GridRef.AutoSizeCells();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIdleBaseIgnition: InitGridControll " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void InitControls()
        {
            InitGridControll();
        }

        public void PositionCrossHair(bool visible, float row, float IdlingIgnitionXaxis)
        {
            try
            {
                // The x-axis value is divided by 16 to get a fractional column; a reading of 40
                // gives column 2.5 before the fixed-column shift.
                float col = IdlingIgnitionXaxis / 16;
                m_GridRef.CrossHair = visible;
                m_GridRef.CrossHairColumn = col + m_GridRef.FixedColumns;
                m_GridRef.CrossHairRow = m_GridRef.FixedRows + row;
                m_GridRef.Invalidate();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIdleBaseIgnition: GiveCellFocus " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
          
        public void SyncViewWithModel()
        {
            try
            {
                SyncGridFromTable();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewIdleBaseIgnition: SyncViewWithModel " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        
    }
}
