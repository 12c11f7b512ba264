/*
 * Shows a RAM DataTable in a SourceGrid grid, scaled per cell to display units, and writes user
 * edits back to that table. InitGridControll sizes the grid from the tables, builds five families
 * of 20 shaded cell views, attaches the CellController and tooltip controller, and fills every
 * data cell with the placeholder and a shared text box editor. SyncGridFromTable then shows each
 * RAM value, choosing the view from the cell's modification state and its place between the table
 * minimum and maximum. Edits pass CellEditTextBox_Validating; on each key release the controller
 * calls SyncTableAndEcuFromGrid and, when something changed, the model's
 * CC_WriteLabelledCellsToEcu.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Diagnostics;
using SourceGrid;
using SourceGrid.Cells.Views;
using SourceGrid.Cells;
using SourceGrid.Cells.Editors;
using SourceGrid.Cells.Controllers;
using DevAge.Drawing;                       // Used for RectangleBorder

namespace PeldaRo
{
    partial class ViewBase
    {
        #region Constants

        /// <summary>
        /// Placeholder text for data cells with no table value yet: InitGridControll puts it in
        /// every data cell, and ScaleFromTableToGridValue returns it until the RAM table reports
        /// TS_FILLED. The validator lets it stand, and SyncTableAndEcuFromGrid treats it as no
        /// change.
        /// </summary>
        public const string CELL_INIT_VALUE = "--";

        #endregion
        #region Variables

        /// <summary>
        /// Per-instance flag, so the sending-parameters note for the grid named grInjectorDeadTime
        /// appears only once per ViewBase.
        /// </summary>
        bool m_WarningFirstTime = true;
        Strings m_Str = new Strings();

        #endregion

        #region Protected Constructors
        /// <summary>
        /// Field initializers have already created m_TextBoxEditor here. MaxLength 6 caps typed
        /// text, so a value such as 1234.5 fits but longer ones do not, and the Validating hook
        /// checks every edit before the editor closes.
        /// </summary>
        protected ViewBase()
        {
            m_CellController = new CellController(this);
            m_TextBoxEditor.Control.MaxLength = 6;
            m_TextBoxEditor.Control.Validating += new CancelEventHandler(CellEditTextBox_Validating);
            
        }
        #endregion

        /// <summary>
        /// Does nothing here; the CellController calls it after each ECU write triggered by a key
        /// release, so an override can refresh whatever depends on the model.
        /// </summary>
        public virtual void SyncViewWithModel()
        {
        }

        /// <summary>
        /// Receives grid events for the cells and routes them to the owning ViewBase;
        /// InitGridControll adds one instance to the grid's controller list.
        /// </summary>
        public class CellController : SourceGrid.Cells.Controllers.ControllerBase
        {
            public ViewBase m_ViewBase;

            public CellController(ViewBase aViewBase)
            {
                m_ViewBase = aViewBase;
            }
            #region Event Handlers

            public override void OnKeyDown(CellContext sender, KeyEventArgs e)
            {
                base.OnKeyDown(sender, e);
            }
            public override void OnKeyUp(CellContext sender, KeyEventArgs e)
            {
                base.OnKeyUp(sender, e);
                // After Ctrl+V the UI thread is blocked for 100 ms before the grid is compared
                // with the table below.
                if (e.Control && e.KeyValue == (int)Keys.V)        //paste
                {
                    System.Threading.Thread.Sleep(100);          //wait  for paste into edit cell
                }
                // Every key release in a cell compares the whole table with the grid;
                // CC_WriteLabelledCellsToEcu and the view refresh run only when at least one cell
                // changed.
                if (m_ViewBase.SyncTableAndEcuFromGrid())
                {
                    m_ViewBase.m_Model.CC_WriteLabelledCellsToEcu();
                    m_ViewBase.SyncViewWithModel();
                }
            }
            public override void OnClick(CellContext sender, EventArgs e)
            {
                // Smoothing is offered only for the TT_FUEL_LAMBDA_1_RAM table; clicks on any
                // other table do nothing.
                if (m_ViewBase.m_ConnectedTableRam.m_TableIdx != (int)Model.TableId.TT_FUEL_LAMBDA_1_RAM) return;
                
                // Cell 0,0 is the corner where the fixed header row and column meet.
                if (sender.Position.Row == 0 && sender.Position.Column == 0)
                {
                    DialogResult lResultPromptQuestion =
                        MessageBox.Show(m_ViewBase.m_Str.DialogSmoothenTable,
                                        m_ViewBase.m_Str.MsgTitleQuestion,
                                        MessageBoxButtons.YesNo,
                                        MessageBoxIcon.Question);

                    if (lResultPromptQuestion == DialogResult.Yes)
                    {
                        // The table is smoothed first, then the grid is redrawn from it, then
                        // labelled cells are written; the grid is not compared with the table
                        // here, so the redraw is what makes the new values show.
                        m_ViewBase.m_Model.SmoothenTable((Model.TableId)m_ViewBase.m_ConnectedTableRam.m_TableIdx);
                        m_ViewBase.SyncGridFromTable();
                        m_ViewBase.m_Model.CC_WriteLabelledCellsToEcu();
                    }
                }
            }
            public override void OnEditStarted(SourceGrid.CellContext sender, EventArgs e)
            {
                // Stores the grid position of the cell being edited; the validator subtracts the
                // fixed rows and columns from it to index the per-cell factor and offset, so this
                // must run before Validating.
                m_ViewBase.m_CurrentRow = sender.Position.Row;
                m_ViewBase.m_CurrentCol = sender.Position.Column;
            }
            #endregion
        }
        public CellController m_CellController;

        /// <summary>
        /// Grid coordinates of the cell being edited, including the fixed header row and column.
        /// </summary>
        public int m_CurrentRow = 0;
        public int m_CurrentCol = 0;
        public int m_TableFontSize = 10;
        /// <summary>
        /// Valid range in raw table units, not display units; the defaults 0 to 65535 are replaced
        /// with the RAM table's limits in InitGridControll.
        /// </summary>
        public int m_MinValue = 0;
        public int m_MaxValue = ushort.MaxValue;
        /// <summary>
        /// Number of decimals for rounding and for the N format string, so 2 gives text such as
        /// 12.35.
        /// </summary>
        public int m_DisplayNrOfDecimals = 0;
        /// <summary>
        /// Per-cell scaling indexed by table row and column: display = (raw + offset) * factor and
        /// raw = round(display / factor - offset); raw 50 with offset 10 and factor 0.5 shows 30.
        /// Both arrays must be assigned, sized like the table, before SyncGridFromTable or any edit
        /// runs.
        /// </summary>
        public double[,] m_DisplayValueFactor;
        public int[,] m_DisplayOffset;

        public Model m_Model;
        public SourceGrid.Grid m_GridRef;

        /// <summary>
        /// The RAM table is the one edited and displayed; the flash table supplies the grid's
        /// column count and the values RAM cells are compared with to flag differences.
        /// </summary>
        public DataTable m_ConnectedTableRam;
        public DataTable m_ConnectedTableFlash;
        public Model.TableId m_CounterTableId;

        /// <summary>
        /// Five families of 20 views each, built in InitGridControll; index 0 goes to values at the
        /// table maximum and higher indices to lower values.
        /// </summary>
        public SourceGrid.Cells.Views.Cell[] m_ViewDefault = new SourceGrid.Cells.Views.Cell[20];
        public SourceGrid.Cells.Views.Cell[] m_ViewAppModified = new SourceGrid.Cells.Views.Cell[20];
        public SourceGrid.Cells.Views.Cell[] m_ViewUserModified = new SourceGrid.Cells.Views.Cell[20];
        public SourceGrid.Cells.Views.Cell[] m_ViewUserAndAppModified = new SourceGrid.Cells.Views.Cell[20];
        public SourceGrid.Cells.Views.Cell[] m_ViewMax = new SourceGrid.Cells.Views.Cell[20];

        /// <summary>
        /// One editor instance is shared by every data cell, so its Validating handler serves them
        /// all.
        /// </summary>
        public SourceGrid.Cells.Editors.TextBox m_TextBoxEditor = new SourceGrid.Cells.Editors.TextBox(typeof(string));
        public SourceGrid.Cells.Controllers.ToolTipText m_ToolTipText = new SourceGrid.Cells.Controllers.ToolTipText();
        #region Private Functions

        /// <summary>
        /// Converts the typed text to raw units with the cell's factor and offset, rejects values
        /// outside m_MinValue to m_MaxValue, and sends any parse or lookup failure to the catch
        /// block. Setting e.Cancel stops the edit from finishing.
        /// </summary>
        private void CellEditTextBox_Validating(object sender, CancelEventArgs e)
        {
            try
            {
                string lValueAsString = ((System.Windows.Forms.TextBox)sender).Text;
                if (lValueAsString.Contains("+")) throw new Exception();

                int lBufferRow = m_CurrentRow - m_GridRef.FixedRows;
                int lBufferCol = m_CurrentCol - m_GridRef.FixedColumns;

                int lValueAsInt = (int)System.Math.Round(Convert.ToDouble(((System.Windows.Forms.TextBox)sender).Text) / m_DisplayValueFactor[lBufferRow, lBufferCol] - m_DisplayOffset[lBufferRow, lBufferCol]);
                if (lValueAsInt < m_MinValue || lValueAsInt > m_MaxValue)
                {
                    // The limits are shown converted back to display units: with limits 0 and 255,
                    // offset 10 and factor 0.5 the message ends in 5 - 132.5.
                    MessageBox.Show(m_Str.DialogValueConstrain + (m_MinValue + m_DisplayOffset[lBufferRow, lBufferCol]) * m_DisplayValueFactor[lBufferRow, lBufferCol] + " - " + (m_MaxValue + m_DisplayOffset[lBufferRow, lBufferCol]) * m_DisplayValueFactor[lBufferRow, lBufferCol], m_Str.MsgTitleWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                }
                // The note about sending parameters appears once per instance, and only for the
                // grid named grInjectorDeadTime.
                if (m_WarningFirstTime && m_GridRef.Name == "grInjectorDeadTime")
                {
                    MessageBox.Show(m_Str.DialogSendingParameters, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    m_WarningFirstTime = false;
                }

            }
            catch (Exception) // In case of no valid integer
            {
                MessageBox.Show(m_Str.DialogInvalidInput, m_Str.MsgTitleWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // The untouched placeholder fails to parse but may be left as it is; any other
                // invalid text keeps the editor open.
                if (((System.Windows.Forms.TextBox)sender).Text != CELL_INIT_VALUE)
                    e.Cancel = true;
            }
        }
        #endregion
        #region Private virtual Functions
        /// <summary>
        /// Shade for view index Idx: red and green stay 200 while blue rises by 10 per step, from 0
        /// at index 0 to 190 at index 19.
        /// </summary>
        private System.Drawing.Color GetBackGroundColor(int Idx)
        {
           
            int red =200;
            int green = 200; 
            int blue = Idx*10;

            return Color.FromArgb(red, green, blue);
        }
        #endregion Private virtual Functions
        #region Protected Functions

        /// <summary>
        /// Needs m_GridRef and both tables set first. Can run more than once: views are rebuilt and
        /// the controller checks below keep each controller from being added twice. Any exception
        /// ends setup at that point and is shown in a message box.
        /// </summary>
        protected void InitGridControll()
        {
            try
            {
                m_GridRef.ClipboardMode = ClipboardMode.All;  //Enable Copy/Paste
                m_GridRef.AutoStretchRowsToFitHeight = true;
                m_GridRef.AutoStretchColumnsToFitWidth = true;
                m_GridRef.FixedRows = 1;
                m_GridRef.FixedColumns = 1;
                // One fixed header row and column, so table cell (row, col) sits at grid cell (row
                // + 1, col + 1).
                m_GridRef.RowsCount = m_ConnectedTableRam.m_NrRows  + m_GridRef.FixedRows;
                m_GridRef.ColumnsCount = m_ConnectedTableFlash.m_NrCols + m_GridRef.FixedColumns;
                m_MinValue = m_ConnectedTableRam.m_MinValidValue;
                m_MaxValue = m_ConnectedTableRam.m_MaxValidValue;

                // All families share the same 20 background shades and font size; they differ in
                // text colour, weight and border: black for unmodified, green bold for application
                // changes, blue bold for user changes, blue bold with a green border for both, red
                // for m_ViewMax.
                for (int i = 0; i < m_ViewDefault.Length; i++)
                {
                    m_ViewDefault[i] = new SourceGrid.Cells.Views.Cell();
                    m_ViewDefault[i].ForeColor = Color.Black;
                    m_ViewDefault[i].BackColor = GetBackGroundColor(i);
                    m_ViewDefault[i].Font = new Font(m_GridRef.Font.Name, m_TableFontSize);
                    m_ViewDefault[i].TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
                }
                for (int i = 0; i < m_ViewAppModified.Length; i++)
                {
                    m_ViewAppModified[i] = new SourceGrid.Cells.Views.Cell();
                    m_ViewAppModified[i].ForeColor = Color.FromArgb(20, 150, 20);
                    m_ViewAppModified[i].BackColor = GetBackGroundColor(i);
                    m_ViewAppModified[i].Font = new Font(m_GridRef.Font.Name, m_TableFontSize, FontStyle.Bold);
                    m_ViewAppModified[i].TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
                }
                for (int i = 0; i < m_ViewUserModified.Length; i++)
                {
                    m_ViewUserModified[i] = new SourceGrid.Cells.Views.Cell();
                    m_ViewUserModified[i].ForeColor = Color.Blue;
                    m_ViewUserModified[i].BackColor = GetBackGroundColor(i);
                    m_ViewUserModified[i].Font = new Font(m_GridRef.Font.Name, m_TableFontSize, FontStyle.Bold);
                    m_ViewUserModified[i].TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
                }
                for (int i = 0; i < m_ViewUserAndAppModified.Length; i++)
                {
                    // A one-pixel green line on all four sides marks cells changed by both the
                    // application and the user.
                    DevAge.Drawing.BorderLine   lBorderLine = new DevAge.Drawing.BorderLine(Color.Green, 1);
                    DevAge.Drawing.RectangleBorder lRectangleBorder = new DevAge.Drawing.RectangleBorder(lBorderLine, lBorderLine, lBorderLine, lBorderLine);

                    m_ViewUserAndAppModified[i] = new SourceGrid.Cells.Views.Cell();
                    m_ViewUserAndAppModified[i].ForeColor = Color.Blue;
                    m_ViewUserAndAppModified[i].Border = lRectangleBorder;
                    m_ViewUserAndAppModified[i].BackColor = GetBackGroundColor(i);
                    m_ViewUserAndAppModified[i].Font = new Font(m_GridRef.Font.Name, m_TableFontSize, FontStyle.Bold);
                    m_ViewUserAndAppModified[i].TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;

                }
                for (int i = 0; i < m_ViewMax.Length; i++)
                {
                    m_ViewMax[i] = new SourceGrid.Cells.Views.Cell();
                    m_ViewMax[i].ForeColor = Color.Red;
                    m_ViewMax[i].BackColor = GetBackGroundColor(i);
                    m_ViewMax[i].Font = new Font(m_GridRef.Font.Name, m_TableFontSize);
                    m_ViewMax[i].TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
               }

                // FindController looks up by type, so repeated calls do not register a second
                // controller.
                if (m_GridRef.Controller.FindController(m_CellController.GetType()) == null)
                    m_GridRef.Controller.AddController(m_CellController);

                m_ToolTipText.ToolTipTitle = m_Str.PopupCelValue;
                m_ToolTipText.ToolTipIcon = ToolTipIcon.Info;
                m_ToolTipText.IsBalloon = true;
                // 32767 ms keeps balloon tooltips visible for about 33 seconds.
                m_GridRef.ToolTip.AutoPopDelay = 32767;
                if (m_GridRef.Controller.FindController(m_ToolTipText.GetType()) == null)
                    m_GridRef.Controller.AddController(m_ToolTipText);

                // Only data cells get the placeholder and the shared editor; header cells are left
                // as they are.
                for (int j = m_GridRef.FixedColumns; j < m_GridRef.FixedColumns + m_ConnectedTableRam.m_NrCols; j++)
                {
                    for (int i = m_GridRef.FixedRows; i < m_GridRef.FixedRows + m_ConnectedTableRam.m_NrRows; i++)
                    {
                        m_GridRef[i, j] = new SourceGrid.Cells.Cell(CELL_INIT_VALUE);
                        m_GridRef[i, j].Editor = m_TextBoxEditor;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("ViewBase: InitGridControll " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Builds a new light grey view with the given font size on every call.
        /// </summary>
        protected SourceGrid.Cells.Views.Cell GetViewSmoothen(int aFontSize)
        {
            SourceGrid.Cells.Views.Cell lView = new SourceGrid.Cells.Views.Cell();
            lView.Font = new Font(m_GridRef.Font.Name, aFontSize);
            lView.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
            lView.BackColor = Color.FromArgb(240, 240, 240);
            return lView;
        }
        /// <summary>
        /// Builds a new light blue view on every call, with font size 10 regardless of
        /// m_TableFontSize.
        /// </summary>
        protected SourceGrid.Cells.Views.Cell GetViewFocussed()
        {
            SourceGrid.Cells.Views.Cell lView = new SourceGrid.Cells.Views.Cell();
            lView.Font = new Font(m_GridRef.Font.Name, 10);
            lView.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;
            lView.BackColor = Color.LightBlue;
            return lView;
        }
        /// <summary>
        /// Picks the shade by how far Value lies below Max, in 20 equal steps of (Max - Min) / 20.
        /// With Min 0 and Max 200 the step is 10: Value 200 gives index 0, 185 gives index 1, and 0
        /// matches no step, so the preset last view, index 19, is kept.
        /// </summary>
        protected SourceGrid.Cells.Views.Cell GetViewDefault(double Min, double Max, double Value)
        {
            SourceGrid.Cells.Views.Cell lView = m_ViewDefault[m_ViewDefault.Length - 1];
            
            // When Max equals Min the step is 0, so a value equal to both gets the last view and
            // only a value above Max gets index 0.
            double lFraction = (Max - Min) / (double)m_ViewDefault.Length;

            for (int i = 0; i < m_ViewDefault.Length; i++)
            {
                if (Max - Value < lFraction * (double)(i + 1))
                {
                    lView = m_ViewDefault[i];
                    break;
                }
            }

            return lView;
        }
        /// <summary>
        /// Same selection rule as GetViewDefault, over the application-modified family.
        /// </summary>
        protected SourceGrid.Cells.Views.Cell GetViewAppModified(double Min, double Max, double Value)
        {
            SourceGrid.Cells.Views.Cell lView = m_ViewAppModified[m_ViewDefault.Length - 1];

            double lFraction = (Max - Min) / (double)m_ViewAppModified.Length;

            for (int i = 0; i < m_ViewAppModified.Length; i++)
            {
                if (Max - Value < lFraction * (double)(i + 1))
                {
                    lView = m_ViewAppModified[i];
                    break;
                }
            }

            return lView;
        }
        /// <summary>
        /// Same selection rule, over the user-modified family.
        /// </summary>
        protected SourceGrid.Cells.Views.Cell GetViewUserModified(double Min, double Max, double Value)
        {
            SourceGrid.Cells.Views.Cell lView = m_ViewUserModified[m_ViewDefault.Length - 1];

            double lFraction = (Max - Min) / (double)m_ViewUserModified.Length;

            for (int i = 0; i < m_ViewUserModified.Length; i++)
            {
                if (Max - Value < lFraction * (double)(i + 1))
                {
                    lView = m_ViewUserModified[i];
                    break;
                }
            }

            return lView;
        }
        /// <summary>
        /// Same selection rule, over the family with the green border.
        /// </summary>
        protected SourceGrid.Cells.Views.Cell GetViewUserAndAppModified(double Min, double Max, double Value)
        {
            SourceGrid.Cells.Views.Cell lView = m_ViewUserAndAppModified[m_ViewDefault.Length - 1];

            double lFraction = (Max - Min) / (double)m_ViewUserAndAppModified.Length;

            for (int i = 0; i < m_ViewUserAndAppModified.Length; i++)
            {
                if (Max - Value < lFraction * (double)(i + 1))
                {
                    lView = m_ViewUserAndAppModified[i];
                    break;
                }
            }

            return lView;
        }
        /// <summary>
        /// Same selection rule in float arithmetic, over the m_ViewMax family.
        /// </summary>
        protected SourceGrid.Cells.Views.Cell GetViewMax(float Min, float Max, float Value)
        {
            SourceGrid.Cells.Views.Cell lView = m_ViewMax[m_ViewMax.Length - 1];//default;
            float lFraction = (Max - Min) / (float)m_ViewMax.Length;

            for (int i = 0; i < m_ViewMax.Length; i++)
            {
                if (Max - Value < lFraction * (float)(i + 1))
                {
                    lView = m_ViewMax[i];
                    break;
                }
            }

            return lView;
        }

        /// <summary>
        /// Redraws every data cell, column by column, from the RAM and flash tables; each cell's
        /// view, tooltip and text are recomputed.
        /// </summary>
        protected void SyncGridFromTable()
        {
            for (int j = m_GridRef.FixedColumns; j < m_GridRef.ColumnsCount; j++)
                for (int i = m_GridRef.FixedRows; i < m_GridRef.RowsCount; i++)
                    UpdateGridCellFromConnectedTable(i, j);
        }
        /// <summary>
        /// Writes each data cell whose numeric text differs from the RAM table's formatted value
        /// back into the table, labelled as a user change, and returns true if any cell was
        /// written. It changes only the table and the save state; CC_WriteLabelledCellsToEcu is
        /// left to the caller.
        /// </summary>
        bool SyncTableAndEcuFromGrid()
        {
            bool lChanged = false;

            for (int lRow = 0; lRow < m_ConnectedTableRam.m_NrRows ; lRow++)
            {
                for (int lCol = 0; lCol < m_ConnectedTableRam.m_NrCols; lCol++)
                {
                    int GridRow = lRow + m_GridRef.FixedRows;
                    int GridCol = lCol + m_GridRef.FixedColumns;

                    // The comparison is on formatted text, so typing 30.0 where the table shows 30
                    // counts as a change: the value is stored again and labelled user-modified.
                    string strMem = ScaleFromTableToGridValue(lRow, lCol);
                    string strBuf = m_GridRef[GridRow, GridCol].Value.ToString();
                    double lParsed;
                    // Text that is no number, such as the placeholder the validator lets through,
                    // changes nothing: the cell shows its table value again.
                    if (strBuf != strMem && !double.TryParse(strBuf, out lParsed))
                        UpdateGridCellFromConnectedTable(GridRow, GridCol);
                    else if (strBuf != strMem)
                    {
                        int lNewValueInt = ScaleFromGridToTableValue(GridRow, GridCol , m_GridRef[GridRow, GridCol].Value.ToString(), m_DisplayOffset[lRow, lCol], m_DisplayValueFactor[lRow, lCol]);
                        
                        // A cell the application had changed becomes CS_APP_AND_USER_MODIFIED; any
                        // other state becomes CS_USER_MODIFIED.
                        if (m_ConnectedTableRam.m_CellViewState[lRow, lCol] == DataTable.CellViewState.CS_APP_MODIFIED)
                            m_ConnectedTableRam.UpdateAndLabelTableValue(lRow, lCol, lNewValueInt, DataTable.CellViewState.CS_APP_AND_USER_MODIFIED); 
                        else
                            m_ConnectedTableRam.UpdateAndLabelTableValue(lRow, lCol, lNewValueInt, DataTable.CellViewState.CS_USER_MODIFIED); 
                        
                        // Redrawing from the table replaces the typed text with the formatted
                        // value, so the next comparison sees no difference for this cell.
                        UpdateGridCellFromConnectedTable(GridRow, GridCol);

                        m_Model.SetSaveState(Model.SAVE_STATE.SS_DATA_MODIFIED_BY_USER);
                        lChanged = true;
                    }
                }
            }
            return lChanged;
        }

        #endregion
        #region Private Functions
        /// <summary>
        /// Inverse of ScaleFromTableToGridValue. Math.Round here rounds halves to the nearest even
        /// integer, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private int ScaleFromGridToTableValue(int GridRow, int GridCol, string GridValue, int DisplayOffset, double DisplayValueFactor)
        {
            int Result = 0;

            // Debug.Assert is compiled only into debug builds.
            Debug.Assert(DisplayValueFactor != 0);

            try
            {
                // Text that will not parse leaves the result at 0; SyncTableAndEcuFromGrid passes
                // only text that parses.
                Result = (int)Math.Round(Convert.ToDouble(GridValue) / DisplayValueFactor - DisplayOffset);
            }
            catch
            {
                // Error, no string, set to default
            }
            return Result;
        }
        /// <summary>
        /// Example: raw 50, offset 10, factor 0.5 and 1 decimal give round(30, 1) = 30, formatted
        /// with N1 as 30.0.
        /// </summary>
        private string ScaleFromTableToGridValue(int TblRow, int TblCol)
        {
            string Result = CELL_INIT_VALUE;
            // Until the RAM table is TS_FILLED every cell reads as the placeholder.
            if (m_ConnectedTableRam.GetTableState() == DataTable.TableState.TS_FILLED)
            {
                // Missing arrays fall back to offset 0 and factor 1, so raw values are shown
                // unchanged.
                int   lDisplayOffset = 0; if (m_DisplayOffset != null) lDisplayOffset = m_DisplayOffset[TblRow, TblCol];
                double lDisplayValueFactor = 1.0; if (m_DisplayValueFactor != null) lDisplayValueFactor = m_DisplayValueFactor[TblRow, TblCol];
                // The N format adds the current culture's group separators, so 1234 with no
                // decimals reads 1,234 in an English culture.
                Result = Math.Round((m_ConnectedTableRam.m_TableData[TblRow, TblCol] + lDisplayOffset) * lDisplayValueFactor, m_DisplayNrOfDecimals).ToString("N" + m_DisplayNrOfDecimals);
            }
            return Result;
        }
        /// <summary>
        /// Redraws one grid cell from its table value: settles the modification state, picks the
        /// view family from that state and the shade from the value, sets the tooltip, then the
        /// text.
        /// </summary>
        private void UpdateGridCellFromConnectedTable(int GridRow, int GridCol)
        {
            int lBufferRow = GridRow - m_GridRef.FixedRows;
            int lBufferCol = GridCol - m_GridRef.FixedColumns;

            int lRamValue = m_ConnectedTableRam.m_TableData[lBufferRow, lBufferCol];
            int lFlashValue = m_ConnectedTableFlash.m_TableData[lBufferRow, lBufferCol];

            // A RAM value that differs from flash while still marked unmodified is relabelled
            // CS_USER_MODIFIED, so every difference from flash is highlighted; this writes into
            // the RAM table's state array, not only the grid.
            if ((lRamValue != lFlashValue) &&
                (m_ConnectedTableRam.m_CellViewState[lBufferRow, lBufferCol] == DataTable.CellViewState.CS_VALUE_NOT_MODIFIED))
            {
                m_ConnectedTableRam.m_CellViewState[lBufferRow, lBufferCol] = DataTable.CellViewState.CS_USER_MODIFIED;
            }
            switch (m_ConnectedTableRam.m_CellViewState[lBufferRow, lBufferCol])
            {
                // The same offset is added to Min, Max and Value, and the shade depends only on
                // Max - Min and Max - Value, so the offset leaves it unchanged; the factor is not
                // applied here.
                case (DataTable.CellViewState.CS_VALUE_NOT_MODIFIED): m_GridRef[GridRow, GridCol].View = GetViewDefault(m_ConnectedTableRam.m_MinValueInTable + m_DisplayOffset[lBufferRow, lBufferCol], m_ConnectedTableRam.m_MaxValueInTable + m_DisplayOffset[lBufferRow, lBufferCol], lRamValue + m_DisplayOffset[lBufferRow, lBufferCol]);
                                                                      m_GridRef[GridRow, GridCol].ToolTipText = "";

                                                                      break;
                case (DataTable.CellViewState.CS_APP_MODIFIED):
                                                                      m_GridRef[GridRow, GridCol].View = GetViewAppModified(m_ConnectedTableRam.m_MinValueInTable + m_DisplayOffset[lBufferRow, lBufferCol], m_ConnectedTableRam.m_MaxValueInTable + m_DisplayOffset[lBufferRow, lBufferCol], lRamValue + m_DisplayOffset[lBufferRow, lBufferCol]);
                                                                      // Modified cells get a tooltip from GenerateToolTip
                                                                      // built from the flash and RAM values.
                                                                      m_GridRef[GridRow, GridCol].ToolTipText = GenerateToolTip(lFlashValue, lRamValue, lBufferRow, lBufferCol);
            
                                                                      break;

                case (DataTable.CellViewState.CS_USER_MODIFIED):
                                                                      m_GridRef[GridRow, GridCol].View = GetViewUserModified(m_ConnectedTableRam.m_MinValueInTable + m_DisplayOffset[lBufferRow, lBufferCol], m_ConnectedTableRam.m_MaxValueInTable + m_DisplayOffset[lBufferRow, lBufferCol], lRamValue + m_DisplayOffset[lBufferRow, lBufferCol]);
                                                                      m_GridRef[GridRow, GridCol].ToolTipText = GenerateToolTip(lFlashValue, lRamValue, lBufferRow, lBufferCol);
                                                                      break;

                case (DataTable.CellViewState.CS_APP_AND_USER_MODIFIED):
                                                                      m_GridRef[GridRow, GridCol].View = GetViewUserAndAppModified(m_ConnectedTableRam.m_MinValueInTable + m_DisplayOffset[lBufferRow, lBufferCol], m_ConnectedTableRam.m_MaxValueInTable + m_DisplayOffset[lBufferRow, lBufferCol], lRamValue + m_DisplayOffset[lBufferRow, lBufferCol]);
                                                                      m_GridRef[GridRow, GridCol].ToolTipText = GenerateToolTip(lFlashValue, lRamValue, lBufferRow, lBufferCol);

                                                                      break;


                // An unknown state stops debug builds; in release builds the cell keeps its
                // previous view and tooltip but still gets new text.
                default:                                              Debug.Assert(false);
                                                                      break;
            }
            m_GridRef[GridRow, GridCol].Value = ScaleFromTableToGridValue(lBufferRow, lBufferCol);
        }

        #endregion
    }
}
