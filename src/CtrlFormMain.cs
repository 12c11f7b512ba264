/*
 * Builds the main window's logic on top of the generated layout: one view object per group of
 * controls, all sharing a single Model, with menu items and buttons turned into Model calls. The
 * constructor fixes the order of work: controls first, then the Model, then the views, then their
 * texts, layout and first fill, and only then the event handlers and the timer. Work from the
 * Model's threads reaches the controls in three ways: queued through RunOnUiThread, waited for
 * through MessageBoxWrapper, or polled by a 100 ms timer that picks up progress and console
 * answers. The Edit menu acts on the last table grid the user selected cells in, and the logging
 * menu steps through logged samples by keeping an index and moving every table's crosshair.
 */
using System;
using System.Windows.Forms;

namespace PeldaRo
{
    /// <summary>
    /// The main window: one tab page per group of views, the menus that start the Model's jobs
    /// and a status strip. The Model and its threads call back into it; those calls are carried
    /// over to the UI thread.
    /// </summary>
    internal partial class CtrlFormMain : Form
    {
        #region Variables

        /// <summary>
        /// The one Model all views share. It is handed this form, so its callbacks come back
        /// through the public functions at the end.
        /// </summary>
        private Model m_Model;
        /// <summary>
        /// Holds the localised texts. It is created in InitStrings, so no code may read it before
        /// the constructor has reached that call.
        /// </summary>
        private Strings m_Str;
        /// <summary>
        /// Created on the first click of the process button and kept afterwards, so the same dialog
        /// object is shown every time.
        /// </summary>
        private CtrlFormProcess m_CtrlFormProcess;
        /// <summary>
        /// Written on whatever thread calls UpdateProgressBar and read by the timer on the UI
        /// thread. It is volatile, so the timer sees the write without a lock.
        /// </summary>
        private volatile bool m_ProgressChanged = false;
        /// <summary>
        /// The exact string instance last shown in the console. It is compared by reference, so a
        /// new answer with the same text still refreshes the view.
        /// </summary>
        private string m_LastConsoleAnswer;
        /// <summary>
        /// True while ShowModel writes Model values into controls. The note's TextChanged handler
        /// checks it, so those writes are not sent back to the Model as user edits.
        /// </summary>
        private bool m_UpdatingViews = false;
        /// <summary>
        /// Index of the logged sample on screen, or -1 when none is shown. From -1, the next sample
        /// is 0, and the previous sample reports the start of the log.
        /// </summary>
        private int m_SampleIdx = -1;

        /// <summary>
        /// Each view pairs the Model with the controls built by InitializeComponent. Each one is
        /// driven through InitStrings, InitControls and SyncViewWithModel in that order.
        /// </summary>
        private ViewGeneralData m_ViewGeneralData;
        private ViewErrorHistory m_ViewErrorHistory;
        private ViewFreezeFrame m_ViewFreezeFrame;
        private ViewFuelLambda1 m_ViewFuelLambda1;
        private ViewWarmupCorr m_ViewWarmupCorr;
        private ViewShortPulseAdder m_ViewShortPulseAdder;
        private ViewFuelAfr m_ViewFuelAfr;
        private ViewAfrAirTempCorr m_ViewAfrAirTempCorr;
        private ViewAfrCoolantTempCorr m_ViewAfrCoolantTempCorr;
        private ViewIgnCorrection m_ViewIgnCorrection;
        private ViewIgnAirTemp m_ViewIgnAirTemp;
        private ViewIdlingRpm m_ViewIdlingRpm;
        private ViewIdlingFuel m_ViewIdlingFuel;
        private ViewIdleBaseIgnition m_ViewIdleBaseIgnition;
        private ViewIdleCtrlIgnition m_ViewIdleCtrlIgnition;
        private ViewTransientThrottleDelta m_ViewTransientThrottleDelta;
        private ViewTransientMapDelta m_ViewTransientMapDelta;
        private ViewTransientMapCorrection m_ViewTransientMapCorrection;
        private ViewTransientMapDuration m_ViewTransientMapDuration;
        private ViewThrottleSpeed m_ViewThrottleSpeed;
        private ViewThrottlePedalResponse m_ViewThrottlePedalResponse;
        private ViewInternalLogging m_ViewInternalLogging;
        private ViewLimits m_ViewLimits;
        private ViewPowerMeasurement m_ViewPowerMeasurement;
        private ViewConsole m_ViewConsole;
        private ViewProgress m_ViewProgress;

        #endregion

        #region Constructor

        /// <summary>
        /// Any command-line arguments are joined with spaces into one string, so the arguments a
        /// and b arrive as "a b".
        /// </summary>
        public CtrlFormMain(string[] Args)
        {
            // This must run first, because every view below receives these controls and would
            // otherwise get null fields.
            InitializeComponent();

            // A licence key given on the command line is only handed on; Util checks it.
            if (Args != null && Args.Length > 0)
                new Util().SetCommandLineLicenseKey(string.Join(" ", Args));

            // The Model is made before any view, since every view constructor takes it.
            m_Model = new Model(this);

            // Passing by ref hands over the form's field variables themselves, which
            // InitializeComponent has already filled.
            m_ViewGeneralData = new ViewGeneralData(ref m_Model, ref m_TbNote, ref m_TbErrorCodes,
                ref m_TbFuelTrim00, ref m_TbFuelTrim01, ref m_TbFuelTrim02, ref m_TbFuelTrim03, ref m_TbFuelTrim04,
                ref m_TbFuelTrim05, ref m_TbFuelTrim06, ref m_TbFuelTrim07, ref m_TbFuelTrim08, ref m_TbFuelTrim09,
                ref m_TbFuelTrim10, ref m_TbFuelTrim11, ref m_TbFuelTrim12, ref m_TbFuelTrim13, ref m_TbFuelTrim14,
                ref m_TbFuelTrim15, ref m_TbFuelTrim16, ref m_TbFuelTrim17, ref m_TbFuelTrim19, ref m_TbFuelTrim19b,
                ref m_TbFuelTrim22);
            m_ViewErrorHistory = new ViewErrorHistory(ref m_Model, ref m_GridExtremes, ref m_GridErrorHistory);
            m_ViewFreezeFrame = new ViewFreezeFrame(ref m_Model, ref m_GridFreezeFrame);
            m_ViewFuelLambda1 = new ViewFuelLambda1(ref m_Model, ref m_GridFuelLambda1);
            m_ViewWarmupCorr = new ViewWarmupCorr(ref m_Model, ref m_GridWarmupCorr);
            m_ViewShortPulseAdder = new ViewShortPulseAdder(ref m_Model, ref m_GridShortPulseAdder);
            m_ViewFuelAfr = new ViewFuelAfr(ref m_Model, ref m_GridFuelAfr);
            m_ViewAfrAirTempCorr = new ViewAfrAirTempCorr(ref m_Model, ref m_GridAfrAirTempCorr);
            m_ViewAfrCoolantTempCorr = new ViewAfrCoolantTempCorr(ref m_Model, ref m_GridAfrCoolantTempCorr);
            m_ViewIgnCorrection = new ViewIgnCorrection(ref m_Model, ref m_GridIgnCorrection);
            m_ViewIgnAirTemp = new ViewIgnAirTemp(ref m_Model, ref m_GridIgnAirTemp);
            m_ViewIdlingRpm = new ViewIdlingRpm(ref m_Model, ref m_GridIdlingRpm);
            m_ViewIdlingFuel = new ViewIdlingFuel(ref m_Model, ref m_GridIdlingFuel);
            m_ViewIdleBaseIgnition = new ViewIdleBaseIgnition(ref m_Model, ref m_GridIdleBaseIgnition);
            m_ViewIdleCtrlIgnition = new ViewIdleCtrlIgnition(ref m_Model, ref m_GridIdleCtrlIgnition);
            m_ViewTransientThrottleDelta = new ViewTransientThrottleDelta(ref m_Model, ref m_GridTransientThrottleDelta);
            // This view, like the throttle speed view, also gets its group box as well as its
            // grid.
            m_ViewTransientMapDelta = new ViewTransientMapDelta(ref m_Model, ref m_GridTransientMapDelta, ref m_GbTransientMapDelta);
            m_ViewTransientMapCorrection = new ViewTransientMapCorrection(ref m_Model, ref m_GridTransientMapCorrection);
            m_ViewTransientMapDuration = new ViewTransientMapDuration(ref m_Model, ref m_GridTransientMapDuration);
            m_ViewThrottleSpeed = new ViewThrottleSpeed(ref m_Model, ref m_GridThrottleSpeed, ref m_GbThrottleSpeed);
            // The pedal response view owns the whole throttle tab: its grid, the preset group box
            // and combo box, and the response graph.
            m_ViewThrottlePedalResponse = new ViewThrottlePedalResponse(ref m_Model, ref m_GridThrottlePedalResponse, ref m_GbThrottlePreset, ref m_CbThrottlePreset, ref m_ZgThrottleResponse);
            // The internal logging view gets the process button and the four show options along
            // with its grid.
            m_ViewInternalLogging = new ViewInternalLogging(ref m_Model, ref m_GridInternalLogging, ref m_BtProcessMeasurements,
                ref m_CbShowNrOfMeasurements, ref m_CbShowFuelTrims, ref m_CbShowLambdaValues, ref m_CbShowKnockValues);
            m_ViewLimits = new ViewLimits(ref m_Model, ref m_GridLimits);
            m_ViewPowerMeasurement = new ViewPowerMeasurement(ref m_Model, ref m_ZgPowerMeasurement, ref m_TbPreRunConditions,
                ref m_TbPreRunRefConditions, ref m_BtLoadPowerMeasurement, ref m_BtProcessEgrInputData);
            m_ViewConsole = new ViewConsole(ref m_Model, ref m_TbConsole);
            m_ViewProgress = new ViewProgress(ref m_Model, ref m_ProgressBar, ref m_LbStatus, ref m_RbLogging, ref m_RbConnected);

            // Texts come first, then each view sets up its controls, then they are filled from the
            // Model.
            InitStrings();
            InitControls();
            SyncViewWithModel();

            // Only these table views feed the Edit menu. Selecting cells in any other grid leaves
            // the last selection as it was.
            foreach (ViewBase lView in new ViewBase[] { m_ViewFuelLambda1, m_ViewWarmupCorr, m_ViewShortPulseAdder, m_ViewFuelAfr,
                m_ViewAfrAirTempCorr, m_ViewAfrCoolantTempCorr, m_ViewIgnCorrection, m_ViewIgnAirTemp, m_ViewIdlingRpm, m_ViewIdlingFuel,
                m_ViewIdleBaseIgnition, m_ViewIdleCtrlIgnition, m_ViewTransientThrottleDelta, m_ViewTransientMapDelta,
                m_ViewTransientMapCorrection, m_ViewTransientMapDuration, m_ViewThrottleSpeed, m_ViewThrottlePedalResponse })
                TrackSelection(lView);
            // The show options only change what the internal logging grid displays, so only that
            // view is synced.
            foreach (CheckBox lCheckBox in new CheckBox[] { m_CbShowNrOfMeasurements, m_CbShowFuelTrims, m_CbShowLambdaValues, m_CbShowKnockValues })
                lCheckBox.CheckedChanged += delegate { m_ViewInternalLogging.SyncViewWithModel(); };
            // This handler is attached after the first sync, so the initial fill of the note never
            // reaches the Model. Later fills are skipped by m_UpdatingViews.
            m_TbNote.TextChanged += delegate { if (!m_UpdatingViews) m_Model.SetNoteText(m_TbNote.Text); };
            // The timer is started last because each tick reads m_ViewProgress and m_ViewConsole,
            // which exist only from this point.
            m_ProgressTimer.Tick += new EventHandler(ProgressTimer_Tick);
            m_ProgressTimer.Start();
        }

        #endregion

        #region Private Functions

        private void InitStrings()
        {
            // A fresh Strings object is made on each call, and the Model's texts are set before
            // any view's.
            m_Str = new Strings();
            m_Model.InitStrings();

            // Views follow in the same order as in InitControls and SyncViewWithModel.
            m_ViewGeneralData.InitStrings();
            m_ViewErrorHistory.InitStrings();
            m_ViewFreezeFrame.InitStrings();
            m_ViewFuelLambda1.InitStrings();
            m_ViewWarmupCorr.InitStrings();
            m_ViewShortPulseAdder.InitStrings();
            m_ViewFuelAfr.InitStrings();
            m_ViewAfrAirTempCorr.InitStrings();
            m_ViewAfrCoolantTempCorr.InitStrings();
            m_ViewIgnCorrection.InitStrings();
            m_ViewIgnAirTemp.InitStrings();
            m_ViewIdlingRpm.InitStrings();
            m_ViewIdlingFuel.InitStrings();
            m_ViewIdleBaseIgnition.InitStrings();
            m_ViewIdleCtrlIgnition.InitStrings();
            m_ViewTransientThrottleDelta.InitStrings();
            m_ViewTransientMapDelta.InitStrings();
            m_ViewTransientMapCorrection.InitStrings();
            m_ViewTransientMapDuration.InitStrings();
            m_ViewThrottleSpeed.InitStrings();
            m_ViewThrottlePedalResponse.InitStrings();
            m_ViewInternalLogging.InitStrings();
            m_ViewLimits.InitStrings();
            m_ViewPowerMeasurement.InitStrings();
            m_ViewConsole.InitStrings();
            m_ViewProgress.InitStrings();

            // Tab captions come from m_Str, so they exist only after InitStrings has run.
            m_TabGeneral.Text = m_Str.TabTextGeneral;
            m_TabFuel.Text = m_Str.TabTextFuel;
            m_TabOpenloopAFR.Text = m_Str.TabTextOpenloopAFR;
            m_TabIgnitionClosedloop.Text = m_Str.TabTextIgnitionClosedloop;
            m_TabIgnitionAirTemp.Text = m_Str.TabTextIgnitionAirTemp;
            m_TabIdling.Text = m_Str.TabTextIdling;
            m_TabTransientFuel.Text = m_Str.TabTextTransientFuel;
            m_TabThrottle.Text = m_Str.TabTextThrottle;
            m_TabMeasurement.Text = m_Str.TabTextMeasurement;
            m_TabPowerMeasurement.Text = m_Str.TabTextPowerMeasurement;
            m_TabDataLogging.Text = m_Str.TabTextDataLogging;
            m_TabConsoleView.Text = m_Str.TabTextConsoleView;

            m_GbNotes.Text = m_Str.GroupBoxNotes;
            m_GbErrorCodes.Text = m_Str.GroupBoxErrorCodes;
            m_GbFuelTrims.Text = m_Str.GroupBoxLongtermFuelTrims;
            m_GbErrorHistory.Text = m_Str.ErrorHistory;
            m_GbFreezeFrame.Text = m_Str.FreezeFrameGroupBox;
            m_GbFuelLambda1.Text = m_Str.FuelGbTextLow;
            m_GbWarmupCorr.Text = m_Str.WarmupTabelHeader;
            m_GbShortPulseAdder.Text = m_Str.PulsWidthAdderShort;
            m_GbFuelAfr.Text = m_Str.AfrGbTarged;
            m_GbAfrAirTempCorr.Text = m_Str.AfrGbAirTempCorr;
            m_GbAfrCoolantTempCorr.Text = m_Str.AfrGbCoolantTempCorr;
            m_GbIgnCorrection.Text = m_Str.IgnitionGbText;
            m_GbIgnAirTemp.Text = m_Str.IgnAirTabelHeader;
            m_GbIdlingRpm.Text = m_Str.IdleRpm;
            m_GbIdlingFuel.Text = m_Str.IdleFuel;
            m_GbIdleIgnition.Text = m_Str.IdleIgnition;
            m_GbTransientThrottleDelta.Text = m_Str.TransThrottleDelta;
            m_GbTransientMapDelta.Text = m_Str.TransMapDelta;
            m_GbTransientMapCorrection.Text = m_Str.TrnsMapCorrGroupBox;
            m_GbTransientMapDuration.Text = m_Str.TrnsMapDurationThrottleTime;
            m_GbThrottleSpeed.Text = m_Str.TrnsThrottleSpeedGroupBox;
            m_GbThrottlePedalResponse.Text = m_Str.ThrottleRespGroupBox;
            // The caption joins two texts, giving the form "Read (Reference)" with the texts in
            // m_Str.
            m_BtLoadPowerMeasurement.Text = m_Str.PmReadMeasurement + " (" + m_Str.PmReference + ")";
            m_BtSendCommand.Text = m_Str.ButtonSendCommand;

            // Menu captions are set here; the generated menu items have no text of their own.
            m_MenuFile.Text = m_Str.MenuFile;
            m_MenuItemOpenMap.Text = m_Str.MenuItemOpenMap;
            m_MenuItemSaveMap.Text = m_Str.MenuItemSaveMap;
            m_MenuItemSaveMapAs.Text = m_Str.MenuItemSaveMapAs;
            m_MenuItemExitPorgram.Text = m_Str.MenuItemExitPorgram;
            m_MenuEdit.Text = m_Str.MenuEdit;
            m_MenuItemEditSelection.Text = m_Str.MenuItemEditSelection;
            m_MenuItemEditSelectionPerc.Text = m_Str.MenuItemEditSelectionPerc;
            m_MenuItemEditSelectionBackToOriginal.Text = m_Str.MenuItemEditSelectionBackToOriginal;
            m_MenuEcu.Text = m_Str.MenuEcu;
            m_MenuItemEcuConnect.Text = m_Str.MenuItemEcuConnect;
            m_MenuItemReadEcu.Text = m_Str.MenuItemReadEcu;
            m_MenuItemWriteEcu.Text = m_Str.MenuItemWriteEcu;
            m_MenuItemProgramTheEcu.Text = m_Str.MenuItemProgramTheEcu;
            m_MenuItemReadErrorCodes.Text = m_Str.MenuItemReadErrorCodes;
            m_MenuItemEcuReset.Text = m_Str.MenuItemEcuReset;
            m_MenuLogging.Text = m_Str.MenuLogging;
            m_MenuItemStartLogging.Text = m_Str.MenuItemStartLogging;
            m_MenuItemStopLogging.Text = m_Str.MenuItemStopLogging;
            m_MenuItemNextSample.Text = m_Str.MenuItemNextSample;
            m_MenuItemPreviousSample.Text = m_Str.MenuItemPreviousSample;
            m_MenuItemClearLoggedData.Text = m_Str.MenuItemClearLoggedData;
            m_MenuItemStartTech2Logging.Text = m_Str.MenuItemStartTech2Logging;
            m_MenuItemStopTech2Logging.Text = m_Str.MenuItemStopTech2Logging;
            m_MenuMeasurement.Text = m_Str.MenuMeasurement;
            m_MenuAutomaticLearningLambda1.Text = m_Str.MenuAutomaticLearningLambda1;
            m_MenuIgnitionAndKnockMeasurement.Text = m_Str.MenuIgnitionAndKnockMeasurement;
            m_MenuItemPowerMeasurementStart.Text = m_Str.MenuItemPowerMeasurementStart;
            m_MenuItemPowerMeasurementStop.Text = m_Str.MenuItemPowerMeasurementStop;
            m_MenuItemPowerMeasurementRemoveAll.Text = m_Str.MenuItemPowerMeasurementRemoveAll;
            m_MenuItemSwitchOffMeasurement.Text = m_Str.MenuItemSwitchOffMeasurement;
            m_MenuGeneral.Text = m_Str.MenuGeneral;
            m_MenuItemInformation.Text = m_Str.MenuItemInformation;
        }

        private void InitControls()
        {
            // Lays out each view's controls. ShowModel calls this again when it reinitialises,
            // before the views are refilled.
            m_ViewGeneralData.InitControls();
            m_ViewErrorHistory.InitControls();
            m_ViewFreezeFrame.InitControls();
            m_ViewFuelLambda1.InitControls();
            m_ViewWarmupCorr.InitControls();
            m_ViewShortPulseAdder.InitControls();
            m_ViewFuelAfr.InitControls();
            m_ViewAfrAirTempCorr.InitControls();
            m_ViewAfrCoolantTempCorr.InitControls();
            m_ViewIgnCorrection.InitControls();
            m_ViewIgnAirTemp.InitControls();
            m_ViewIdlingRpm.InitControls();
            m_ViewIdlingFuel.InitControls();
            m_ViewIdleBaseIgnition.InitControls();
            m_ViewIdleCtrlIgnition.InitControls();
            m_ViewTransientThrottleDelta.InitControls();
            m_ViewTransientMapDelta.InitControls();
            m_ViewTransientMapCorrection.InitControls();
            m_ViewTransientMapDuration.InitControls();
            m_ViewThrottleSpeed.InitControls();
            m_ViewThrottlePedalResponse.InitControls();
            m_ViewInternalLogging.InitControls();
            m_ViewLimits.InitControls();
            m_ViewPowerMeasurement.InitControls();
            m_ViewConsole.InitControls();
            m_ViewProgress.InitControls();
        }

        private void SyncViewWithModel()
        {
            // The console view is not in this list. It is filled only by the timer, when a new
            // answer arrives.
            m_ViewGeneralData.SyncViewWithModel();
            m_ViewErrorHistory.SyncViewWithModel();
            m_ViewFreezeFrame.SyncViewWithModel();
            m_ViewFuelLambda1.SyncViewWithModel();
            m_ViewWarmupCorr.SyncViewWithModel();
            m_ViewShortPulseAdder.SyncViewWithModel();
            m_ViewFuelAfr.SyncViewWithModel();
            m_ViewAfrAirTempCorr.SyncViewWithModel();
            m_ViewAfrCoolantTempCorr.SyncViewWithModel();
            m_ViewIgnCorrection.SyncViewWithModel();
            m_ViewIgnAirTemp.SyncViewWithModel();
            m_ViewIdlingRpm.SyncViewWithModel();
            m_ViewIdlingFuel.SyncViewWithModel();
            m_ViewIdleBaseIgnition.SyncViewWithModel();
            m_ViewIdleCtrlIgnition.SyncViewWithModel();
            m_ViewTransientThrottleDelta.SyncViewWithModel();
            m_ViewTransientMapDelta.SyncViewWithModel();
            m_ViewTransientMapCorrection.SyncViewWithModel();
            m_ViewTransientMapDuration.SyncViewWithModel();
            m_ViewThrottleSpeed.SyncViewWithModel();
            m_ViewThrottlePedalResponse.SyncViewWithModel();
            m_ViewInternalLogging.SyncViewWithModel();
            m_ViewLimits.SyncViewWithModel();
            m_ViewPowerMeasurement.SyncViewWithModel();
            m_ViewProgress.SyncViewWithModel();
        }

        /// <summary>
        /// The views show the Model again, re-initialised first after a new data set. Only the
        /// user's own edits go back to the Model, not these.
        /// </summary>
        private void ShowModel(bool aReinitialise)
        {
            // The flag covers the whole pass, including the optional reinitialisation.
            m_UpdatingViews = true;
            // Reinitialising sets each view's controls up again before they are filled, as the
            // constructor does.
            if (aReinitialise)
                InitControls();
            SyncViewWithModel();
            m_UpdatingViews = false;
        }

        /// <summary>
        /// Runs the action on the UI thread: at once when called there, else queued without
        /// waiting. Calls that arrive while the window is closed are dropped.
        /// </summary>
        private void RunOnUiThread(MethodInvoker anAction)
        {
            try
            {
                // On the UI thread the action runs at once and is finished when this returns. From
                // another thread this returns before the action runs.
                if (!InvokeRequired)
                    anAction();
                else if (IsHandleCreated && !IsDisposed)
                    BeginInvoke(anAction);
            }
            catch (InvalidOperationException)
            {
                // The window is being closed.
            }
        }

        /// <summary>
        /// The Edit menu works on the table grid the user last selected cells in.
        /// </summary>
        private void TrackSelection(ViewBase aView)
        {
            // The handler captures aView, so each grid records its own view, RAM table, flash
            // table and grid.
            aView.m_GridRef.Selection.SelectionChanged += delegate
            {
                // All four fields are written together, so the Edit menu always sees a consistent
                // target.
                m_Model.m_LastSelection.m_ViewBase = aView;
                m_Model.m_LastSelection.RamTable = aView.m_ConnectedTableRam;
                m_Model.m_LastSelection.FlashTable = aView.m_ConnectedTableFlash;
                m_Model.m_LastSelection.SelectedGrid = aView.m_GridRef;
            };
        }

        /// <summary>
        /// Positions the crosshair of every table view from a logged sample; none hides them and
        /// stepping through the samples starts again at the first.
        /// </summary>
        private void PositionCrossHairs(ObdDataRow d)
        {
            // lShow is taken before d is replaced, so a null row hides every crosshair.
            bool lShow = (d != null);
            if (d == null)
            {
                // A default row only supplies axis values for the calls below. With lShow false,
                // those values are never shown.
                d = new ObdDataRow();
                m_SampleIdx = -1;
                m_TbLoggingValues.Text = "";
            }

            m_ViewFuelLambda1.PositionCrossHair(lShow && d.m_FuelLambda1Used, (float)d.m_FuelLambda1Yaxis, (float)d.m_FuelLambda1Xaxis);
            m_ViewIgnCorrection.PositionCrossHair(lShow && d.m_IgnCorrectionUsed, (float)d.m_IgnCorrectionYaxis, (float)d.m_IgnCorrectionXaxis);
            m_ViewIgnAirTemp.PositionCrossHair(lShow && d.m_IgnAirTempUsed, (float)d.m_IgnAirTempYaxis, (float)d.m_IgnAirTempXaxis);
            m_ViewFuelAfr.PositionCrossHair(lShow && d.m_FuelAfrUsed, (float)d.m_FuelAfrYaxis, (float)d.m_FuelAfrXaxis);
            m_ViewIdlingFuel.PositionCrossHair(lShow && d.m_IdlingFuelUsed, (float)d.m_IdlingFuelYaxis, (float)d.m_IdlingFuelXaxis);
            // The coolant temperature is turned into a column and clamped to 0..16. For example,
            // 80 gives (80+20)/10 = 10, -40 gives -2 which becomes 0, and 200 gives 22 which
            // becomes 16.
            m_ViewWarmupCorr.PositionCrossHair(lShow, 0, (float)Math.Max(Math.Min((d.m_CoolantTemp + 20) / 10, 16), 0));
            m_ViewAfrAirTempCorr.PositionCrossHair(lShow, 0, (float)d.m_AirTemp);
            m_ViewAfrCoolantTempCorr.PositionCrossHair(lShow, 0, (float)d.m_CoolantTemp);
            m_ViewIdlingRpm.PositionCrossHair(lShow, 0, (float)d.m_CoolantTemp);
            m_ViewIdleBaseIgnition.PositionCrossHair(lShow, 0, (float)d.m_IdlingIgnitionXaxis);
            m_ViewIdleCtrlIgnition.PositionCrossHair(lShow, 0, (float)d.m_IdlingIgnitionXaxis);
            m_ViewShortPulseAdder.PositionCrossHair(lShow, 0, (float)d.m_AirTemp);
            // This view takes the selected gear as its first coordinate and the engine speed as
            // its second.
            m_ViewThrottleSpeed.PositionCrossHair(lShow, d.m_SelectedGear, (float)d.m_EngineRpm);
            // The transient and pedal views take a single index and show it only when the row
            // marks that table as used.
            m_ViewTransientThrottleDelta.PositionCrossHair(lShow && d.m_TransThrottleDeltaUsed, (float)d.m_TransThrottleDelta);
            m_ViewTransientMapDelta.PositionCrossHair(lShow && d.m_TransMapDeltaUsed, (float)d.m_TransMapDelta);
            m_ViewTransientMapCorrection.PositionCrossHair(lShow && d.m_TransMapCorrUsed, (float)d.m_TransThrottlePos);
            m_ViewTransientMapDuration.PositionCrossHair(lShow && d.m_TransMapDurationUsed, (float)d.m_TransMapDuration);
            m_ViewThrottlePedalResponse.PositionCrossHair(lShow && d.m_ThrottleResponseUsed, (float)d.m_ThrottleResponseIdx);
        }

        /// <summary>
        /// Shows logged sample aSampleIdx: the crosshairs and its readings on the DataLogging tab.
        /// </summary>
        private void ShowSample(int aSampleIdx)
        {
            // When no row comes back, nothing changes and the current index is kept.
            ObdDataRow d = m_Model.m_ObdLogger.GetConvertedDataRow(aSampleIdx, ref m_Model);
            if (d == null) return;

            // The index moves only once a row has been found, so the next and previous steps stay
            // in bounds.
            m_SampleIdx = aSampleIdx;
            PositionCrossHairs(d);

            // The label at position i is shown with GetValue(i). A null entry, such as position
            // 10, skips that value.
            string[] lLabels = { m_Str.EngineRpm, m_Str.BatteryVoltage, m_Str.VehicleSpeed, m_Str.CoolantTemp, m_Str.IntakeTemp,
                m_Str.MapValue, m_Str.ThrottlePedalPosition, m_Str.ThrottleFlyPosition, m_Str.EgrOutput, m_Str.EgrInput, null,
                m_Str.Lambda1, m_Str.Lambda2, m_Str.ShortFuelTrim, m_Str.LongFuelTrim, m_Str.FuelTrimIndex, m_Str.CalcLoad,
                m_Str.DynamicInjectorFactor, m_Str.FuelState, m_Str.NrOfErrors, m_Str.TankVentilation, m_Str.CommandedAFR,
                m_Str.KnockRetardMax, m_Str.CommandedIdlingRpm, m_Str.NrOfMisFire, m_Str.ExternalDevices, m_Str.FlyMapDelta,
                m_Str.SelecterGear };
            // The timestamp is the first line, followed by one "label value" line per shown value.
            System.Text.StringBuilder lText = new System.Text.StringBuilder(d.m_TimeStamp + Environment.NewLine);
            for (int i = 0; i < lLabels.Length; i++)
            {
                if (lLabels[i] != null)
                    lText.AppendLine(lLabels[i] + " " + d.GetValue(i).ToString("F1"));
            }
            // This list starts at value 49, so the label at position i shows GetValue(49 + i). For
            // example, InjectorTime at position 29 reads value 78.
            string[] lMoreLabels = { m_Str.AcceleratorPotmeter1, m_Str.AcceleratorPotmeter2, m_Str.ThrottleFlyPotmeter1,
                m_Str.ThrottleFlyPotmeter2, m_Str.MapSensorVoltage, m_Str.IntakeTempVoltage, m_Str.CoolantTempVoltage,
                m_Str.KnockRetardCilinder1, m_Str.KnockRetardCilinder2, m_Str.KnockRetardCilinder3, m_Str.KnockRetardCilinder4,
                m_Str.KnockSensorVoltage, m_Str.MainRelaisState, m_Str.FuelPumpRelaisState, m_Str.IgnitionState,
                m_Str.Lambda1Heater, m_Str.Lambda2Heater, m_Str.CoolantFan, m_Str.FakedMapVoltage, m_Str.EcuCalcAFR,
                null, null, null, null, null, null, null, null, null, m_Str.InjectorTime, m_Str.CalculatedDutyCycle, null,
                m_Str.NrOfMisFireCil1, m_Str.NrOfMisFireCil2, m_Str.NrOfMisFireCil3, m_Str.NrOfMisFireCil4, m_Str.PulsWidthAdderShort };
            for (int i = 0; i < lMoreLabels.Length; i++)
            {
                if (lMoreLabels[i] != null)
                    lText.AppendLine(lMoreLabels[i] + " " + d.GetValue(49 + i).ToString("F1"));
            }
            m_TbLoggingValues.Text = lText.ToString();
        }

        /// <summary>
        /// Asks to save a changed map first. Returns false when the user cancels.
        /// </summary>
        private bool AskToSaveModifications()
        {
            // With no unsaved changes nothing is asked, and the caller proceeds.
            if (!m_Model.DataChanged()) return true;

            // Yes succeeds only if the save leaves no unsaved changes. Cancel, or closing the box,
            // stops the caller.
            switch (MessageBox.Show(m_Str.DialogSaveModifications, m_Str.MsgTitleQuestion, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question))
            {
                case DialogResult.Yes: return SaveMap();
                case DialogResult.No: return true;
                default: return false;
            }
        }

        private bool SaveMap()
        {
            // A map without a file name goes through the Save As dialog, so cancelling that dialog
            // returns false.
            if (m_Model.GetFileName() == "")
                return SaveFileWorker();

            m_Model.WriteToFile(m_Model.GetFileName(), true);
            // Success is judged by the Model no longer reporting unsaved changes, not by the write
            // call.
            return !m_Model.DataChanged();
        }

        /// <summary>
        /// The plainest input dialog: a text box with OK and Cancel. False when cancelled; a text
        /// that is not a number shows the invalid-input message and gives false too.
        /// </summary>
        private bool AskValue(string aQuestion, ref double aValue)
        {
            // The using block disposes the dialog form and its controls once it is closed.
            using (Form lForm = new Form())
            {
                TextBox lTextBox = new TextBox();
                Button lOk = new Button();
                Button lCancel = new Button();
                lForm.Text = aQuestion;
                lForm.ClientSize = new System.Drawing.Size(300, 70);
                lTextBox.SetBounds(10, 10, 200, 20);
                lOk.SetBounds(220, 8, 70, 24);
                lOk.Text = "OK";
                lOk.DialogResult = DialogResult.OK;
                lCancel.SetBounds(220, 38, 70, 24);
                lCancel.Text = m_Str.BtCancel;
                lCancel.DialogResult = DialogResult.Cancel;
                lForm.Controls.AddRange(new Control[] { lTextBox, lOk, lCancel });
                // Enter presses OK and Escape presses Cancel.
                lForm.AcceptButton = lOk;
                lForm.CancelButton = lCancel;
                if (lForm.ShowDialog(this) != DialogResult.OK)
                    return false;
                // Parsing follows the current culture's number format. On failure, TryParse leaves
                // aValue at 0, but false is returned, so the caller ignores it.
                if (double.TryParse(lTextBox.Text, out aValue))
                    return true;
                MessageBox.Show(m_Str.DialogInvalidInput, m_Str.MsgTitleWarning, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// The value is asked in the unit the grid shows; a value to set is turned into the raw
        /// value with the display factor and offset of the selection's first cell, a percentage is
        /// rounded to a whole one.
        /// </summary>
        private void EditSelection(Model.SelectionMode aMode, string aQuestion)
        {
            double lValue = 0;
            Model.LastSelection lSelection = m_Model.m_LastSelection;

            // Nothing is done while no grid has had cells selected. Rollback skips the question
            // and passes 0 with its mode.
            if (lSelection.SelectedGrid == null)
                MessageBox.Show(m_Str.DialogNoDataSelected, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else if (aMode == Model.SelectionMode.SM_ROLLBACK || AskValue(aQuestion, ref lValue))
            {
                if (aMode == Model.SelectionMode.SM_ABSOLUTE)
                {
                    // Only the first cell of the selection decides the conversion, and the same
                    // raw value is passed for the whole selection.
                    SourceGrid.Position lFirst = lSelection.SelectedGrid.Selection.GetSelectionRegion().GetCellsPositions()[0];
                    // Grid positions count the fixed header rows and columns, so these are
                    // subtracted to index the view's factor and offset arrays.
                    int lRow = lFirst.Row - lSelection.SelectedGrid.FixedRows;
                    int lCol = lFirst.Column - lSelection.SelectedGrid.FixedColumns;
                    // For example, with a factor of 0.5 and an offset of 10, an entered 30 becomes
                    // 30 / 0.5 - 10 = 50.
                    lValue = lValue / lSelection.m_ViewBase.m_DisplayValueFactor[lRow, lCol] - lSelection.m_ViewBase.m_DisplayOffset[lRow, lCol];
                }
                // The value is rounded to a whole number, so 12.6 percent becomes 13 and an
                // absolute 49.5 becomes 50 (Math.Round rounds halves to even).
                m_Model.ModifySelectedTableCells(lSelection, (int)Math.Round(lValue), aMode);
            }
        }

        /// <summary>
        /// CtrlFormProcess hands its options in the order auto fill, smoothen, process knock.
        /// </summary>
        private void ProcessMeasurements(CheckBox anAutoFill, CheckBox aSmoothen, CheckBox aProcessKnock)
        {
            try
            {
                // Fuel data from slot 1 is processed first, so auto fill and smoothing work on the
                // updated lambda table.
                m_Model.ProcessInternLoggedFuelData(Model.TableId.TT_INTERNAL_SLOT_1);
                if (anAutoFill.Checked)
                    m_Model.AutofillNotLearnedCells(Model.TableId.TT_FUEL_LAMBDA_1_RAM);
                if (aSmoothen.Checked)
                    m_Model.SmoothenTable(Model.TableId.TT_FUEL_LAMBDA_1_RAM);
                // Knock is logged in slot 2 while measuring ignition and knock, else in slot 3.
                if (aProcessKnock.Checked)
                    m_Model.ProcessInternLoggedKnockData((m_Model.m_InternalLoggingMode == Model.INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING) ? Model.TableId.TT_INTERNAL_SLOT_2 : Model.TableId.TT_INTERNAL_SLOT_3);
                // The processed data is sent after all steps, even when no option is checked.
                m_Model.CC_SendProcessDataToEcu();
            }
            catch (Exception ex)
            {
                // A failure in any step shows its message and skips the steps after it, including
                // the send.
                MessageBox.Show("CtrlFormMain: ProcessMeasurements " + ex.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion

        #region Event Handlers

        private void ProgressTimer_Tick(object sender, EventArgs e)
        {
            // The flag is cleared before syncing, so a change that arrives during the sync is
            // shown on the next tick.
            if (m_ProgressChanged)
            {
                m_ProgressChanged = false;
                m_ViewProgress.SyncViewWithModel();
            }
            // A reference check costs nothing when no new answer has come in. Any new string
            // instance triggers a refresh.
            if (!ReferenceEquals(m_LastConsoleAnswer, m_Model.m_LastObdAnswerRaw))
            {
                m_LastConsoleAnswer = m_Model.m_LastObdAnswerRaw;
                m_ViewConsole.SyncViewWithModel();
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing is cancelled when the user cancels or a save does not succeed. The Model is
            // told only when the window really closes.
            if (!AskToSaveModifications())
                e.Cancel = true;
            else
                m_Model.AppIsClosing();
            // The base handler runs in both cases, so Closing subscribers see the cancel flag.
            base.OnFormClosing(e);
        }

        private void MenuItemOpenMap_Click(object sender, EventArgs e)
        {
            if (!AskToSaveModifications()) return;

            using (OpenFileDialog lDialog = new OpenFileDialog())
            {
                // Only .smp files are offered.
                lDialog.Filter = "*.smp|*.smp";
                if (lDialog.ShowDialog(this) != DialogResult.OK) return;

                // The views are refreshed and reinitialised even when loading fails, so they show
                // whatever the Model then holds.
                bool lLoaded = m_Model.ReadFromFile(lDialog.FileName);
                ShowModel(true);
                if (!lLoaded)
                    MessageBox.Show(m_Str.DialogFileNotCompatible, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void MenuItemSaveMap_Click(object sender, EventArgs e)
        {
            SaveMap();
        }

        private void MenuItemSaveMapAs_Click(object sender, EventArgs e)
        {
            SaveFileWorker();
        }

        private void MenuItemExitPorgram_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void MenuItemEditSelection_Click(object sender, EventArgs e)
        {
            EditSelection(Model.SelectionMode.SM_ABSOLUTE, m_Str.MenuItemEditSelection);
        }

        private void MenuItemEditSelectionPerc_Click(object sender, EventArgs e)
        {
            EditSelection(Model.SelectionMode.SM_PERCENTAGE, m_Str.MenuItemEditSelectionPerc);
        }

        private void MenuItemEditSelectionBackToOriginal_Click(object sender, EventArgs e)
        {
            EditSelection(Model.SelectionMode.SM_ROLLBACK, "");
        }

        private void MenuItemEcuConnect_Click(object sender, EventArgs e)
        {
            if (m_Model.InitObdInterface())
                MessageBox.Show(m_Str.DialogSuccessfulConnected, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                MessageBox.Show(m_Str.DialogProblemConnecting, m_Str.MsgTitleError, MessageBoxButtons.OK, MessageBoxIcon.Error);
            // The status strip is refreshed at once rather than waiting for a progress change.
            m_ViewProgress.SyncViewWithModel();
        }

        private void MenuItemReadEcu_Click(object sender, EventArgs e)
        {
            // The user is asked only when unsaved changes would be overwritten by the ECU's data.
            if (!m_Model.DataChanged() ||
                MessageBox.Show(m_Str.DialogOverwriteAllData, m_Str.MsgTitleQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                m_Model.CC_SyncEcuIntoPc();
        }

        private void MenuItemWriteEcu_Click(object sender, EventArgs e)
        {
            // Unlike reading, writing asks nothing first.
            m_Model.CC_SyncPcIntoEcu();
        }

        private void MenuItemProgramTheEcu_Click(object sender, EventArgs e)
        {
            // Programming runs only after the user confirms with Yes.
            if (MessageBox.Show(m_Str.MsgQuestProgramEcuBody, m_Str.MsgTitleQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                m_Model.CC_FlashRamTablesInEcu();
        }

        private void MenuItemReadErrorCodes_Click(object sender, EventArgs e)
        {
            m_Model.GetErrorCodesFromEcu();
        }

        private void MenuItemEcuReset_Click(object sender, EventArgs e)
        {
            m_Model.CC_RepairTableHeaders();
        }

        private void MenuItemStartLogging_Click(object sender, EventArgs e)
        {
            StartSlowObdLogging();
        }

        private void MenuItemStopLogging_Click(object sender, EventArgs e)
        {
            StopSlowObdLogging();
        }

        private void MenuItemNextSample_Click(object sender, EventArgs e)
        {
            // For example, with 5 samples and index 4, the next index 5 is out of range, so the
            // end message is shown. With no samples and index -1, 0 >= 0 shows it too.
            if (m_SampleIdx + 1 >= m_Model.m_ObdLogger.GetNrOffLoggedSamples())
                MessageBox.Show(m_Str.DialogEndOfLog, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                ShowSample(m_SampleIdx + 1);
        }

        private void MenuItemPreviousSample_Click(object sender, EventArgs e)
        {
            // Covers both the first sample and the -1 state of nothing shown.
            if (m_SampleIdx <= 0)
                MessageBox.Show(m_Str.DialogStartOfLog, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            else
                ShowSample(m_SampleIdx - 1);
        }

        private void MenuItemClearLoggedData_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(m_Str.DialogClearLoggedData, m_Str.MsgTitleQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // After clearing, PositionCrossHairs(null) hides the crosshairs, empties the
                // values text and resets the index to -1.
                m_Model.m_ObdLogger.ClearLoggedData(ref m_Model);
                PositionCrossHairs(null);
            }
        }

        private void MenuItemStartTech2Logging_Click(object sender, EventArgs e)
        {
            m_Model.CC_StartTech2Logging();
        }

        private void MenuItemStopTech2Logging_Click(object sender, EventArgs e)
        {
            // Only the Model's flag is cleared; no call is made into the Model.
            m_Model.m_Tech2LoggingActivated = false;
        }

        private void MenuAutomaticLearningLambda1_Click(object sender, EventArgs e)
        {
            m_Model.CC_SetInternalLoggingMode(Model.INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING);
        }

        private void MenuIgnitionAndKnockMeasurement_Click(object sender, EventArgs e)
        {
            m_Model.CC_SetInternalLoggingMode(Model.INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING);
        }

        private void MenuItemPowerMeasurementStart_Click(object sender, EventArgs e)
        {
            // The message is modal, so the mode is set only after the user closes it.
            MessageBox.Show(m_Str.DialogPowerMeasurementIn2Gear, m_Str.MsgTitleInfo, MessageBoxButtons.OK, MessageBoxIcon.Information);
            m_Model.CC_SetInternalLoggingMode(Model.INTERNAL_LOGGING_MODE.ILM_POWER_MEASUREMENT);
        }

        private void MenuItemPowerMeasurementStop_Click(object sender, EventArgs e)
        {
            m_Model.GetPowerMeasurementDataFromEcu();
        }

        private void MenuItemPowerMeasurementRemoveAll_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show(m_Str.DialogRemovePowerMeasurementAll, m_Str.MsgTitleQuestion, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                // The reference is removed first, then the measurements are checked for clearing,
                // and then the graph is redrawn.
                m_Model.RemovePowerReference();
                m_Model.CheckToClearPowerMeassurements(false);
                m_ViewPowerMeasurement.SyncViewWithModel();
            }
        }

        private void MenuItemSwitchOffMeasurement_Click(object sender, EventArgs e)
        {
            m_Model.CC_SetInternalLoggingMode(Model.INTERNAL_LOGGING_MODE.ILM_LOGGING_OFF);
        }

        private void MenuItemInformation_Click(object sender, EventArgs e)
        {
            // Name and version come from the application's assembly attributes.
            MessageBox.Show(m_Str.AboutName + " " + Application.ProductName + Environment.NewLine + m_Str.AboutVersion + " " + Application.ProductVersion + Environment.NewLine + m_Str.AboutDescription,
                            m_Str.AboutAbout, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void BtProcessMeasurements_Click(object sender, EventArgs e)
        {
            // The dialog and its callback are set up once. Later clicks reuse the same dialog
            // object.
            if (m_CtrlFormProcess == null)
            {
                m_CtrlFormProcess = new CtrlFormProcess();
                m_CtrlFormProcess.InitStrings();
                // The dialog calls ProcessMeasurements with its three check boxes, in the order
                // the comment on that method gives.
                m_CtrlFormProcess.passControl = ProcessMeasurements;
            }
            // The dialog is modal, owned by this form.
            m_CtrlFormProcess.ShowDialog(this);
        }

        private void BtLoadPowerMeasurement_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog lDialog = new OpenFileDialog())
            {
                lDialog.Filter = "*.smp|*.smp";
                if (lDialog.ShowDialog(this) == DialogResult.OK)
                {
                    // The reference file uses the same .smp filter as a map. The graph is redrawn
                    // after reading.
                    m_Model.ReadPowerReferenceFromFile(lDialog.FileName);
                    m_ViewPowerMeasurement.SyncViewWithModel();
                }
            }
        }

        private void BtProcessEgrInputData_Click(object sender, EventArgs e)
        {
            // The view does this work itself, without going through the Model here.
            m_ViewPowerMeasurement.ProcessEgrInputData();
        }

        private void BtSendCommand_Click(object sender, EventArgs e)
        {
            // The raw text of the command box is sent as typed.
            m_Model.CC_SendCustomCommandToEcu(m_TbCommand.Text);
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Shows the message on the UI thread and returns the answer; a caller on another thread
        /// waits for it. Without a window to show it on, no message is shown.
        /// </summary>
        public DialogResult MessageBoxWrapper(string aText, string aCaption, MessageBoxButtons aButtons, MessageBoxIcon anIcon)
        {
            try
            {
                // On the UI thread the box is shown without an owner window, and its answer is
                // returned directly.
                if (!InvokeRequired)
                    return MessageBox.Show(aText, aCaption, aButtons, anIcon);
                // Invoke blocks the calling thread until the user has answered on the UI thread.
                if (IsHandleCreated && !IsDisposed)
                    return (DialogResult)Invoke(new Func<DialogResult>(() => MessageBox.Show(this, aText, aCaption, aButtons, anIcon)));
            }
            catch (InvalidOperationException)
            {
                // The window is being closed.
            }
            // None tells the caller that no box was shown.
            return DialogResult.None;
        }

        public void ModelHasChanged_AUM_ALL()
        {
            // After the full sync, the tab control is repainted.
            RunOnUiThread(delegate { ShowModel(false); m_TabControl.Refresh(); });
        }

        public void ModelHasChanged_AUM_ALL_INIT()
        {
            // Like AUM_ALL, but every view reinitialises its controls before being filled.
            RunOnUiThread(delegate { ShowModel(true); m_TabControl.Refresh(); });
        }

        public void ModelHasChanged_AUM_NOTABS()
        {
            // Same sync without repainting the tab control.
            RunOnUiThread(delegate { ShowModel(false); });
        }

        /// <summary>
        /// Called after every cycle step; only marks the progress as changed, the timer shows it.
        /// </summary>
        public void UpdateProgressBar()
        {
            // Only a flag is set, so the calling thread never touches controls, and many calls
            // between two ticks lead to a single update.
            m_ProgressChanged = true;
        }

        /// <summary>
        /// The new modifier hides the base property, so only callers typed as CtrlFormMain go
        /// through the UI thread; calls through a Form reference do not.
        /// </summary>
        public new bool UseWaitCursor
        {
            get { return base.UseWaitCursor; }
            // The value is captured by the delegate, so a queued call applies the value it was
            // given.
            set { RunOnUiThread(delegate { base.UseWaitCursor = value; }); }
        }

        public void DisableCrossHairs()
        {
            // Passing null hides all crosshairs, clears the values text and resets the sample
            // index to -1.
            RunOnUiThread(delegate { PositionCrossHairs(null); });
        }

        public void UpdateLoggingView()
        {
            // Shows the newest sample, count minus one, so the next and previous steps continue
            // from there.
            RunOnUiThread(delegate { ShowSample(m_Model.m_ObdLogger.GetNrOffLoggedSamples() - 1); });
        }

        public void StartSlowObdLogging()
        {
            // Starting goes through the Model, while stopping below goes directly to its logger.
            m_Model.StartSlowObdLogging();
        }

        public void StopSlowObdLogging()
        {
            m_Model.m_ObdLogger.StopSlowObdLogging();
        }

        public void MakeDataPermanent()
        {
            // Does the same as the Program ECU menu item, but without asking for confirmation.
            m_Model.CC_FlashRamTablesInEcu();
        }

        /// <summary>
        /// Asks for a map file name, proposing the note's first line, and saves the map there.
        /// </summary>
        public bool SaveFileWorker()
        {
            using (SaveFileDialog lDialog = new SaveFileDialog())
            {
                lDialog.Filter = "*.smp|*.smp";
                lDialog.DefaultExt = "smp";
                // The view supplies the proposed name for the dialog.
                lDialog.FileName = m_ViewGeneralData.GetFileName();
                if (lDialog.ShowDialog(this) != DialogResult.OK)
                    return false;

                // The name is stored before writing, so a later SaveMap writes to it without
                // asking again.
                m_Model.SetFileName(lDialog.FileName);
                m_Model.WriteToFile(lDialog.FileName, true);
                // The window title shows the saved file's path.
                Text = m_Model.GetFileName();
            }
            // As in SaveMap, success means the Model reports no unsaved changes after the write.
            return !m_Model.DataChanged();
        }

        #endregion
    }
}
