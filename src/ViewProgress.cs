/*
 * Mirrors the Model's progress and connection state onto a status-strip progress bar, a status
 * label and two radio buttons. After construction, InitStrings and InitControls are called once.
 * SyncViewWithModel then pulls the progress value, maximum and text, the logging mode, the port
 * state, and the retry and invalid-sample counters from the model on each refresh. Nothing flows
 * back into the model.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PeldaRo
{
	// View to show progress of log retriever and parser.
	class ViewProgress
	{
		private Model                  m_Model;
		private ToolStripProgressBar   m_ProgressBarRef;
		private Label                  m_StatusLabelRef;
		private RadioButton            m_RadioButtonLogging;
		private RadioButton            m_RadioButtonConnected;
        /// <summary>
        /// Null until InitStrings runs; SyncViewWithModel reads it on every call, including in its
        /// error handler.
        /// </summary>
        private Strings                m_Str;

		public ViewProgress(ref Model            aModel,
                            ref ToolStripProgressBar aProgressBar,
                            ref Label            aStatusLabel,
                            ref RadioButton           aRbLogging,
                            ref RadioButton           aRbConnected)
		{
			m_Model                = aModel;
			m_ProgressBarRef       = aProgressBar;
			m_StatusLabelRef       = aStatusLabel;
			m_RadioButtonLogging   = aRbLogging;
            m_RadioButtonConnected = aRbConnected;
		} 


		public void InitControls()
		{
            try
            {
                // Sets the bar range from the model and disables the logging indicator; the
                // connected indicator is left for SyncViewWithModel.
                m_ProgressBarRef.Maximum = m_Model.m_ProgressMax;
                m_ProgressBarRef.Value = 0;
                m_RadioButtonLogging.Enabled = false;
                m_RadioButtonLogging.Checked = false;
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewProgress: InitControls " + e.Message, "Exception",
                                     MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
		}


        public void InitStrings()
        {
            m_Str = new Strings();
        }
  
        public void SyncViewWithModel()
        {
            try
            {
                // Both checks keep a percentage off the label when there is no progress or no
                // range, which also avoids dividing by zero. The float cast keeps the fraction:
                // value 1 of max 3 shows 33.3%, and value 50 of max 200 shows 25.0%.
                if (m_Model.m_ProgressValue > 0 && m_Model.m_ProgressMax > 0)
                    m_StatusLabelRef.Text = ((float)m_Model.m_ProgressValue*100 / m_Model.m_ProgressMax).ToString("F1") + "% " + m_Model.m_ProgressText;
                else
                    m_StatusLabelRef.Text = m_Model.m_ProgressText;

                if (m_ProgressBarRef.Value != m_Model.m_ProgressValue || m_ProgressBarRef.Maximum != m_Model.m_ProgressMax)
                {
                    // Maximum is set before Value because the bar throws when Value falls outside
                    // its range. For example, going from max 100 to max 500 with value 300 would
                    // fail if Value were set first.
                    m_ProgressBarRef.Maximum = m_Model.m_ProgressMax;
                    m_ProgressBarRef.Value = m_Model.m_ProgressValue;
                }

                switch (m_Model.m_InternalLoggingMode)
                {
                    case Model.INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOGGING:
                        m_RadioButtonLogging.Text = m_Str.ProgressMeasureClosedLoop;
                        m_RadioButtonLogging.Enabled = true;
                        m_RadioButtonLogging.Checked = true;
                        break;

                    case Model.INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING:
                        m_RadioButtonLogging.Text = m_Str.ProgressMeasureClosedLoopLocked;
                        m_RadioButtonLogging.Enabled = true;
                        m_RadioButtonLogging.Checked = true;
                        break;

                    case Model.INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT:
                        m_RadioButtonLogging.Text = m_Str.ProgressPowerMeasurement;
                        m_RadioButtonLogging.Enabled = true;
                        m_RadioButtonLogging.Checked = true;
                        break;

                    case Model.INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING:
                        m_RadioButtonLogging.Text = m_Str.ProgressMeasureIgnitionAndKnock;
                        m_RadioButtonLogging.Enabled = true;
                        m_RadioButtonLogging.Checked = true;
                        break;

                    // Any mode not listed above is shown the same as logging off.
                    default:
                    case Model.INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF:
                        m_RadioButtonLogging.Text = m_Str.ProgressMeasurementOff;
                        m_RadioButtonLogging.Enabled = false;
                        m_RadioButtonLogging.Checked = false;
                        break;
                }

                if (m_Model.m_ObdPort.IsPortOpen()) m_RadioButtonConnected.Checked = true;
                else m_RadioButtonConnected.Checked = false;

                // The counters appear as invalid samples / retries, so 3 invalid and 12 retries
                // give "(3 / 12)". Above 10 of either, the button turns red with white text, and
                // this method never restores those colors.
                if (m_Model.m_NrOfRetries == 0 && m_Model.m_NrOfInvalidSamples == 0) m_RadioButtonConnected.Text = m_Str.ConnectedState;
                else
                {
                    m_RadioButtonConnected.Text = m_Str.ConnectedState + "(" + m_Model.m_NrOfInvalidSamples + " / " + m_Model.m_NrOfRetries + ")";
                    if (m_Model.m_NrOfRetries > 10 || m_Model.m_NrOfInvalidSamples > 10)
                    {
                        m_RadioButtonConnected.BackColor = Color.Red;
                        m_RadioButtonConnected.ForeColor = Color.White;
                    }
                }

                // Requests a repaint of the bar even when its value did not change.
                m_ProgressBarRef.Invalidate();
            }
            catch (Exception e)
            {
                // Concatenating the exception itself shows its full text with stack trace, not
                // only the message.
                MessageBox.Show("ViewProgress: SyncViewWithModel " + e, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
