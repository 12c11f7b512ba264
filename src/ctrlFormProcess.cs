/*
 * Dialog with three processing options: auto-fill of unlearned cells, smoothing, and knock
 * processing. The first two start checked. OK sets DialogResult to OK, hands the three check boxes
 * to the passControl callback and hides the form rather than closing it.
 */
using System;
using System.Windows.Forms;

namespace PeldaRo
{
    public partial class CtrlFormProcess : Form
    {
        /// <summary>
        /// Receives the check boxes themselves rather than their states, so the receiver reads
        /// Checked after OK was pressed.
        /// </summary>
        public delegate void PassControl( CheckBox anAutoFill, CheckBox aSmoothen, CheckBox aProcessKnock );
        public PassControl passControl;

        private Util m_Util     = new Util();
        private Strings m_Str;

        public CtrlFormProcess()
        {
            InitializeComponent();

            cbAutoFill.Checked = true;
            cbSmoothen.Checked = true;
        }

        /// <summary>
        /// Replaces the designer texts with those from Strings.
        /// </summary>
        public void InitStrings()
        {
            m_Str = new Strings();
            this.gbProcess.Text = m_Str.ProcessMeasurements;
            this.cbAutoFill.Text = m_Str.AutoFillNotLearnedCells;
            this.cbSmoothen.Text = m_Str.SmoothenBaseTable;
            this.cbProcessKnock.Text = m_Str.ProcessKnockRetard;
        }

        private void btOk_Click( object sender, EventArgs e )
        {
            this.DialogResult = DialogResult.OK;

            if( passControl != null )
            {
                passControl( this.cbAutoFill, this.cbSmoothen, this.cbProcessKnock );
            }

            this.Hide();
        }

        private void CtrlFormProcess_Load( object sender, EventArgs e )
        {

        }
    }
}
