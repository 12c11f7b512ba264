/*
 * Lists the numeric identifiers of the tables the model knows, nested inside the partial Model
 * class. Most tables come as a pair: an odd FLASH value followed by the next even RAM value. The
 * two copies of one table therefore always differ by exactly one, as with 1 and 2 or 41 and 42.
 */
using System.Drawing.Printing;
using System.Windows.Forms;

using System.Xml.Serialization;

namespace PeldaRo
{
    partial class Model
    {
        // Table types that exist.
        public enum TableId {
            /// <summary>
            /// TT_FIRST and TT_LAST bound the identifier range at 0 and 249. Neither of them names
            /// a table of its own.
            /// </summary>
            TT_FIRST = 0,
            TT_FUEL_LAMBDA_1_FLASH = 1,
            TT_FUEL_LAMBDA_1_RAM = 2,
            TT_AFR_COOLANT_TEMP_CORR_FLASH = 3,
            TT_AFR_COOLANT_TEMP_CORR_RAM = 4,
            TT_IGNITION_CORRECTION_FLASH = 5,
            TT_IGNITION_CORRECTION_RAM = 6,
            TT_IGN_CTRL_IDLE_FLASH = 7,
            TT_IGN_CTRL_IDLE_RAM = 8,
            TT_IGN_MAP_AIRTEMP_FLASH = 9,
            TT_IGN_MAP_AIRTEMP_RAM = 10,
            TT_FUEL_AFR_FLASH = 11,
            TT_FUEL_AFR_RAM = 12,
            TT_IDLE_RPM_FLASH = 13,
            TT_IDLE_RPM_RAM = 14,
            TT_IDLE_FUEL_FLASH = 15,
            TT_IDLE_FUEL_RAM = 16,
            TT_THROTTLE_SPEED_FLASH = 17,
            TT_THROTTLE_SPEED_RAM = 18,
            /// <summary>
            /// No member has the value 19, and this RAM entry has no FLASH partner. From here on
            /// the pairs are shifted, so FLASH values are odd and RAM values even again only from
            /// 21 upward.
            /// </summary>
            TT_ERROR_HISTORY_EXTREMES_RAM = 20,
            TT_GENERIC_PARAMETERS_FLASH = 21,
            TT_GENERIC_PARAMETERS_RAM = 22,
            TT_IGN_BASE_IDLE_FLASH = 23,
            TT_IGN_BASE_IDLE_RAM = 24,
            TT_AFR_AIR_TEMP_CORR_FLASH = 25,
            TT_AFR_AIR_TEMP_CORR_RAM = 26,
            TT_TRANSIENT_THROTTLE_DELTA_FLASH = 27,
            TT_TRANSIENT_THROTTLE_DELTA_RAM = 28,
            TT_TRANSIENT_MAP_DELTA_FLASH = 29,
            TT_TRANSIENT_MAP_DELTA_RAM = 30,
            TT_TRANSIENT_THROTTLE_POS_FLASH = 31,
            TT_TRANSIENT_THROTTLE_POS_RAM = 32,
            TT_TRANSIENT_MAP_DURATION_FLASH = 33,
            TT_TRANSIENT_MAP_DURATION_RAM = 34,
            TT_THROTTLE_PEDAL_RESPONSE_FLASH = 35,
            TT_THROTTLE_PEDAL_RESPONSE_RAM = 36,
            TT_INJECTOR_DEAD_TIME_FLASH = 37,
            TT_INJECTOR_DEAD_TIME_RAM = 38,
            TT_WARMUP_CORRECTION_FLASH = 39,
            TT_WARMUP_CORRECTION_RAM = 40,
            TT_SHORT_PULS_ADDER_FLASH = 41,
            TT_SHORT_PULS_ADDER_RAM = 42,
            /// <summary>
            /// Values from 240 upward form a separate block named INTERNAL, well apart from the
            /// table pairs that end at 42.
            /// </summary>
            TT_INTERNAL_SAMPLES_COUNT = 240,
            TT_INTERNAL_SLOT_1 = 241,
            TT_INTERNAL_SLOT_2 = 242,
            TT_INTERNAL_SLOT_3 = 243,
            TT_INTERNAL_POWER_MEASUREMENT = 248,
            TT_LAST = 249
        };
    }
}
