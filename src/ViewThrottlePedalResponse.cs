/*
 * Shows the throttle pedal response RAM table in a grid and a two-curve graph, and lets a preset
 * picked in a combo box overwrite that table's first row. The constructor connects the tables,
 * sets the display scaling and subscribes to the combo box; InitStrings and then InitControls
 * build the labels, the grid and the curves. Picking a preset reads the throttle body type from
 * the generic parameters RAM table and copies the matching preset into row 0. It then refreshes
 * the grid and graph through SyncViewWithModel and calls the model's CC_WriteLabelledCellsToEcu.
 * The graph draws that type's original preset in gray as a reference and the current row 0 in
 * blue.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using SourceGrid;
using ZedGraph;

namespace PeldaRo
{
    /// <summary>
    /// Uses the m_Model, m_GridRef, connected table and display arrays it shares with ViewBase,
    /// whose SyncGridFromTable and InitGridControll do the grid work.
    /// </summary>
    class ViewThrottlePedalResponse : ViewBase
    {
        /// <summary>
        /// Stays null until InitStrings creates it, and InitControls reads its labels, so
        /// InitStrings must run first.
        /// </summary>
        Strings m_Str;

        /// <summary>
        /// These three controls are owned by the form and passed in by the constructor; this view
        /// only sets their contents and handles the combo box event.
        /// </summary>
        GroupBox      m_GroupBox;
        ComboBox      m_ComboBox;
        ZedGraphControl m_ResponseGraph;

        public void InitStrings()
        {
            m_Str = new Strings();
        }

        /// <summary>
        /// Source of the preset arrays, one set of arrays per group of throttle body types.
        /// </summary>
        Util      m_Util = new Util();

        /// <summary>
        /// EV_ORIGINAL (0) and EV_NEW (1) index both lists below, which only holds because
        /// InitControls adds the reference list and curve before the current-table ones.
        /// </summary>
        enum ThrottlePedalGraphArrAssignment
        {
            EV_ORIGINAL,
            EV_NEW
        }
        /// <summary>
        /// SyncViewWithModel clears and refills these lists in place, so the curves created in
        /// InitControls keep drawing from the same objects.
        /// </summary>
        List<PointPairList> m_PointPairListArr = new List<PointPairList>();
        List<LineItem>        m_LineItemArr      = new List<LineItem>();

        /////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// Constructor saves references and initializes display conversion.
        /// </summary>
        /////////////////////////////////////////////////////////////////////////////
        public ViewThrottlePedalResponse(ref Model aModel, ref Grid aThrottlePedalResponseGrid, ref GroupBox aGroupBox, ref ComboBox aComboBox, ref ZedGraphControl aGraph)
        {
            m_Model          = aModel;
            m_GridRef        = aThrottlePedalResponseGrid;
            // The RAM table is the one that is edited, graphed and written; the flash table is
            // kept for the base class.
            m_ConnectedTableRam   = m_Model.m_TableArray[(int)Model.TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM];
            m_ConnectedTableFlash = m_Model.m_TableArray[(int)Model.TableId.TT_THROTTLE_PEDAL_RESPONSE_FLASH];

            // One scale factor and one offset per cell; the offsets keep their default of zero and
            // values show with one decimal.
            m_DisplayValueFactor = new double[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];
            m_DisplayNrOfDecimals = 1;
            m_DisplayOffset      = new int[m_ConnectedTableRam.m_NrRows, m_ConnectedTableFlash.m_NrCols];

            for (int r = 0; r < m_ConnectedTableRam.m_NrRows; r++)
            {
                for (int c = 0; c < m_ConnectedTableRam.m_NrCols; c++)
                {
                    // Every cell gets the same factor. A raw 32768 times this factor is about
                    // 50.0008, which the graph rounds to 50.0.
                    m_DisplayValueFactor[r, c]         = 0.0015259021896696422;
                }
            }
            m_GroupBox       = aGroupBox;
            m_ComboBox       = aComboBox; 
            // Subscribing here means any change of the selected index loads a preset into the RAM
            // table and triggers the write that follows.
            m_ComboBox.SelectedIndexChanged += new EventHandler(m_ComboBox_SelectedIndexChanged);
            m_ResponseGraph  = aGraph;
        }

        /// <summary>
        /// The throttle body type chooses the preset family and the combo index chooses the shape,
        /// in the order the items are added in InitControls: 0, 1, 2.
        /// </summary>
        private void m_ComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                // The type is read from row 0 of the generic parameters RAM table at column
                // IDX_THROTTLE_BODY; types 0 and 2 share one preset family, as do types 1 and 3.
                switch (m_Model.m_TableArray[(int)Model.TableId.TT_GENERIC_PARAMETERS_RAM].m_TableData[0, m_Model.IDX_THROTTLE_BODY])
                {
                    case 0:
                    case 2:
                        switch ((sender as ComboBox).SelectedIndex)
                        {
                            case 0:
                                for (int c = 0; c < m_Util.m_PresetOrgTbOrginal.Length; c++)
                                {
                                    // Only row 0 is changed, one cell per preset entry, and each
                                    // cell is labelled CS_USER_MODIFIED as it is written.
                                    m_ConnectedTableRam.UpdateAndLabelTableValue(0, c, m_Util.m_PresetOrgTbOrginal[c], DataTable.CellViewState.CS_USER_MODIFIED);
                                }
                                break;

                            case 1:
                                for (int c = 0; c < m_Util.m_PresetOrgTbLinear.Length; c++)
                                {
                                    m_ConnectedTableRam.UpdateAndLabelTableValue(0, c, m_Util.m_PresetOrgTbLinear[c], DataTable.CellViewState.CS_USER_MODIFIED);
                                }
                                break;

                            case 2:
                                for (int c = 0; c < m_Util.m_PresetOrgTbSport.Length; c++)
                                {
                                    m_ConnectedTableRam.UpdateAndLabelTableValue(0, c, m_Util.m_PresetOrgTbSport[c], DataTable.CellViewState.CS_USER_MODIFIED);
                                }
                                break;

                            default:
                                // An unexpected combo index only trips a debug assertion; no cells
                                // change, but the sync and the write after the switch still run.
                                System.Diagnostics.Debug.Assert(false);
                                break;
                        }
                        break;

                    case 1:
                    case 3:
                        switch ((sender as ComboBox).SelectedIndex)
                        {
                            case 0:
                                for (int c = 0; c < m_Util.m_Preset65mmTbOrginal.Length; c++)
                                {
                                    m_ConnectedTableRam.UpdateAndLabelTableValue(0, c, m_Util.m_Preset65mmTbOrginal[c], DataTable.CellViewState.CS_USER_MODIFIED);
                                }
                                break;

                            case 1:
                                for (int c = 0; c < m_Util.m_Preset65mmTbLinear.Length; c++)
                                {
                                    m_ConnectedTableRam.UpdateAndLabelTableValue(0, c, m_Util.m_Preset65mmTbLinear[c], DataTable.CellViewState.CS_USER_MODIFIED);
                                }
                                break;

                            case 2:
                                for (int c = 0; c < m_Util.m_Preset65mmTbSport.Length; c++)
                                {
                                    m_ConnectedTableRam.UpdateAndLabelTableValue(0, c, m_Util.m_Preset65mmTbSport[c], DataTable.CellViewState.CS_USER_MODIFIED);
                                }
                                break;

                            default:
                                System.Diagnostics.Debug.Assert(false);
                                break;
                        }
                        break;

                    case 4:
                        switch ((sender as ComboBox).SelectedIndex)
                        {
                            case 0:
                                for (int c = 0; c < m_Util.m_Preset68mmTbOrginal.Length; c++)
                                {
                                    m_ConnectedTableRam.UpdateAndLabelTableValue(0, c, m_Util.m_Preset68mmTbOrginal[c], DataTable.CellViewState.CS_USER_MODIFIED);
                                }
                                break;

                            case 1:
                                for (int c = 0; c < m_Util.m_Preset68mmTbLinear.Length; c++)
                                {
                                    m_ConnectedTableRam.UpdateAndLabelTableValue(0, c, m_Util.m_Preset68mmTbLinear[c], DataTable.CellViewState.CS_USER_MODIFIED);
                                }
                                break;

                            case 2:
                                for (int c = 0; c < m_Util.m_Preset68mmTbSport.Length; c++)
                                {
                                    m_ConnectedTableRam.UpdateAndLabelTableValue(0, c, m_Util.m_Preset68mmTbSport[c], DataTable.CellViewState.CS_USER_MODIFIED);
                                }
                                break;

                            default:
                                System.Diagnostics.Debug.Assert(false);
                                break;
                        }
                        break;

                    case 5:
                        switch ((sender as ComboBox).SelectedIndex)
                        {
                            case 0:
                            case 1:
                            case 2:
                                // Type 5 has a single preset, so all three choices load the same
                                // original values.
                                for (int c = 0; c < m_Util.m_Preset77mmTbOriginal.Length; c++)
                                {
                                    m_ConnectedTableRam.UpdateAndLabelTableValue(0, c, m_Util.m_Preset77mmTbOriginal[c], DataTable.CellViewState.CS_USER_MODIFIED);
                                }
                                break;

                            default:
                                System.Diagnostics.Debug.Assert(false);
                                break;
                        }
                        break;

                    default:
                        // An unknown throttle body type loads nothing; in a release build the
                        // method still goes on to sync and write.
                        System.Diagnostics.Debug.Assert(false);
                        break;
                }
                // The view is refreshed after the table has changed so the blue curve shows the
                // new preset, and only then is the write to the ECU requested.
                SyncViewWithModel();
                m_Model.CC_WriteLabelledCellsToEcu();
            }

            catch (Exception ex)
            {
                // Any exception is shown and swallowed; cells updated before the failure keep
                // their new values.
                MessageBox.Show("ViewThrottle: m_ComboBox_SelectedIndexChanged " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Sets up the grid, the preset selector and the two graph curves that SyncViewWithModel
        /// fills. Needs InitStrings first.
        /// </summary>
        public void InitControls()
        {
            // Builds the grid first; the remaining steps need m_Str from InitStrings.
            InitGridControll();

            m_GroupBox.Text = m_Str.ThrottleResponsePreset;
            m_ComboBox.Items.Clear();
            // The order of these items fixes what SelectedIndex 0, 1 and 2 mean in the change
            // handler.
            m_ComboBox.Items.AddRange(new object[] { m_Str.ThrottleRespCbOrg, m_Str.ThrottleRespCbLinear, m_Str.ThrottleRespCbSport });

            // Clearing the curves and both lists first lets InitControls run again without
            // stacking duplicate curves.
            m_ResponseGraph.GraphPane.CurveList.Clear();
            m_PointPairListArr.Clear();
            m_LineItemArr.Clear();
            m_PointPairListArr.Add(new PointPairList());
            m_PointPairListArr.Add(new PointPairList());
            // Each curve draws without point symbols, and its legend text comes from m_Str.
            m_LineItemArr.Add(m_ResponseGraph.GraphPane.AddCurve(m_Str.ThrottleRespCbOrg, m_PointPairListArr[(int)ThrottlePedalGraphArrAssignment.EV_ORIGINAL], System.Drawing.Color.Gray, SymbolType.None));
            m_LineItemArr.Add(m_ResponseGraph.GraphPane.AddCurve(m_Str.ThrottleResponsePreset, m_PointPairListArr[(int)ThrottlePedalGraphArrAssignment.EV_NEW], System.Drawing.Color.Blue, SymbolType.None));
        }

        /// <summary>
        /// The fractional pedal index is added to the fixed column count, so 0 lands on the first
        /// data column and 2.5 lies midway between the third and fourth; the row is always the
        /// first data row.
        /// </summary>
        public void PositionCrossHair(Boolean visible, float aPedalIndex)
        {
            try
            {
                m_GridRef.CrossHair       = visible;
                m_GridRef.CrossHairColumn = m_GridRef.FixedColumns + aPedalIndex;
                m_GridRef.CrossHairRow    = m_GridRef.FixedRows;
                m_GridRef.Invalidate();
            }

            catch (Exception ex)
            {
                MessageBox.Show("ViewThrottlePedalResponse: GiveCellFocus " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only the preset selector is switched; the grid is left as it is.
        /// </summary>
        public void EnableControls(Boolean aState)
        {
            m_ComboBox.Enabled = aState;
        }

        public override void SyncViewWithModel()
        {
            try
            {
                SyncGridFromTable();
 
                // The reference list is emptied first, so when the generic parameters table is not
                // filled, no gray curve is drawn.
                m_PointPairListArr[(int)ThrottlePedalGraphArrAssignment.EV_ORIGINAL].Clear();

                if (m_Model.m_TableArray[(int)Model.TableId.TT_GENERIC_PARAMETERS_RAM].m_TableState == DataTable.TableState.TS_FILLED)
                {
                    for (int x = 0; x < m_Util.m_PresetOrgTbOrginal.Length; x++)
                    {
                        // The type is read again for each point, and each case picks that type's
                        // original preset.
                        switch (m_Model.m_TableArray[(int)Model.TableId.TT_GENERIC_PARAMETERS_RAM].m_TableData[0, m_Model.IDX_THROTTLE_BODY])
                        {
                            case 0:
                            case 2:
                                // A raw 32768 scales to about 50.0008 and is stored as 50.0, with
                                // x being the preset entry index.
                                m_PointPairListArr[(int)ThrottlePedalGraphArrAssignment.EV_ORIGINAL].Add(x, Math.Round(m_Util.m_PresetOrgTbOrginal[x] * m_DisplayValueFactor[0, 0], 2));
                                break;

                            case 1:
                            case 3:
                                // For every type the reference curve is that type's original
                                // preset.
                                m_PointPairListArr[(int)ThrottlePedalGraphArrAssignment.EV_ORIGINAL].Add(x, Math.Round(m_Util.m_Preset65mmTbOrginal[x] * m_DisplayValueFactor[0, 0], 2));
                                break;

                            case 4:
                                m_PointPairListArr[(int)ThrottlePedalGraphArrAssignment.EV_ORIGINAL].Add(x, Math.Round(m_Util.m_Preset68mmTbOrginal[x] * m_DisplayValueFactor[0, 0], 2));
                                break;

                            case 5:
                                m_PointPairListArr[(int)ThrottlePedalGraphArrAssignment.EV_ORIGINAL].Add(x, Math.Round(m_Util.m_Preset77mmTbOriginal[x] * m_DisplayValueFactor[0, 0], 2));
                                break;

                            default:
                                System.Diagnostics.Debug.Assert(false);
                                break;
                        }
                    }
                }
                // The blue curve is always rebuilt from RAM row 0, one point per column with the
                // column index as x, whatever the throttle body type.
                m_PointPairListArr[(int)ThrottlePedalGraphArrAssignment.EV_NEW].Clear();
                for (int c = 0; c < m_ConnectedTableRam.m_NrCols; c++)
                {
                    m_PointPairListArr[(int)ThrottlePedalGraphArrAssignment.EV_NEW].Add(c, Math.Round(m_ConnectedTableRam.m_TableData[0, c] * m_DisplayValueFactor[0, 0], 2));
                }
                // AxisChange rescales the axes to the refilled data and Invalidate repaints the
                // control.
                m_ResponseGraph.AxisChange();
                m_ResponseGraph.Invalidate();
            }

            catch (Exception ex)
            {
                // Errors from the grid sync or graph refill are shown and swallowed.
                MessageBox.Show("ViewThrottlePedalResponse: SyncViewWithModel " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
