using System.Windows.Forms;

namespace PeldaRo
{
    partial class CtrlFormMain
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.m_ProgressTimer = new Timer(this.components);
            this.m_MenuStrip = new MenuStrip();
            this.m_TabControl = new TabControl();
            this.m_StatusStrip = new StatusStrip();
            this.m_ProgressBar = new ToolStripProgressBar();
            this.m_LbStatus = new System.Windows.Forms.Label();
            this.m_RbLogging = new RadioButton();
            this.m_RbConnected = new RadioButton();
            this.SuspendLayout();

            // Menus
            this.m_MenuFile = NewMenu(this.m_MenuItemOpenMap = NewMenuItem(MenuItemOpenMap_Click),
                                      this.m_MenuItemSaveMap = NewMenuItem(MenuItemSaveMap_Click),
                                      this.m_MenuItemSaveMapAs = NewMenuItem(MenuItemSaveMapAs_Click),
                                      this.m_MenuItemExitPorgram = NewMenuItem(MenuItemExitPorgram_Click));
            this.m_MenuEdit = NewMenu(this.m_MenuItemEditSelection = NewMenuItem(MenuItemEditSelection_Click),
                                      this.m_MenuItemEditSelectionPerc = NewMenuItem(MenuItemEditSelectionPerc_Click),
                                      this.m_MenuItemEditSelectionBackToOriginal = NewMenuItem(MenuItemEditSelectionBackToOriginal_Click));
            this.m_MenuEcu = NewMenu(this.m_MenuItemEcuConnect = NewMenuItem(MenuItemEcuConnect_Click),
                                     this.m_MenuItemReadEcu = NewMenuItem(MenuItemReadEcu_Click),
                                     this.m_MenuItemWriteEcu = NewMenuItem(MenuItemWriteEcu_Click),
                                     this.m_MenuItemProgramTheEcu = NewMenuItem(MenuItemProgramTheEcu_Click),
                                     this.m_MenuItemReadErrorCodes = NewMenuItem(MenuItemReadErrorCodes_Click),
                                     this.m_MenuItemEcuReset = NewMenuItem(MenuItemEcuReset_Click));
            this.m_MenuLogging = NewMenu(this.m_MenuItemStartLogging = NewMenuItem(MenuItemStartLogging_Click),
                                         this.m_MenuItemStopLogging = NewMenuItem(MenuItemStopLogging_Click),
                                         this.m_MenuItemNextSample = NewMenuItem(MenuItemNextSample_Click),
                                         this.m_MenuItemPreviousSample = NewMenuItem(MenuItemPreviousSample_Click),
                                         this.m_MenuItemClearLoggedData = NewMenuItem(MenuItemClearLoggedData_Click),
                                         this.m_MenuItemStartTech2Logging = NewMenuItem(MenuItemStartTech2Logging_Click),
                                         this.m_MenuItemStopTech2Logging = NewMenuItem(MenuItemStopTech2Logging_Click));
            this.m_MenuMeasurement = NewMenu(this.m_MenuAutomaticLearningLambda1 = NewMenuItem(MenuAutomaticLearningLambda1_Click),
                                             this.m_MenuIgnitionAndKnockMeasurement = NewMenuItem(MenuIgnitionAndKnockMeasurement_Click),
                                             this.m_MenuItemPowerMeasurementStart = NewMenuItem(MenuItemPowerMeasurementStart_Click),
                                             this.m_MenuItemPowerMeasurementStop = NewMenuItem(MenuItemPowerMeasurementStop_Click),
                                             this.m_MenuItemPowerMeasurementRemoveAll = NewMenuItem(MenuItemPowerMeasurementRemoveAll_Click),
                                             this.m_MenuItemSwitchOffMeasurement = NewMenuItem(MenuItemSwitchOffMeasurement_Click));
            this.m_MenuGeneral = NewMenu(this.m_MenuItemInformation = NewMenuItem(MenuItemInformation_Click));
            this.m_MenuItemNextSample.ShortcutKeys = Keys.F8;
            this.m_MenuItemPreviousSample.ShortcutKeys = Keys.F7;
            this.m_MenuStrip.Items.AddRange(new ToolStripItem[] { this.m_MenuFile, this.m_MenuEdit, this.m_MenuEcu,
                this.m_MenuLogging, this.m_MenuMeasurement, this.m_MenuGeneral });

            // General
            this.m_TbNote = NewTextBox(true);
            this.m_TbErrorCodes = NewTextBox(true);
            this.m_TbErrorCodes.ReadOnly = true;
            this.m_TbFuelTrim00 = NewTextBox(false); this.m_TbFuelTrim01 = NewTextBox(false); this.m_TbFuelTrim02 = NewTextBox(false);
            this.m_TbFuelTrim03 = NewTextBox(false); this.m_TbFuelTrim04 = NewTextBox(false); this.m_TbFuelTrim05 = NewTextBox(false);
            this.m_TbFuelTrim06 = NewTextBox(false); this.m_TbFuelTrim07 = NewTextBox(false); this.m_TbFuelTrim08 = NewTextBox(false);
            this.m_TbFuelTrim09 = NewTextBox(false); this.m_TbFuelTrim10 = NewTextBox(false); this.m_TbFuelTrim11 = NewTextBox(false);
            this.m_TbFuelTrim12 = NewTextBox(false); this.m_TbFuelTrim13 = NewTextBox(false); this.m_TbFuelTrim14 = NewTextBox(false);
            this.m_TbFuelTrim15 = NewTextBox(false); this.m_TbFuelTrim16 = NewTextBox(false); this.m_TbFuelTrim17 = NewTextBox(false);
            this.m_TbFuelTrim19 = NewTextBox(false); this.m_TbFuelTrim19b = NewTextBox(false); this.m_TbFuelTrim22 = NewTextBox(false);
            FlowLayoutPanel lFuelTrims = new FlowLayoutPanel();
            lFuelTrims.Dock = DockStyle.Fill;
            lFuelTrims.Controls.AddRange(new Control[] { this.m_TbFuelTrim00, this.m_TbFuelTrim01, this.m_TbFuelTrim02, this.m_TbFuelTrim03,
                this.m_TbFuelTrim04, this.m_TbFuelTrim05, this.m_TbFuelTrim06, this.m_TbFuelTrim07, this.m_TbFuelTrim08, this.m_TbFuelTrim09,
                this.m_TbFuelTrim10, this.m_TbFuelTrim11, this.m_TbFuelTrim12, this.m_TbFuelTrim13, this.m_TbFuelTrim14, this.m_TbFuelTrim15,
                this.m_TbFuelTrim16, this.m_TbFuelTrim17, this.m_TbFuelTrim19, this.m_TbFuelTrim19b, this.m_TbFuelTrim22 });
            this.m_GridExtremes = new SourceGrid.Grid();
            this.m_GridErrorHistory = new SourceGrid.Grid();
            this.m_GridFreezeFrame = new SourceGrid.Grid();
            this.m_TabGeneral = NewTabPage(2,
                this.m_GbNotes = NewGroupBox(this.m_TbNote),
                this.m_GbErrorCodes = NewGroupBox(this.m_TbErrorCodes),
                this.m_GbFuelTrims = NewGroupBox(lFuelTrims),
                this.m_GbErrorHistory = NewGroupBox(this.m_GridExtremes, this.m_GridErrorHistory),
                this.m_GbFreezeFrame = NewGroupBox(this.m_GridFreezeFrame));

            // Fuel
            this.m_TabFuel = NewTabPage(1,
                this.m_GbFuelLambda1 = NewGroupBox(this.m_GridFuelLambda1 = new SourceGrid.Grid()),
                this.m_GbWarmupCorr = NewGroupBox(this.m_GridWarmupCorr = new SourceGrid.Grid()),
                this.m_GbShortPulseAdder = NewGroupBox(this.m_GridShortPulseAdder = new SourceGrid.Grid()));

            // Open loop AFR
            this.m_TabOpenloopAFR = NewTabPage(1,
                this.m_GbFuelAfr = NewGroupBox(this.m_GridFuelAfr = new SourceGrid.Grid()),
                this.m_GbAfrAirTempCorr = NewGroupBox(this.m_GridAfrAirTempCorr = new SourceGrid.Grid()),
                this.m_GbAfrCoolantTempCorr = NewGroupBox(this.m_GridAfrCoolantTempCorr = new SourceGrid.Grid()));

            // Ignition
            this.m_TabIgnitionClosedloop = NewTabPage(1,
                this.m_GbIgnCorrection = NewGroupBox(this.m_GridIgnCorrection = new SourceGrid.Grid()));
            this.m_TabIgnitionAirTemp = NewTabPage(1,
                this.m_GbIgnAirTemp = NewGroupBox(this.m_GridIgnAirTemp = new SourceGrid.Grid()));

            // Idling
            this.m_TabIdling = NewTabPage(1,
                this.m_GbIdlingRpm = NewGroupBox(this.m_GridIdlingRpm = new SourceGrid.Grid()),
                this.m_GbIdlingFuel = NewGroupBox(this.m_GridIdlingFuel = new SourceGrid.Grid()),
                this.m_GbIdleIgnition = NewGroupBox(this.m_GridIdleBaseIgnition = new SourceGrid.Grid(),
                                                    this.m_GridIdleCtrlIgnition = new SourceGrid.Grid()));

            // Transient fuel
            this.m_TabTransientFuel = NewTabPage(1,
                this.m_GbTransientThrottleDelta = NewGroupBox(this.m_GridTransientThrottleDelta = new SourceGrid.Grid()),
                this.m_GbTransientMapDelta = NewGroupBox(this.m_GridTransientMapDelta = new SourceGrid.Grid()),
                this.m_GbTransientMapCorrection = NewGroupBox(this.m_GridTransientMapCorrection = new SourceGrid.Grid()),
                this.m_GbTransientMapDuration = NewGroupBox(this.m_GridTransientMapDuration = new SourceGrid.Grid()),
                this.m_GbThrottleSpeed = NewGroupBox(this.m_GridThrottleSpeed = new SourceGrid.Grid()));

            // Throttle
            this.m_CbThrottlePreset = new ComboBox();
            this.m_CbThrottlePreset.DropDownStyle = ComboBoxStyle.DropDownList;
            this.m_ZgThrottleResponse = new ZedGraph.ZedGraphControl();
            this.m_ZgThrottleResponse.Dock = DockStyle.Fill;
            this.m_TabThrottle = NewTabPage(1,
                this.m_GbThrottlePedalResponse = NewGroupBox(this.m_GridThrottlePedalResponse = new SourceGrid.Grid()),
                this.m_GbThrottlePreset = NewGroupBox(this.m_CbThrottlePreset),
                this.m_ZgThrottleResponse);

            // Measurement
            this.m_BtProcessMeasurements = new Button();
            this.m_BtProcessMeasurements.AutoSize = true;
            this.m_BtProcessMeasurements.Click += new System.EventHandler(BtProcessMeasurements_Click);
            this.m_CbShowNrOfMeasurements = new CheckBox();
            this.m_CbShowNrOfMeasurements.Checked = true;
            this.m_CbShowFuelTrims = new CheckBox();
            this.m_CbShowLambdaValues = new CheckBox();
            this.m_CbShowKnockValues = new CheckBox();
            foreach (CheckBox lCheckBox in new CheckBox[] { this.m_CbShowNrOfMeasurements, this.m_CbShowFuelTrims, this.m_CbShowLambdaValues, this.m_CbShowKnockValues })
                lCheckBox.AutoSize = true;
            FlowLayoutPanel lMeasurementOptions = new FlowLayoutPanel();
            lMeasurementOptions.Dock = DockStyle.Fill;
            lMeasurementOptions.Controls.AddRange(new Control[] { this.m_BtProcessMeasurements, this.m_CbShowNrOfMeasurements,
                this.m_CbShowFuelTrims, this.m_CbShowLambdaValues, this.m_CbShowKnockValues });
            this.m_TabMeasurement = NewTabPage(1,
                this.m_GridInternalLogging = new SourceGrid.Grid(),
                lMeasurementOptions,
                this.m_GridLimits = new SourceGrid.Grid());
            this.m_GridInternalLogging.Dock = DockStyle.Fill;
            this.m_GridLimits.Dock = DockStyle.Fill;

            // Power measurement
            this.m_ZgPowerMeasurement = new ZedGraph.ZedGraphControl();
            this.m_ZgPowerMeasurement.Dock = DockStyle.Fill;
            this.m_TbPreRunConditions = NewTextBox(true);
            this.m_TbPreRunConditions.ReadOnly = true;
            this.m_TbPreRunRefConditions = NewTextBox(true);
            this.m_TbPreRunRefConditions.ReadOnly = true;
            this.m_BtLoadPowerMeasurement = new Button();
            this.m_BtLoadPowerMeasurement.AutoSize = true;
            this.m_BtLoadPowerMeasurement.Click += new System.EventHandler(BtLoadPowerMeasurement_Click);
            this.m_BtProcessEgrInputData = new Button();
            this.m_BtProcessEgrInputData.AutoSize = true;
            this.m_BtProcessEgrInputData.Click += new System.EventHandler(BtProcessEgrInputData_Click);
            FlowLayoutPanel lPowerButtons = new FlowLayoutPanel();
            lPowerButtons.Dock = DockStyle.Fill;
            lPowerButtons.Controls.AddRange(new Control[] { this.m_BtLoadPowerMeasurement, this.m_BtProcessEgrInputData });
            this.m_TabPowerMeasurement = NewTabPage(1, this.m_ZgPowerMeasurement, lPowerButtons, this.m_TbPreRunConditions, this.m_TbPreRunRefConditions);
            // The graph takes the height that the buttons and the two texts leave.
            TableLayoutPanel lPowerLayout = (TableLayoutPanel)this.m_TabPowerMeasurement.Controls[0];
            lPowerLayout.RowStyles[1] = new RowStyle(SizeType.Absolute, 35F);
            lPowerLayout.RowStyles[2] = new RowStyle(SizeType.Absolute, 80F);
            lPowerLayout.RowStyles[3] = new RowStyle(SizeType.Absolute, 80F);

            // Data logging
            this.m_TbLoggingValues = NewTextBox(true);
            this.m_TbLoggingValues.ReadOnly = true;
            this.m_TabDataLogging = NewTabPage(1, this.m_TbLoggingValues);

            // Console
            this.m_TbConsole = NewTextBox(true);
            this.m_TbConsole.ReadOnly = true;
            this.m_TbCommand = NewTextBox(false);
            this.m_BtSendCommand = new Button();
            this.m_BtSendCommand.AutoSize = true;
            this.m_BtSendCommand.Click += new System.EventHandler(BtSendCommand_Click);
            FlowLayoutPanel lCommand = new FlowLayoutPanel();
            lCommand.Dock = DockStyle.Fill;
            lCommand.Controls.AddRange(new Control[] { this.m_TbCommand, this.m_BtSendCommand });
            this.m_TabConsoleView = NewTabPage(1, this.m_TbConsole, lCommand);

            this.m_TabControl.Dock = DockStyle.Fill;
            this.m_TabControl.TabPages.AddRange(new TabPage[] { this.m_TabGeneral, this.m_TabFuel, this.m_TabOpenloopAFR,
                this.m_TabIgnitionClosedloop, this.m_TabIgnitionAirTemp, this.m_TabIdling, this.m_TabTransientFuel, this.m_TabThrottle,
                this.m_TabMeasurement, this.m_TabPowerMeasurement, this.m_TabDataLogging, this.m_TabConsoleView });

            // Status strip: the progress bar, the status text and the logging and connected states
            this.m_ProgressBar.Size = new System.Drawing.Size(200, 16);
            this.m_LbStatus.MinimumSize = new System.Drawing.Size(400, 18);
            this.m_RbLogging.MinimumSize = new System.Drawing.Size(250, 18);
            // The logging state is sized to its text; Mono does not size a control in a tool strip
            // itself, and centres it in its host unless told otherwise.
            this.m_RbLogging.AutoSize = true;
            this.m_RbLogging.TextChanged += delegate { this.m_RbLogging.Size = this.m_RbLogging.PreferredSize; };
            this.m_RbLogging.AutoCheck = false;
            this.m_RbConnected.MinimumSize = new System.Drawing.Size(150, 18);
            this.m_RbConnected.AutoCheck = false;
            ToolStripControlHost lLoggingHost = new ToolStripControlHost(this.m_RbLogging);
            lLoggingHost.ControlAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.m_StatusStrip.Items.AddRange(new ToolStripItem[] { this.m_ProgressBar, new ToolStripControlHost(this.m_LbStatus),
                lLoggingHost, new ToolStripControlHost(this.m_RbConnected) });

            this.m_ProgressTimer.Interval = 100;

            // CtrlFormMain
            this.ClientSize = new System.Drawing.Size(1100, 750);
            this.Controls.Add(this.m_TabControl);
            this.Controls.Add(this.m_StatusStrip);
            this.Controls.Add(this.m_MenuStrip);
            this.MainMenuStrip = this.m_MenuStrip;
            this.Name = "CtrlFormMain";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// A group box filled by its controls, stacked from top to bottom.
        /// </summary>
        private static GroupBox NewGroupBox(params Control[] aControls)
        {
            GroupBox lGroupBox = new GroupBox();
            lGroupBox.Dock = DockStyle.Fill;
            TableLayoutPanel lPanel = NewTable(1, aControls);
            lGroupBox.Controls.Add(lPanel);
            return lGroupBox;
        }

        /// <summary>
        /// A tab page with its controls in aColumns columns of equal size.
        /// </summary>
        private static TabPage NewTabPage(int aColumns, params Control[] aControls)
        {
            TabPage lPage = new TabPage();
            lPage.Controls.Add(NewTable(aColumns, aControls));
            return lPage;
        }

        private static TableLayoutPanel NewTable(int aColumns, Control[] aControls)
        {
            TableLayoutPanel lPanel = new TableLayoutPanel();
            int lRows = (aControls.Length + aColumns - 1) / aColumns;
            lPanel.Dock = DockStyle.Fill;
            lPanel.ColumnCount = aColumns;
            lPanel.RowCount = lRows;
            for (int i = 0; i < aColumns; i++)
                lPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / aColumns));
            for (int i = 0; i < lRows; i++)
                lPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F / lRows));
            foreach (Control lControl in aControls)
            {
                lControl.Dock = DockStyle.Fill;
                lPanel.Controls.Add(lControl);
            }
            return lPanel;
        }

        private static TextBox NewTextBox(bool aMultiline)
        {
            TextBox lTextBox = new TextBox();
            lTextBox.Multiline = aMultiline;
            if (aMultiline)
                lTextBox.ScrollBars = ScrollBars.Vertical;
            else
                lTextBox.Width = 120;
            return lTextBox;
        }

        private static ToolStripMenuItem NewMenu(params ToolStripItem[] anItems)
        {
            ToolStripMenuItem lMenu = new ToolStripMenuItem();
            lMenu.DropDownItems.AddRange(anItems);
            return lMenu;
        }

        private static ToolStripMenuItem NewMenuItem(System.EventHandler aHandler)
        {
            ToolStripMenuItem lItem = new ToolStripMenuItem();
            lItem.Click += aHandler;
            return lItem;
        }

        #endregion

        private Timer m_ProgressTimer;
        private MenuStrip m_MenuStrip;
        private ToolStripMenuItem m_MenuFile;
        private ToolStripMenuItem m_MenuItemOpenMap;
        private ToolStripMenuItem m_MenuItemSaveMap;
        private ToolStripMenuItem m_MenuItemSaveMapAs;
        private ToolStripMenuItem m_MenuItemExitPorgram;
        private ToolStripMenuItem m_MenuEdit;
        private ToolStripMenuItem m_MenuItemEditSelection;
        private ToolStripMenuItem m_MenuItemEditSelectionPerc;
        private ToolStripMenuItem m_MenuItemEditSelectionBackToOriginal;
        private ToolStripMenuItem m_MenuEcu;
        private ToolStripMenuItem m_MenuItemEcuConnect;
        private ToolStripMenuItem m_MenuItemReadEcu;
        private ToolStripMenuItem m_MenuItemWriteEcu;
        private ToolStripMenuItem m_MenuItemProgramTheEcu;
        private ToolStripMenuItem m_MenuItemReadErrorCodes;
        private ToolStripMenuItem m_MenuItemEcuReset;
        private ToolStripMenuItem m_MenuLogging;
        private ToolStripMenuItem m_MenuItemStartLogging;
        private ToolStripMenuItem m_MenuItemStopLogging;
        private ToolStripMenuItem m_MenuItemNextSample;
        private ToolStripMenuItem m_MenuItemPreviousSample;
        private ToolStripMenuItem m_MenuItemClearLoggedData;
        private ToolStripMenuItem m_MenuItemStartTech2Logging;
        private ToolStripMenuItem m_MenuItemStopTech2Logging;
        private ToolStripMenuItem m_MenuMeasurement;
        private ToolStripMenuItem m_MenuAutomaticLearningLambda1;
        private ToolStripMenuItem m_MenuIgnitionAndKnockMeasurement;
        private ToolStripMenuItem m_MenuItemPowerMeasurementStart;
        private ToolStripMenuItem m_MenuItemPowerMeasurementStop;
        private ToolStripMenuItem m_MenuItemPowerMeasurementRemoveAll;
        private ToolStripMenuItem m_MenuItemSwitchOffMeasurement;
        private ToolStripMenuItem m_MenuGeneral;
        private ToolStripMenuItem m_MenuItemInformation;

        private TabControl m_TabControl;
        private TabPage m_TabGeneral;
        private TabPage m_TabFuel;
        private TabPage m_TabOpenloopAFR;
        private TabPage m_TabIgnitionClosedloop;
        private TabPage m_TabIgnitionAirTemp;
        private TabPage m_TabIdling;
        private TabPage m_TabTransientFuel;
        private TabPage m_TabThrottle;
        private TabPage m_TabMeasurement;
        private TabPage m_TabPowerMeasurement;
        private TabPage m_TabDataLogging;
        private TabPage m_TabConsoleView;

        private GroupBox m_GbNotes;
        private GroupBox m_GbErrorCodes;
        private GroupBox m_GbFuelTrims;
        private GroupBox m_GbErrorHistory;
        private GroupBox m_GbFreezeFrame;
        private TextBox m_TbNote;
        private TextBox m_TbErrorCodes;
        private TextBox m_TbFuelTrim00;
        private TextBox m_TbFuelTrim01;
        private TextBox m_TbFuelTrim02;
        private TextBox m_TbFuelTrim03;
        private TextBox m_TbFuelTrim04;
        private TextBox m_TbFuelTrim05;
        private TextBox m_TbFuelTrim06;
        private TextBox m_TbFuelTrim07;
        private TextBox m_TbFuelTrim08;
        private TextBox m_TbFuelTrim09;
        private TextBox m_TbFuelTrim10;
        private TextBox m_TbFuelTrim11;
        private TextBox m_TbFuelTrim12;
        private TextBox m_TbFuelTrim13;
        private TextBox m_TbFuelTrim14;
        private TextBox m_TbFuelTrim15;
        private TextBox m_TbFuelTrim16;
        private TextBox m_TbFuelTrim17;
        private TextBox m_TbFuelTrim19;
        private TextBox m_TbFuelTrim19b;
        private TextBox m_TbFuelTrim22;
        private SourceGrid.Grid m_GridExtremes;
        private SourceGrid.Grid m_GridErrorHistory;
        private SourceGrid.Grid m_GridFreezeFrame;

        private GroupBox m_GbFuelLambda1;
        private GroupBox m_GbWarmupCorr;
        private GroupBox m_GbShortPulseAdder;
        private SourceGrid.Grid m_GridFuelLambda1;
        private SourceGrid.Grid m_GridWarmupCorr;
        private SourceGrid.Grid m_GridShortPulseAdder;

        private GroupBox m_GbFuelAfr;
        private GroupBox m_GbAfrAirTempCorr;
        private GroupBox m_GbAfrCoolantTempCorr;
        private SourceGrid.Grid m_GridFuelAfr;
        private SourceGrid.Grid m_GridAfrAirTempCorr;
        private SourceGrid.Grid m_GridAfrCoolantTempCorr;

        private GroupBox m_GbIgnCorrection;
        private GroupBox m_GbIgnAirTemp;
        private SourceGrid.Grid m_GridIgnCorrection;
        private SourceGrid.Grid m_GridIgnAirTemp;

        private GroupBox m_GbIdlingRpm;
        private GroupBox m_GbIdlingFuel;
        private GroupBox m_GbIdleIgnition;
        private SourceGrid.Grid m_GridIdlingRpm;
        private SourceGrid.Grid m_GridIdlingFuel;
        private SourceGrid.Grid m_GridIdleBaseIgnition;
        private SourceGrid.Grid m_GridIdleCtrlIgnition;

        private GroupBox m_GbTransientThrottleDelta;
        private GroupBox m_GbTransientMapDelta;
        private GroupBox m_GbTransientMapCorrection;
        private GroupBox m_GbTransientMapDuration;
        private GroupBox m_GbThrottleSpeed;
        private SourceGrid.Grid m_GridTransientThrottleDelta;
        private SourceGrid.Grid m_GridTransientMapDelta;
        private SourceGrid.Grid m_GridTransientMapCorrection;
        private SourceGrid.Grid m_GridTransientMapDuration;
        private SourceGrid.Grid m_GridThrottleSpeed;

        private GroupBox m_GbThrottlePedalResponse;
        private GroupBox m_GbThrottlePreset;
        private SourceGrid.Grid m_GridThrottlePedalResponse;
        private ComboBox m_CbThrottlePreset;
        private ZedGraph.ZedGraphControl m_ZgThrottleResponse;

        private SourceGrid.Grid m_GridInternalLogging;
        private SourceGrid.Grid m_GridLimits;
        private Button m_BtProcessMeasurements;
        private CheckBox m_CbShowNrOfMeasurements;
        private CheckBox m_CbShowFuelTrims;
        private CheckBox m_CbShowLambdaValues;
        private CheckBox m_CbShowKnockValues;

        private ZedGraph.ZedGraphControl m_ZgPowerMeasurement;
        private TextBox m_TbPreRunConditions;
        private TextBox m_TbPreRunRefConditions;
        private Button m_BtLoadPowerMeasurement;
        private Button m_BtProcessEgrInputData;

        private TextBox m_TbLoggingValues;

        private TextBox m_TbConsole;
        private TextBox m_TbCommand;
        private Button m_BtSendCommand;

        private StatusStrip m_StatusStrip;
        private ToolStripProgressBar m_ProgressBar;
        private System.Windows.Forms.Label m_LbStatus;
        private RadioButton m_RbLogging;
        private RadioButton m_RbConnected;
    }
}
