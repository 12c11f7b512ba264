// A small stand-in for the SourceGrid / DevAge.Drawing grid library, written from how PeldaRo
// calls it. This file holds the cells (Cell, Header), the look of a cell (Views.Cell), the shared
// TextBox editor (Editors.TextBox) and the controllers that receive the cell events.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace SourceGrid.Cells
{
    #region Cell

    /// <summary>
    /// One cell of a grid: a value, the view that paints it, an optional editor and a tooltip
    /// text. A cell belongs to at most one grid at a time (the grid sets it when the cell is put
    /// at a position).
    /// </summary>
    public class Cell
    {
        #region Variables

        private object m_Value;
        private SourceGrid.Cells.Views.Cell m_View;
        private SourceGrid.Cells.Editors.TextBox m_Editor;
        private string m_ToolTipText = "";
        internal Grid m_Grid;

        #endregion

        #region Constructors

        public Cell() : this(null)
        {
        }

        public Cell(object aValue)
        {
            m_Value = aValue;
            // Every cell gets its own view object, so changing one cell's view through
            // cell.View.X = ... does not change any other cell.
            m_View = new SourceGrid.Cells.Views.Cell();
        }

        #endregion

        #region Properties

        public object Value
        {
            get { return m_Value; }
            set
            {
                m_Value = value;
                InvalidateGrid();
            }
        }

        /// <summary>
        /// The view that paints this cell. Setting null gives the cell a fresh default view.
        /// </summary>
        public SourceGrid.Cells.Views.Cell View
        {
            get { return m_View; }
            set
            {
                m_View = value ?? new SourceGrid.Cells.Views.Cell();
                InvalidateGrid();
            }
        }

        /// <summary>
        /// The editor used to change the value; null makes the cell read only.
        /// </summary>
        public SourceGrid.Cells.Editors.TextBox Editor
        {
            get { return m_Editor; }
            set { m_Editor = value; }
        }

        public string ToolTipText
        {
            get { return m_ToolTipText; }
            set { m_ToolTipText = value ?? ""; }
        }

        /// <summary>
        /// The grid that holds this cell, or null.
        /// </summary>
        public Grid Grid
        {
            get { return m_Grid; }
        }

        /// <summary>
        /// The text painted in the cell and copied to the clipboard.
        /// </summary>
        public virtual string DisplayText
        {
            get { return m_Value == null ? "" : m_Value.ToString(); }
        }

        #endregion

        #region Public Functions

        public override string ToString()
        {
            return DisplayText;
        }

        #endregion

        #region Private Functions

        private void InvalidateGrid()
        {
            if (m_Grid != null)
            {
                m_Grid.Invalidate();
            }
        }

        #endregion
    }

    #endregion

    #region Header

    /// <summary>
    /// A read-only cell painted as a header: grey background, its own header view object.
    /// </summary>
    public class Header : Cell
    {
        #region Constructors

        public Header() : this(null)
        {
        }

        public Header(object aValue) : base(aValue)
        {
            View = SourceGrid.Cells.Views.Cell.CreateHeaderView();
        }

        #endregion
    }

    #endregion
}

namespace SourceGrid.Cells.Views
{
    #region Cell (view)

    /// <summary>
    /// How a cell is painted: colours, font, text alignment, border and word wrap. One view
    /// object can be shared by many cells.
    /// </summary>
    public class Cell
    {
        #region Variables

        private Color m_ForeColor = Color.Black;
        private Color m_BackColor = Color.White;
        private Font m_Font;
        private DevAge.Drawing.ContentAlignment m_TextAlignment = DevAge.Drawing.ContentAlignment.MiddleLeft;
        private DevAge.Drawing.RectangleBorder m_Border;
        private bool m_WordWrap;

        #endregion

        #region Constructors

        public Cell()
        {
            DevAge.Drawing.BorderLine lNone = new DevAge.Drawing.BorderLine(Color.LightGray, 0);
            DevAge.Drawing.BorderLine lLine = new DevAge.Drawing.BorderLine(Color.LightGray, 1);
            m_Border = new DevAge.Drawing.RectangleBorder(lNone, lLine, lNone, lLine);
        }

        #endregion

        #region Properties

        public Color ForeColor
        {
            get { return m_ForeColor; }
            set { m_ForeColor = value; }
        }

        public Color BackColor
        {
            get { return m_BackColor; }
            set { m_BackColor = value; }
        }

        /// <summary>
        /// The text font; null means the grid's own font.
        /// </summary>
        public Font Font
        {
            get { return m_Font; }
            set { m_Font = value; }
        }

        public DevAge.Drawing.ContentAlignment TextAlignment
        {
            get { return m_TextAlignment; }
            set { m_TextAlignment = value; }
        }

        public DevAge.Drawing.RectangleBorder Border
        {
            get { return m_Border; }
            set { m_Border = value; }
        }

        public bool WordWrap
        {
            get { return m_WordWrap; }
            set { m_WordWrap = value; }
        }

        #endregion

        #region Internal Functions

        /// <summary>
        /// A new view with the header look.
        /// </summary>
        internal static Cell CreateHeaderView()
        {
            Cell lView = new Cell();
            DevAge.Drawing.BorderLine lNone = new DevAge.Drawing.BorderLine(Color.Gray, 0);
            DevAge.Drawing.BorderLine lLine = new DevAge.Drawing.BorderLine(Color.Gray, 1);
            lView.BackColor = Color.FromArgb(225, 225, 225);
            lView.ForeColor = Color.Black;
            lView.Border = new DevAge.Drawing.RectangleBorder(lNone, lLine, lNone, lLine);
            return lView;
        }

        #endregion
    }

    #endregion
}

namespace SourceGrid.Cells.Editors
{
    #region TextBox (editor)

    /// <summary>
    /// Edits a cell's value as text in a real System.Windows.Forms.TextBox. One editor may be
    /// shared by many cells and by several grids; the grid that starts an edit takes the TextBox
    /// into its own Controls.
    /// </summary>
    public class TextBox
    {
        #region Variables

        private EditTextBox m_Control;
        private Type m_ValueType;

        #endregion

        #region Constructors

        public TextBox(Type aValueType)
        {
            m_ValueType = aValueType ?? typeof(string);
            m_Control = new EditTextBox();
            m_Control.Visible = false;
            m_Control.BorderStyle = BorderStyle.FixedSingle;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The TextBox shown over the cell while editing.
        /// </summary>
        public System.Windows.Forms.TextBox Control
        {
            get { return m_Control; }
        }

        /// <summary>
        /// The type the typed text is converted to when the edit is committed.
        /// </summary>
        public Type ValueType
        {
            get { return m_ValueType; }
        }

        internal EditTextBox EditControl
        {
            get { return m_Control; }
        }

        #endregion

        #region Internal Functions

        /// <summary>
        /// Converts the typed text to ValueType. Returns false when the text does not convert.
        /// </summary>
        internal bool TryConvert(string aText, out object aValue)
        {
            aValue = aText;
            if (m_ValueType == typeof(string))
            {
                return true;
            }
            try
            {
                aValue = Convert.ChangeType(aText, m_ValueType, System.Globalization.CultureInfo.CurrentCulture);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }

    #endregion

    #region EditTextBox

    /// <summary>
    /// The TextBox behind the editor. Its key events go to the grid that is editing with it, and
    /// its validation runs only through the grid, once per commit: the grid raises Validating
    /// when an edit ends, and a focus change that makes WinForms validate ends the edit.
    /// </summary>
    internal class EditTextBox : System.Windows.Forms.TextBox
    {
        #region Variables

        internal Grid m_OwnerGrid;

        #endregion

        #region Internal Functions

        /// <summary>
        /// Raises Validating (and, when not cancelled, Validated). Returns false when a handler
        /// cancelled.
        /// </summary>
        internal bool RaiseValidating()
        {
            CancelEventArgs lArgs = new CancelEventArgs(false);
            base.OnValidating(lArgs);
            if (lArgs.Cancel)
            {
                return false;
            }
            base.OnValidated(EventArgs.Empty);
            return true;
        }

        #endregion

        #region Overrides

        protected override void OnValidating(CancelEventArgs e)
        {
            // Validation that WinForms starts on a focus change ends the edit (which raises
            // Validating itself). Outside an edit the text was already validated.
            if (m_OwnerGrid != null && m_OwnerGrid.IsEditingWith(this))
            {
                if (!m_OwnerGrid.EndEdit(false))
                {
                    e.Cancel = true;
                }
            }
        }

        protected override void OnValidated(EventArgs e)
        {
            // Raised by RaiseValidating only.
        }

        protected override bool IsInputKey(Keys keyData)
        {
            Keys lKey = keyData & Keys.KeyCode;
            if (lKey == Keys.Enter || lKey == Keys.Tab || lKey == Keys.Escape)
            {
                return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (m_OwnerGrid != null && m_OwnerGrid.IsEditingWith(this))
            {
                m_OwnerGrid.EditorKeyDown(e);
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (m_OwnerGrid != null)
            {
                m_OwnerGrid.EditorKeyUp(e);
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Enter, Tab and Escape end the edit; they must not beep or be typed.
            if (e.KeyChar == '\r' || e.KeyChar == '\t' || e.KeyChar == (char)27)
            {
                e.Handled = true;
            }
            base.OnKeyPress(e);
        }

        #endregion
    }

    #endregion
}

namespace SourceGrid.Cells.Controllers
{
    #region ControllerBase

    /// <summary>
    /// Receives the events of the grid's cells. Add one to a grid with
    /// grid.Controller.AddController; every added controller gets every event.
    /// </summary>
    public class ControllerBase
    {
        #region Event Handlers

        public virtual void OnKeyDown(CellContext sender, KeyEventArgs e)
        {
        }

        public virtual void OnKeyUp(CellContext sender, KeyEventArgs e)
        {
        }

        public virtual void OnClick(CellContext sender, EventArgs e)
        {
        }

        public virtual void OnMouseEnter(CellContext sender, EventArgs e)
        {
        }

        public virtual void OnMouseLeave(CellContext sender, EventArgs e)
        {
        }

        /// <summary>
        /// Called when an edit starts, before the editor is shown.
        /// </summary>
        public virtual void OnEditStarted(CellContext sender, EventArgs e)
        {
        }

        #endregion
    }

    #endregion

    #region ToolTipText

    /// <summary>
    /// Shows the ToolTipText of the cell under the mouse in the grid's ToolTip; an empty text
    /// shows no tooltip.
    /// </summary>
    public class ToolTipText : ControllerBase
    {
        #region Variables

        private string m_ToolTipTitle = "";
        private ToolTipIcon m_ToolTipIcon = ToolTipIcon.None;
        private bool m_IsBalloon;

        #endregion

        #region Properties

        public string ToolTipTitle
        {
            get { return m_ToolTipTitle; }
            set { m_ToolTipTitle = value ?? ""; }
        }

        public ToolTipIcon ToolTipIcon
        {
            get { return m_ToolTipIcon; }
            set { m_ToolTipIcon = value; }
        }

        public bool IsBalloon
        {
            get { return m_IsBalloon; }
            set { m_IsBalloon = value; }
        }

        #endregion

        #region Event Handlers

        public override void OnMouseEnter(CellContext sender, EventArgs e)
        {
            base.OnMouseEnter(sender, e);
            string lText = sender.Cell == null ? "" : sender.Cell.ToolTipText;
            ToolTip lToolTip = sender.Grid.ToolTip;
            if (string.IsNullOrEmpty(lText))
            {
                lToolTip.SetToolTip(sender.Grid, "");
                lToolTip.Hide(sender.Grid);
                return;
            }
            lToolTip.ToolTipTitle = m_ToolTipTitle;
            lToolTip.ToolTipIcon = m_ToolTipIcon;
            lToolTip.IsBalloon = m_IsBalloon;
            lToolTip.SetToolTip(sender.Grid, lText);
        }

        public override void OnMouseLeave(CellContext sender, EventArgs e)
        {
            base.OnMouseLeave(sender, e);
            sender.Grid.ToolTip.SetToolTip(sender.Grid, "");
            sender.Grid.ToolTip.Hide(sender.Grid);
        }

        #endregion
    }

    #endregion
}
