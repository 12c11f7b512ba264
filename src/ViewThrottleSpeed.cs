/*
 * Shows the throttle speed RAM table in a grid and places a crosshair on it from the selected gear
 * and the engine speed. The constructor connects the RAM and flash tables and gives every cell the
 * same display factor; InitControls builds the grid through the base class. SyncViewWithModel
 * refreshes the grid from the table, and PositionCrossHair maps rpm to a fractional column and the
 * gear to one of two rows.
 */
using System;
using System.Windows.Forms;
using SourceGrid;

namespace PeldaRo
{
    class ViewThrottleSpeed : ViewBase
    {
        Strings m_Str;

        /// <summary>
        /// Held from the constructor; no method here reads it.
        /// </summary>
        GroupBox m_GroupBox;
    
        public void InitStrings()
        {
            m_Str = new Strings();
        }

        /////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Constructor saves references and initializes display conversion.
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////
        public ViewThrottleSpeed(ref Model aModel, ref Grid aThrottleSpeedGrid, ref GroupBox aThrottleSpeedGroupBox)
        {
            m_Model          = aModel;
            m_GridRef        = aThrottleSpeedGrid;
            m_ConnectedTableRam   = m_Model.m_TableArray[(int)Model.TableId.TT_THROTTLE_SPEED_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_THROTTLE_SPEED_FLASH];

            // One factor and one offset per cell; the offsets stay zero and values show with one
            // decimal.
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayNrOfDecimals = 1;
            m_DisplayOffset      = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];

            for (int r = 0; r < m_ConnectedTableRam.m_NrRows; r++)
            {
                for (int c = 0; c < m_ConnectedTableRam.m_NrCols; c++)
                {
                    // Every cell uses this factor, so a raw 51 is shown as about 20.0.
                    m_DisplayValueFactor[r, c]         = 0.39215686274509803;
                }
            }
            m_GroupBox = aThrottleSpeedGroupBox;
        }

        public void InitControls()
        {
            InitGridControll();
        }

        /// <summary>
        /// Errors are caught here, so a bad grid state shows a message box rather than reaching the
        /// caller.
        /// </summary>
        public void PositionCrossHair(Boolean visible, int selected_gear, float engine_rpm)
        {
            try
            {
                float cross_hair_column_display = 0.0F;

                // Converts engine speed into a fractional grid column, the columns lying 500 rpm
                // apart. At or below 1000 rpm it stays on column 2. 1500 rpm gives 1 + 2 = 3.0,
                // 2500 rpm gives 1 + 4 = 5.0, 4000 rpm gives 2 + 6 = 8.0, and above 5000 rpm it
                // stays on column 10.
                if (engine_rpm <= 1000.0F)
                {
                    cross_hair_column_display = 2.0F;
                }
                else if (engine_rpm <= 2000.0F)
                {
                    cross_hair_column_display = ((engine_rpm - 1000.0F) / 500.0F);
                    cross_hair_column_display += 2.0F;
                }
                else if (engine_rpm <= 3000.0F)
                {
                    cross_hair_column_display = ((engine_rpm - 2000.0F) / 500.0F);
                    cross_hair_column_display += 4.0F;
                }
                else if (engine_rpm <= 4000.0F)
                {
                    cross_hair_column_display = ((engine_rpm - 3000.0F) / 500.0F);
                    cross_hair_column_display += 6.0F;
                }
                else if (engine_rpm <= 5000.0F)
                {
                    cross_hair_column_display = ((engine_rpm - 4000.0F) / 500.0F);
                    cross_hair_column_display += 8.0F;
                }
                else // (engine_rpm > 5000.0F)
                {
                    cross_hair_column_display = 10.0F;
                }

                m_GridRef.CrossHair = visible;
                // The fractional column is added after the fixed header columns, so 8.0 lands on
                // the ninth data column.
                m_GridRef.CrossHairColumn = m_GridRef.FixedColumns + cross_hair_column_display;
                // Gear 6 selects the first data row and any other gear, including 0 or a negative
                // value, selects the second.
                m_GridRef.CrossHairRow    = m_GridRef.FixedRows + (selected_gear == 6 ? 0 : 1);
                m_GridRef.Invalidate();
            }

            catch (Exception ex)
            {
                MessageBox.Show("ViewThrottleSpeed: PositionCrossHair " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        public void SyncViewWithModel()
        {
            try
            {
                // Refreshes the grid from the RAM table; any error is shown in a message box and
                // not rethrown.
                SyncGridFromTable(); 
            }

            catch (Exception ex)
            {
                MessageBox.Show("ViewThrottleSpeed: SyncViewWithModel " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
