/*
 * Keeps a text box as a running log of raw OBD answers from the model: InitControls clears it, and
 * each SyncViewWithModel call appends the latest answer as a new line.
 */
using System;
using System.Windows.Forms;

namespace PeldaRo
{
    class ViewConsole
    {
        #region Variables
        Model   m_ModelRef;
        TextBox m_ConsoleRef;
        Strings m_Str;
        #endregion
        #region Constructor
        public ViewConsole(ref Model aModel, ref TextBox aConsoleCtrl)
        {
            m_ModelRef   = aModel;
            m_ConsoleRef = aConsoleCtrl;
        }
        #endregion
        #region Public Functions
        public void InitStrings()
        {
            m_Str = new Strings();
        }

        public void InitControls()
        {
            try
            {
                m_ConsoleRef.Text = "";
            }
            catch (Exception ex)
            {
                MessageBox.Show("ViewConsole: InitControls " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        public void SyncViewWithModel()
        {
            // Appends even when the answer is unchanged since the last call, so repeated syncs
            // repeat lines.
            m_ConsoleRef.AppendText(m_ModelRef.m_LastObdAnswerRaw + Environment.NewLine);
        }
        #endregion
    }
}
