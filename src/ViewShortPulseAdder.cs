/*
 * Binds a grid to the short pulse adder table's RAM and flash copies in the shared Model, shown in
 * a 10-point font, and leaves grid setup and refresh to ViewBase. Unlike the other views, its
 * PositionCrossHair does nothing, so this grid never moves a cross-hair. SyncViewWithModel catches
 * any refresh exception and shows it in a message box.
 */
using System;
using SourceGrid.Cells.Controllers;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Views;
using System.Windows.Forms;
using SourceGrid;
using SourceGrid.Cells;

namespace PeldaRo
{
    /// <summary>
    /// Short pulse adder view; raw values scaled by Util.SHORT_PULS_FACTOR (160/31.25, which is
    /// 5.12), and shown as integers.
    /// </summary>
    class ViewShortPulseAdder : ViewBase
    {
        Strings m_Str;
               
        public ViewShortPulseAdder(ref Model aModel, ref SourceGrid.Grid aGrid)
        {
            m_Model = aModel;
            m_GridRef = aGrid;
            m_ConnectedTableRam = m_Model.m_TableArray[(int)Model.TableId.TT_SHORT_PULS_ADDER_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_SHORT_PULS_ADDER_FLASH];
            m_TableFontSize = 10;
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayNrOfDecimals = 0;
            // Only the factor array is filled below, so every offset stays at 0.
            m_DisplayOffset = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            for (int row = 0; row < m_ConnectedTableRam.m_NrRows; row++)
            {
                for (int col = 0; col < m_ConnectedTableRam.m_NrCols; col++)
                    m_DisplayValueFactor[row, col] = Util.SHORT_PULS_FACTOR;
            }
        }
        
        public void InitStrings()
        {
            m_Str = new Strings();
        }

        public void InitControls()
        {
            InitGridControll(); 
        }

        public void PositionCrossHair(bool visible, float row, float AirTemp)
        {
            //no cross hair ShortPulseAdder does not taking part in lambda control loop.
        }
        
        public void SyncViewWithModel()
        {
            try
            {
                SyncGridFromTable();                          
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewShortPulseAdder: SyncViewWithModel " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
