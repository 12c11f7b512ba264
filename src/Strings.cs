/*
 * Holds the program's user-visible texts as public string fields, plus a language choice. The
 * constructor first forces the appSettings section to be reread, then takes its "Language" value,
 * maps it to an A_LANGUAGE member with ConvertToLanguage, and hands that member to InitStrings. So
 * the language in the configuration file at the moment of construction decides the texts. Each new
 * instance reads the configuration again, which is what the TC-08 class does in InitControlText
 * before it uses MsgTitleError as the caption of its error message boxes.
 */
using System.Configuration;

namespace PeldaRo
{
	/// <summary>
	/// Contains all strings that are used within PeldaRo.
	/// </summary>
	partial class Strings
	{
		//---------------------------------------------------------------------
		// Language
		//---------------------------------------------------------------------
		public bool Ned;

		//---------------------------------------------------------------------

        public string Disclaimer;
		
        /// <summary>
        /// None of the string fields below has an initializer, so each one is null unless
        /// InitStrings assigns it during construction. The fields are public and writable, so any
        /// holder of an instance can replace a text, and the change lasts for that instance only.
        /// </summary>
        public string BtCancel;
		public string SelectAll;
		public string NrOfErrors;
		public string IntakeTemp;
		public string BatteryVoltage;

        public string ButtonSendCommand;

        public string CalcLoad;
		public string CommandedAFR;
		public string InjectorTime;
		public string CalculatedDutyCycle;
		public string PulsWidthAdder;
		public string PulsWidthAdderShort;
        public string EcuCalcAFR;
        public string CommandedIdlingRpm;
		public string CoolantTemp;
		public string EgrInput;
		public string AfrInput;
		public string EgrOutput;
		public string EngineRpm;
		public string ExternalDevices;
		public string FuelState;
		public string Corrections;
		public string FuelTrimIndex;
		public string FuelTrimLongTerm;

		public string GroupBoxErrorCodes;
		public string GroupBoxLongtermFuelTrims;
		public string GroupBoxNotes;


		public string DynamicInjectorFactor;
		public string KnockRetardMax;
		public string LabelFt19EngineCold;
		public string LabelFt19Idle;
		public string LabelFtLoad00perc;
		public string LabelFtLoad25perc;
		public string LabelFtNoThrottle7000;
		public string LabelFtRpm7000;
		public string Lambda1;
		public string Lambda2;
		public string LongFuelTrim;
		public string MapValue;
		public string FFSlowMapValue;
		public string FFSlowThrottlePedal;
		public string MeasurementsProcessed;
        
        // OR selection and editing menu
        public string MenuAutomaticLearningLambda1;
		public string MenuIgnitionAndKnockMeasurement;
		public string MenuConfiguration;
		public string MenuEcu;
		public string MenuEdit;
		public string MenuLogging;
		public string MenuFile;
		public string MenuGeneral;
		public string MenuItemEcuFuelReset;
		public string MenuItemEcuReset;
		public string MenuItemEcuConnect;
		public string MenuItemEditSelection;
		public string MenuItemEditSelectionPerc;
		public string MenuItemEditSelectionBackToOriginal;
		public string MenuItemExitPorgram;
		public string MenuItemInformation;
		public string MenuItemOpenMap;
		public string MenuItemPowerMeasurementMain;
		public string MenuItemPowerMeasurementStart;
		public string MenuItemPowerMeasurementEdit;
		public string MenuItemPowerMeasurementRemoveAll;
		public string MenuItemPowerMeasurementStop;
		public string ButtonPowerMeasurementProcess;
		public string MenuItemProgramTheEcu;
		public string MenuItemReadEcu;
		public string MenuItemReadErrorCodes;
		public string MenuItemSaveMapAs;
		public string MenuItemSaveMap;
		public string MenuItemStartLogging;
		public string MenuItemStopLogging;
		public string MenuItemStartTech2Logging;
		public string MenuItemStopTech2Logging;
		public string MenuItemNextSample;
		public string MenuItemPreviousSample;
		public string MenuItemClearLoggedData;
		public string MenuItemSaveLoggedData;
		public string MenuItemSwitchOffMeasurement;
		public string MenuItemToggleTabView;
		public string MenuItemUpLoadProgram;
		public string MenuItemWriteEcu;
		public string MenuMeasurement;
        public string DeadTime;
		public string Extremes;
		public string ErrorCode;
		public string ErrorHistory;
		public string NrOfMisFire;
		public string NrOfMisFireCil1;
		public string NrOfMisFireCil2;
		public string NrOfMisFireCil3;
		public string NrOfMisFireCil4;

		public string PreIgnition;
		public string ProcessMeasurements;
		public string FlyMapDelta;
		public string SelecterGear;
		public string AcceleratorPotmeter1;
		public string AcceleratorPotmeter2;
		public string ThrottleFlyPotmeter1;
		public string ThrottleFlyPotmeter2;
		public string MapSensorVoltage;
		public string IntakeTempVoltage;
		public string CoolantTempVoltage;
		public string FakedMapVoltage;
		public string KnockRetardCilinder1;
		public string KnockRetardCilinder2;
		public string KnockRetardCilinder3;
		public string KnockRetardCilinder4;
		public string KnockSensorVoltage;
		public string MainRelaisState;
		public string FuelPumpRelaisState;
		public string IgnitionState;
		public string Lambda1Heater;
		public string Lambda2Heater;

		public string CoolantFan;
		public string ShortFuelTrim;
		public string ShowKnockInput;
		public string ShowFuelTrimCorrection;
		public string ShowLambdaValues;
		public string ShowNumberOfMeasurements;
		public string ShowIgnitionAdvance;

		public string TabTextConsoleView;
		public string TabTextDataLogging;
		public string TabTextFuel;
		public string TabTextGeneral;
		public string TabTextTransientFuel; 
		public string TabTextThrottle;
		public string TabTextIdling;
		public string TabTextIgnitionAirTemp;
		public string TabTextIgnitionClosedloop;
		public string TabTextIgnitionOpenloop;
		public string TabTextMeasurement;
		public string TabTextOpenloopAFR;
		public string TabTextPowerMeasurement;
		public string TabTextParameters;
		
		public string TankVentilation;
		public string ThrottleFlyPosition;
		public string ThrottlePedalPosition;
		public string VehicleSpeed;

        public string ConnectedState;

        public string ProcessKnockRetard;
        public string AutoFillNotLearnedCells;
        public string SmoothenBaseTable;

		/// <summary>
		/// The TC-08 interface class reads this field as the caption for its error message boxes,
		/// from its own Strings instance. A caption changed here therefore only shows up there once
		/// that class builds its instance after the change.
		/// </summary>
		public string MsgTitleError;
		public string MsgTitleWarning;
		public string MsgTitleInfo;
		public string MsgTitleQuestion;

		public string MsgErrorCommunicationErrorTitle;
		public string MsgErrorCommunicationErrorBody;
        public string MsgErrorCommunicationTC08Body;
        public string MsgErrorCouldNotConnectToObdInterface;
		public string MsgErrorInterfaceNotCompatible;
		public string MsgWarningNoConnetionWithCar;
		public string MsgErrorFastModeNotSupported;
		public string MsgQuestProgramEcuBody;
		public string MsgQuestAllFuelTrimsWillBeErased;
		public string MsgAllErrorCodesWillBeErased;
		public string MsgFirstSynchronizeAndSaveData;
		public string MsgAllLoggedDataWillBeErased;
		public string MsgAllLearnedDataWillBeErased;
		public string MsgBadConnection;
		public string MsgUpdateIgnitionWithKnockRetard;
        public string MsgGiveTimeToRecuperate;

        public string PmUseValueForPowerMeasurement;
		public string PmReadMeasurement;
		public string PmPowerMeasurement;
		public string PmRemovePowerMeasurement;
        public string PmTotalWeight;
		public string PmTireCircumference;
		public string PmOutsideTemperature;
		public string PmAirHumidity;
		public string PmAirPressure;
		public string PmAltitude;
		public string PmTotalWeightConstrains;
		public string PmTireCircumferenceConstrains;
		public string PmOutsideTemperatureConstrains;
		public string PmAirHumidityConstrains;
		public string PmAirPressureConstrains;
		public string PmAltitudeConstrains;
        public string PmGraphLabelPower;
        public string PmGraphLabelTorque;
        public string PmGraphLabelIgnition;
        public string PmGraphLabelLamda;
        public string PmGraphLabelKnock;
        public string PmGraphLabelMap;
        public string PmTooltipMean;
        public string PmDegree;
        public string PmReference;
        public string PmSelectGraph;
        public string PmRemoveGraph;

        public string EgrInvalidInputLow;
        public string EgrInvalidInputHigh;
        public string EgrInvalidInputDelay;
        public string EgrInvalidOutputLow;
        public string EgrInvalidOutputHigh;
        public string EgrInvalidUnitOption;

        public string WeatherCorrection;

		public string GenGenericSettings;
		public string GenObdInterface;
        public string GenEgrConversionFormula;
		public string GenLanguage;
		public string GenComPort;
		public string GenBaudRate;
		public string GenSupportsQuickMode;
		public string GenUsesFlowControl;
        public string GenLicenseKey;
        public string GenTestSettings;
        public string GenUseEcuUnits;
        public string GenEgrInputUsage;
        public string GenEgrMeasurment;
        public string GenEgrLow;
        public string GenEgrHigh;
        public string GenEgrInputDelay;

        public string AboutAbout;
        public string AboutName;
        public string AboutVersion;
        public string AboutDescription;

        public string PopupCelValue;
		public string PopupOriginal;
		public string PopupModified;
		public string PopupNrOfMeasurements;
		public string PopupValueLimited;

		public string ProgressReady;
		public string ProgressConnecting;
		public string ProgressMeasurement;
		public string ProgressSendingParameters;
		public string ProgressSendingTableDiffs;
		public string ProgressSendingSelection;
		public string ProgressLogging;
		public string ProgressStopLogging;
		public string ProgressCollectData;
		public string ProgressCheckVin;
		public string ProgressProgramming;
		public string ProgressTimeOut;
		public string ProgressCollectState;
		public string ProgressCollectSenorValues;
		public string ProgressProcessObdCommands;
		public string ProgressActivateInternalLogging1;
		public string ProgressActivateInternalLogging2;
		public string ProgressActivatePowerMeasurement;
		public string ProgressClearInternalLoggedData;
		public string ProgressSwitchToProgrammingMode;
		public string ProgressSynchronising;
		public string ProgressProcessingParameters;
		public string ProgressProcessingTables;
		public string ProgressProcessingCells;
		public string ProgressCheckIfEngineRunning;
		public string ProgressCopyDataToEcu;
		public string ProgressFetchMil;
		public string ProgressFetchErrorCodes;
		public string ProgressWritingTableHeaders;
		public string ProgressVerifyData;
		public string ProgressActivateMilMode;
		public string ProgressActivateFuelTrimMode;
		public string ProgressFetchFuelCorr;
		public string ProgressMeasureClosedLoop;
        public string ProgressMeasureClosedLoopLocked; 
		public string ProgressMeasureIgnitionAndKnock;
		public string ProgressPowerMeasurement;
		public string ProgressMeasurementOff;
		public string ProgressGetSystemMonitors;

		public string InjectorInvalid;
		public string InjectorTypeDelphiOEM;
		public string InjectorTypeLSJ;
		public string InjectorTypeBosch0280156021;
		public string InjectorTypeBosch0280156280;
		public string InjectorTypeBosch0280155968;
		public string InjectorTypeBosch0280158123;
		public string InjectorTypeSiemens50lb;
		public string InjectorTypeSiemens60lb;
		public string InjectorTypeSiemens80lb;
		public string InjectorTypeSiemens80lb_E85_40p;

		public string ParmSendParmToEcu;
		public string ParmCoolantSwitch;	
		public string ParmFuelPressureInvalid;
		public string ParmFuelPressure;
		public string ParmRpmLimiter;
		public string ParmSpeedLimiter;
		public string ParmGroupBoxInjectorData;
		public string ParmInjectorFactor;
		public string ParmInjectorFactorUnit;
		public string ParmInjectorMinPulsWidth;	 
		public string ParmInjectorMinPulsWidthUnit;	
		public string ParmThrottleBodyStd;
		public string ParmThrottleBody65mm;
		public string ParmThrottleBodyScTurboStd;
		public string ParmThrottleBodyScTurbo65mm;
		public string ParmThrottleBodyScTurbo68mm;
		public string ParmThrottleBodyScTurbo75mm;
		public string ParmCbMapDelphiStd;
		public string ParmCbMapDelphi20Bar;
		public string ParmCbMapBosch25bar;
		public string ParmCbMapOmniPower25bar;
		public string ParmCbMapBosch30bar;

		public string MapRange_05_100;
		public string MapRange_06_120;
		public string MapRange_07_140;
		public string MapRange_08_160;
		public string MapRange_09_180;
		public string MapRange_10_200;
		public string MapRange_11_220;
		public string MapRange_12_240;
		public string MapRange_13_260;
		public string MapRange_13_280;
		public string MapRange_13_300;

        public string EgrValveEnabled;
		public string EgrValveDisabled; 
		public string MisFireCheckEnabled;
		public string MisFireCheckDisabled;
		public string KatalystCheckEnabled;
		public string KatalystCheckDisabled;
		public string IdleFuelModeSpeedDensity;
		public string IdleFuelModeAlfaN;
		public string BaseFuelModeSpeedDensity;
		public string BaseFuelModeAlfaN;
		public string IdleClosedLoop;
		public string IdleOpenLoop;
		public string PressureRegulatorOutside;
		public string PressureRegulatorVacuumBoost;
		public string MaxMapDelta_10;
		public string MaxMapDelta_30;
		public string MaxMapDelta_40;
		public string MaxMapDelta_50;
		public string MaxMapDelta_60;
		public string MaxMapDelta_70;
		public string AirIntakeTempSensorOEM;
		public string AirIntakeTempSensorBosch;

		public string TransThrottleSpeed;
		public string TransMapDelta;
		public string TransThrottleDelta;

		public string Unit_kmh;

		public string TrnsGbAll;

		public string TrnsThrottleSpeedGroupBox;
		public string TrnsThrottleSpeedMaxSpeed;
		public string TrnsThrottleSpeedStationary;
		public string TrnsThrottleSpeedDrive;

		public string TrnsMapCorrGroupBox;
		public string TrnsMapCorrDelta;
		public string TrnsFuel;
		public string TrnsMapCorrFlyPos;
		public string TrnsMapDurationThrottlePushed;
		public string TrnsMapDurationThrottlePushed33;  
		public string TrnsMapDurationThrottleCleared;
		public string TrnsMapDurationThrottleCleared33;
		public string TrnsMapDurationThrottleCostDown;
		public string TrnsMapDurationThrottleCostDown33;
		public string TrnsMapDurationThrottleTime;

		public string TrnsThrottleDeltaDifference;

		public string ThrottleGbAll;
		public string ThrottleRespGroupBox;
		public string ThrottleRespPedalPos;
		public string ThrottleRespFlyPos;
		public string ThrottleResponsePreset;
		public string ThrottleRespCbOrg;
		public string ThrottleRespCbLinear;
		public string ThrottleRespCbSport;

		public string IgnitionGbText;

		public string IdleGbAll;
		public string IdleRpm;
		public string IdleIgnition;
		public string IdleFuel;

		public string FuelGbTextLow;

		public string IgnAirTabelHeader;
		public string WarmupTabelHeader;
        
		public string AfrGbTarged;
		public string AfrGbAirTempCorr;
		public string AfrGbCoolantTempCorr;


        public string ErrorCodeMsgNoErrors;
		public string ErrorCodeMsgErrorHeader;

        public string MonitorMisfire;
        public string MonitorFuelSystem;
        public string MonitorComponent;
        public string MonitorCatalyst;
        public string MonitorLambda;
        public string MonitorEgr;
        public string MonitorOK;
        public string MonitorIncomplete;

        public string FreezeFrameGroupBox;
        public string FreezeFrameHeader;
 
        public string DialogInvalidInjectorType1;
        public string DialogInvalidInjectorType2;
        public string DialogInvalidInjectorType3;

        public string DialogInvalidFuelPressure1;
        public string DialogInvalidFuelPressure2;
        public string DialogInvalidFuelPressure3;

		public string DialogSaveModifications;
		public string DailogSaveAndClearModification;
		public string DialogSendNewDataToEcu;
		public string DialogNoDifferencesFound;
		public string DialogSaveFailed;
		public string DialogOverwriteAllData;
		public string DialogClearLoggedData;
		public string DialogNoData;
		public string DialogPowerMessurementRead;
		public string DialogNoDataSelected;
		public string DialogEndOfLog;
		public string DialogStartOfLog;
		public string MsgInMsgTitleInfo;
        public string DialogObdTestFailed;
		public string DialogNoPowerMeasurement;
		public string DialogSoftwareNotCompatible;
		public string DialogFileNotCompatible;
		public string DialogProblemRetreivingSoftwareVersion;
		public string DialogProblemReadingVin;
		public string ModelMessage_InvalidLicenseKey;
		public string DialogProblemProcessingCommand;
		public string DialogTableHeardersRepaired;
		public string DialogTableHeardersRepairFailed;
		public string DialogProblemReadingSensors;
		public string DialogProblemReadingFuelTrims;
		public string DialogProblemReadingSoftwareVersion;
		public string DialogProblemReadingErrorCodes;
        public string DialogProblemReadingSystemMonitor;
		public string DialogProblemReadingEcuStatus;
		public string DialogProblemSwitchingProgramMode;
		public string DialogProblemProcessingTables;
		public string DialogProblemReadingLoggedData;
		public string DialogProblemWritingTables;
		public string DialogProblemResetFuelTrims;
		public string DialogProblemClearingTables;
		public string DialogProblemActivatingClosedLoop;
		public string DialogProblemActivatingMilMode;
		public string DialogProblemFlashingTables;
		public string DialogProblemCopyToEcuFailed;
		public string DialogProblemCopyDataToRam;
		public string DialogErrorCodesFound;
		public string DailogTableHeadersCorrupt;
		public string DialogEcuNotInProgrammingMode;
		public string DialogFlashingFailed;
		public string DialogFlashingSuccessful;
		public string DialogFlashingFailedDiff;
		public string DialogReadingEcuFailed; 
		public string DialogEcuProgrammedSuccessfully;
		public string DialogFlashingFailedDiffEcuInternal;
		public string DialogFlashingFailedDiffEcu;
		public string DialogFlashingFailedDiffPc;
		public string DialogEcuReturnedToNormalMode;
		public string DialogInternalClosedLoopLoggingActive;
		public string DialogInternalIgnitionAndKnockLoggingActive;
		public string DialogClearPowerMeasurement;
		public string DialogPrePowerMeasurementMessage1;
		public string DialogPrePowerMeasurementMessage2;
		public string DialogReadyForNewMeasurement;
		public string DialogDiffSendToEcu;
		public string DialogNoConnetion;
		public string DialogFirstSyncWithEcu;
		public string DialogValueConstrain;
		public string DialogInvalidInput;
        public string DialogChangeMapRangeWarning;
		public string DialogSendingParameters;
		public string DialogPleaseWait;

        public string DialogInvalidRpmLimit1;
        public string DialogInvalidRpmLimit2;
        public string DialogInvalidRpmLimit3;

        public string DialogInvalidSpeedLimit1;
        public string DialogInvalidSpeedLimit2;
        public string DialogInvalidSpeedLimit3;

        public string DialogInvalidFanSwitch1;
        public string DialogInvalidFanSwitch2;
        public string DialogInvalidFanSwitch3;

        public string DialogInvalidInjectorConst1;
        public string DialogInvalidInjectorConst2;
        public string DialogInvalidInjectorConst3;

        public string DialogInvalidInjectorFactor1;
        public string DialogInvalidInjectorFactor2;
        public string DialogInvalidInjectorFactor3;

        public string DialogInvalidThrottleBody1;
        public string DialogInvalidThrottleBody2;
        public string DialogInvalidThrottleBody3;

		public string DialogInvalidCatCheck;
		public string DialogInvalidP0300;
		public string DialogPowerMeasurementIn2Gear;
		public string DialogSuccessfulConnected;
		public string DialogProblemConnecting;
		public string DialogInvalidMapSensor;
		public string DialogInvalidFuelMode;
		public string DialogInvalidIdleOL;
		public string DialogInvalidMapRange;
		public string DialogInvalidEgrValues;
		public string DialogInvalidMaxMapDelta;
		public string DialogInvalidAirIntakeTempSensor;
		public string DialogSmoothenTable;
		
		public string DialogProblemUpdatingCell;

		public string DialogRemovePowerMeasurementAll;

        public string DialogCommandNotPossible;

        public string DialogFirstProgramECU;
        public string DialogOnlyUseWhenNeccessary;
        public string DialogMakeChangesPermanent;

		//---------------------------------------------------------------------
		// Languages
		//---------------------------------------------------------------------
		public enum A_LANGUAGE
		{
			/// <summary>
			/// The values are written out, so a cast to or from int stays stable if members are
			/// added or reordered. Dutch is 0 and English is 1.
			/// </summary>
			AL_NEDERLANDS = 0,
			AL_ENGLISH = 1
		}

		//---------------------------------------------------------------------
		// constructor
		//---------------------------------------------------------------------
		public Strings()
		{
			// RefreshSection drops the cached appSettings section, so the next AppSettings read
			// goes back to the configuration file on disk. Without it, a language written to the
			// file after the first read would not be seen until the program restarts.
			ConfigurationManager.RefreshSection("appSettings");

			// The order matters: refresh, then read the key, then convert, then fill the texts.
			// AppSettings returns null for a missing "Language" key, and ConvertToLanguage turns
			// that null into AL_ENGLISH, so a missing key still gives a usable language instead of
			// an exception.
			this.InitStrings(this.ConvertToLanguage(ConfigurationManager.AppSettings["Language"]));
		}

		//---------------------------------------------------------------------
		public A_LANGUAGE ConvertToLanguage(string aLanguage)
		{
			A_LANGUAGE lLanguage = A_LANGUAGE.AL_NEDERLANDS;
			// A switch on a string compares ordinally and is case-sensitive. It also accepts null,
			// which falls to default instead of throwing. Traced cases: "Nederlands" gives
			// AL_NEDERLANDS, while "nederlands", "Dutch", "", null and "English" all give
			// AL_ENGLISH. Only that exact spelling selects Dutch.
			switch (aLanguage)
			{
				case "Nederlands" :
					lLanguage = A_LANGUAGE.AL_NEDERLANDS;
					break;
				// "English" shares the default body, so listing it names the expected value
				// without changing the result. Removing this label would still return AL_ENGLISH
				// for "English".
				case "English" :
				default :
					lLanguage = A_LANGUAGE.AL_ENGLISH;
					break;
			}
			return lLanguage;
		}
	}
}
