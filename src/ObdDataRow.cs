/*
 * Holds one sample of logged engine data as a flat set of public fields, with no logic tying them
 * together. The time stamp stays as text in milliseconds and is parsed to seconds only when
 * GetTimeStamp is called. Parse failures there are shown in a message box rather than thrown.
 * GetValue exposes the numeric fields through a fixed integer index from 0 to 85, so a caller can
 * pick a channel by number. Booleans come back as 0 or 1, and unknown indexes assert in debug
 * builds and return 0.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;

namespace PeldaRo
{
    //This contains the real log data read from log file
    public class ObdDataRow
    {
        /// <summary>
        /// Stored as raw text in milliseconds. GetTimeStamp cleans and parses it on every call, and
        /// it is the only channel not already held as a number.
        /// </summary>
        public string m_TimeStamp; // in ms
        public double m_EngineRpm;
        public double m_BatteryVoltage;
        public double m_VehicleSpeed;
        public double m_CoolantTemp;
        public double m_AirTemp;
        public double m_Map;
        public double m_ThrottlePedalPosition;
        public double m_ThrottleFlyPosition;
        public double m_EgrSetpoint;
        public double m_EgrFeedback;
        public double m_Ignition;
        public double m_Lambda1;
        public double m_Lambda2;
        public double m_ShortTermFuelTrim;
        public double m_LongTermFuelTrim;
        /// <summary>
        /// Whole-number channels such as this one are widened to double when read through GetValue,
        /// so callers see every channel as a double.
        /// </summary>
        public int m_FuelTrimIndex;
        public double m_CalculatedLoad; // In %
        public int m_DynamicInjectorFactor;
        public int m_FuelSytemState;
        public int m_NrOffErrors;
        public int m_TankVentilation;
        public double m_CommandedAFR;
        public double m_KnockTotal;
        public double m_CommandedIdlingRpm;
        public int m_NrOffMisfires;
        public int m_ExternalDevices;
        public int m_FlyMapDelta;
        public int m_SelectedGear;
        /// <summary>
        /// Each ...Used flag is followed by the axis positions of the same table. GetValue returns
        /// the axis values but none of these flags, so the flags are reachable only as fields.
        /// </summary>
        public bool m_FuelLambda1Used;
        public double m_LargeFuelXaxis;
        public double m_LargeFuelYaxis;
        public double m_FuelLambda1Xaxis;
        public double m_FuelLambda1Yaxis;
        public bool m_IgnCorrectionUsed;
        public double m_LargeIgnitionXaxis;
        public double m_LargeIgnitionYaxis;
        public double m_IgnCorrectionXaxis;
        public double m_IgnCorrectionYaxis;
        public bool m_IgnAirTempUsed;
        public double m_IgnAirTempXaxis;
        public double m_IgnAirTempYaxis;
        public bool m_FuelAfrUsed;
        public double m_FuelAfrXaxis;
        public double m_FuelAfrYaxis;
        public bool m_IdlingFuelUsed;
        public double m_IdlingFuelXaxis;
        public double m_IdlingFuelYaxis;
        //Last axis pos used in transient table
        public double m_TransThrottleDelta;
        public double m_TransMapDelta;
        public double m_TransThrottlePos;
        public double m_TransMapDuration;
        // Last used area maps in transient corr calculations
        public bool m_TransMapDeltaUsed;
        public bool m_TransMapCorrUsed;
        public bool m_TransMapDurationUsed;
        public bool m_TransThrottleDeltaUsed;
        public bool m_ThrottleResponseUsed;
        public double m_ThrottleResponseIdx;
        public double m_AccPedalPotmeter1;
        public double m_AccPedalPotmeter2;
        public double m_ThrottleFlyPotmeter1;
        public double m_ThrottleFlyPotmeter2;
        public double m_MapSensorVoltage;
        public double m_AirTempSensorVoltage;
        public double m_CoolantTempSensorVoltage;
        public double m_KnockRetardCil1;
        public double m_KnockRetardCil2;
        public double m_KnockRetardCil3;
        public double m_KnockRetardCil4;
        public double m_KnockSensorVoltage;
        public bool m_MainRelaisOn;
        public bool m_FuelPumpRelaisOn;
        public bool m_IgnitionOn;
        public bool m_Lamda1HeaterOn;
        public bool m_Lamda2HeaterOn;
        public bool m_CoolantFanOn;
        public double m_FakeMapVoltage;
        public double m_EcuCalcAFR;
        public double m_Tc08ChannelCJC;
        public double m_Tc08Channel01;
        public double m_Tc08Channel02;
        public double m_Tc08Channel03;
        public double m_Tc08Channel04;
        public double m_Tc08Channel05;
        public double m_Tc08Channel06;
        public double m_Tc08Channel07;
        public double m_Tc08Channel08;
        public double m_InjectorTime;
        public double m_CalcInjectorDutyCycle;
        public double m_IdlingIgnitionXaxis;
        public int m_NrOffMisfiresCil1;
        public int m_NrOffMisfiresCil2;
        public int m_NrOffMisfiresCil3;
        public int m_NrOffMisfiresCil4;
        public double m_ShortPulsWidthAdder;

        /// <summary>
        /// Each row creates its own Util instance, and in this class only GetTimeStamp uses it.
        /// </summary>
        Util m_Util = new Util();

        public double GetTimeStamp()
        {
            // Stays 0 when parsing fails, so a bad time stamp reads as time zero.
            double Time = 0;
            try
            {
                // The field is passed by ref together with '.' and ','. CleanupString may
                // therefore rewrite m_TimeStamp itself, and later calls then see the rewritten
                // text.
                m_Util.CleanupString(ref m_TimeStamp, new char[] { '.', ',' });
                Time = Convert.ToDouble(m_TimeStamp) / 1000;
            }
            catch (Exception excep)
            {
                // The exception is shown in a modal message box and then swallowed. A caller
                // therefore cannot tell a failed parse from a real time of zero.
                MessageBox.Show("ObdLogging: GetTimeStamp:" + excep, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
            return Time;
        }

        public double GetValue(int idx)
        {
            // The index is a fixed channel number. Each of 0 to 41 and 44 to 85 maps to exactly
            // one field, mostly in declaration order, so renumbering a case changes which field
            // every caller receives.
            switch (idx)
            {
                case 0:
                    return m_EngineRpm;
                case 1:
                    return m_BatteryVoltage;
                case 2:
                    return m_VehicleSpeed;
                case 3:
                    return m_CoolantTemp;
                case 4:
                    return m_AirTemp;
                case 5:
                    return m_Map;
                case 6:
                    return m_ThrottlePedalPosition;
                case 7:
                    return m_ThrottleFlyPosition;
                case 8:
                    return m_EgrSetpoint;
                case 9:
                    return m_EgrFeedback;
                case 10:
                    return m_Ignition;
                case 11:
                    return m_Lambda1;
                case 12:
                    return m_Lambda2;
                case 13:
                    return m_ShortTermFuelTrim;
                case 14:
                    return m_LongTermFuelTrim;
                case 15:
                    return m_FuelTrimIndex;
                case 16:
                    return m_CalculatedLoad;
                case 17:
                    return m_DynamicInjectorFactor;
                case 18:
                    return m_FuelSytemState;
                case 19:
                    return m_NrOffErrors;
                case 20:
                    return m_TankVentilation;
                case 21:
                    return m_CommandedAFR;
                case 22:
                    return m_KnockTotal;
                case 23:
                    return m_CommandedIdlingRpm;
                case 24:
                    return m_NrOffMisfires;
                case 25:
                    return m_ExternalDevices;
                case 26:
                    return m_FlyMapDelta;
                case 27:
                    return m_SelectedGear;
                case 28:
                    return m_LargeFuelXaxis;
                case 29:
                    return m_LargeFuelYaxis;
                case 30:
                    return m_FuelLambda1Xaxis;
                case 31:
                    return m_FuelLambda1Yaxis;
                case 32:
                    return m_LargeIgnitionXaxis;
                case 33:
                    return m_LargeIgnitionYaxis;
                case 34:
                    return m_IgnCorrectionXaxis;
                case 35:
                    return m_IgnCorrectionYaxis;
                case 36:
                    return m_IgnAirTempXaxis;
                case 37:
                    return m_IgnAirTempYaxis;
                case 38:
                    return m_FuelAfrXaxis;
                case 39:
                    return m_FuelAfrYaxis;
                case 40:
                    return m_IdlingFuelXaxis;
                case 41:
                    return m_IdlingFuelYaxis;
 
                // Indexes 42 and 43 have no case, so they drop to the default branch, which
                // asserts and returns 0.
                case 44:
                    return m_TransThrottleDelta;
                case 45:
                    return m_TransMapDelta;
                case 46:
                    return m_TransThrottlePos;
                case 47:
                    return m_TransMapDuration;
                case 48:
                    return m_ThrottleResponseIdx;
                case 49:
                    return m_AccPedalPotmeter1;
                case 50:
                    return m_AccPedalPotmeter2;
                case 51:
                    return m_ThrottleFlyPotmeter1;
                case 52:
                    return m_ThrottleFlyPotmeter2;
                case 53:
                    return m_MapSensorVoltage;
                case 54:
                    return m_AirTempSensorVoltage;
                case 55:
                    return m_CoolantTempSensorVoltage;
                case 56:
                    return m_KnockRetardCil1;
                case 57:
                    return m_KnockRetardCil2;
                case 58:
                    return m_KnockRetardCil3;
                case 59:
                    return m_KnockRetardCil4;
                case 60:
                    return m_KnockSensorVoltage;
                case 61:
                    // Boolean states become 1.0 for true and 0.0 for false, so relay, heater and
                    // fan flags read like any other numeric channel.
                    return Convert.ToDouble(m_MainRelaisOn);
                case 62:
                    return Convert.ToDouble(m_FuelPumpRelaisOn);
                case 63:
                    return Convert.ToDouble(m_IgnitionOn);
                case 64:
                    return Convert.ToDouble(m_Lamda1HeaterOn);
                case 65:
                    return Convert.ToDouble(m_Lamda2HeaterOn);
                case 66:
                    return Convert.ToDouble(m_CoolantFanOn);
                case 67:
                    return m_FakeMapVoltage;
                case 68:
                    return m_EcuCalcAFR;

                // Indexes 69 to 77 return the nine Tc08 fields, with the CJC value first and
                // channels 01 to 08 after it.
                case 69:
                    return m_Tc08ChannelCJC;
                case 70:
                    return m_Tc08Channel01;
                case 71:
                    return m_Tc08Channel02;
                case 72:
                    return m_Tc08Channel03;
                case 73:
                    return m_Tc08Channel04;
                case 74:
                    return m_Tc08Channel05;
                case 75:
                    return m_Tc08Channel06;
                case 76:
                    return m_Tc08Channel07;
                case 77:
                    return m_Tc08Channel08;


                // Indexes 78 to 85 return the injector, idling ignition, per-cylinder misfire and
                // short pulse adder fields, declared last in the class.
                case 78:
                    return m_InjectorTime;
                case 79:
                    return m_CalcInjectorDutyCycle;

                case 80:
                    return m_IdlingIgnitionXaxis;
                case 81:
                    return m_NrOffMisfiresCil1;
                case 82:
                    return m_NrOffMisfiresCil2;
                case 83:
                    return m_NrOffMisfiresCil3;
                case 84:
                    return m_NrOffMisfiresCil4;
                case 85:
                    return m_ShortPulsWidthAdder;


                default:
                    // Debug.Assert(false) stops a debug build on any unknown index, such as 42,
                    // 43, a negative value or anything above 85. In a release build the assert is
                    // compiled out and the method simply returns 0.
                    Debug.Assert(false);
                    return 0;
            }
        }
    }
}
