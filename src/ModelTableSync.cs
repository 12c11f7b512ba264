/*
 * Moves calibration tables between the Model and the ECU over m_ObdPort and tracks how far each
 * transfer has got. The Get...FromEcu methods clear a group of tables, issue one read per table
 * and return how many log queue entries the replies will add, while the Check...Processed methods
 * test the same groups for TS_FILLED. For writing, RAM cells that differ from their flash table
 * are labelled not written, WriteAllLabeledCellsToEcu sends those cells and marks them busy, and
 * PromoteAllCellsWriteState moves cells between write states. Sector requests, a byte check
 * against m_BinReader and the main cycle loop complete the model worker, and every method with a
 * try block reports exceptions in a message box and returns 0 or false.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace PeldaRo
{
    internal partial class Model
    {
        #region model get/set

        /// <summary>
        /// Clears the RAM tables and then asks the ECU for each one in turn;
        /// CheckRamTablesAreProcessed later tests the same tables for TS_FILLED. The return value
        /// is the number of new log queue entries that the requests account for, or 0 if any step
        /// threw.
        /// </summary>
        private int GetRamTablesFromEcu()
        {
            // Each table adds its row count plus one, so a table with 16 rows adds 17, and the sum
            // over all requested tables is returned.
            int NrNewObdLogQueueEntries = 0;
            try
            {
                // delete ram tables but keep cell state
                ResetRamTables();


                // Requests go out in the order of this list, one table per call; the list holds 20
                // RAM tables, including the error-history table that has no flash counterpart.
                m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_FUEL_AFR_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_FUEL_AFR_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IDLE_RPM_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IDLE_RPM_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IDLE_FUEL_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IDLE_FUEL_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_THROTTLE_SPEED_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_THROTTLE_SPEED_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_RAM].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_RAM].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_RAM].m_NrRows + 1);
                
                // The short pulse adder table is requested only when the ECU table configuration
                // number is 0x05 or higher; below that it is skipped and adds nothing to the
                // count. The same threshold guards this table in each table list in this class, so
                // the read, the fill check, the labelling and the write cover the same set.
                if( m_EcuTableConfigNr >= 0x05 )
                {
                    m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_RAM].GetTableFromEcu(ref m_ObdPort);
                    NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_RAM].m_NrRows + 1);
                }

            }
            catch (Exception Ex)
            {
                // On any exception the count is reset to 0 even when some tables were already
                // requested, so the value returned describes no entries at all.
                m_CtrlMainForm.MessageBoxWrapper("Model: ResetObdLogQueue " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                NrNewObdLogQueueEntries = 0;
            }

            // With non-negative row counts each table adds at least 1, so a result of 0 comes only
            // from the exception path.
            return NrNewObdLogQueueEntries;
        }

        /// <summary>
        /// Same pattern as the RAM read, applied to the flash tables. The flash list has no
        /// error-history table, so it requests 19 tables, or 20 when the configuration number is
        /// 0x05 or higher, against 20 or 21 for RAM.
        /// </summary>
        private int GetFlashTablesFromEcu()
        {
            int NrNewObdLogQueueEntries = 0;
            try
            {
                // delete flash tables but keep cell state
                ResetFlashTables();


                m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_FUEL_AFR_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_FUEL_AFR_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IDLE_RPM_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IDLE_RPM_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IDLE_FUEL_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IDLE_FUEL_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_THROTTLE_SPEED_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_THROTTLE_SPEED_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_FLASH].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_FLASH].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_FLASH].m_NrRows + 1);
                
                // Uses the same configuration threshold as the RAM read, which keeps the RAM and
                // flash sets paired for LabelDiffBetweenRamAndFlashForWriting.
                if( m_EcuTableConfigNr >= 0x05 )
                {
                    m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_FLASH].GetTableFromEcu(ref m_ObdPort);
                    NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_FLASH].m_NrRows + 1);
                }

            }
            catch (Exception Ex)
            {
                // A failure shows the exception text and returns 0 entries, whatever number of
                // tables had been requested before it.
                m_CtrlMainForm.MessageBoxWrapper("Model: GetFlashTablesFromEcu " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                NrNewObdLogQueueEntries = 0;
            }

            return NrNewObdLogQueueEntries;
        }

        /// <summary>
        /// Reads the internal logging group: the sample count table first, then the three slot
        /// tables, after resetting them. Returns the sum of rows plus one per table, or 0 on
        /// failure; CheckInternalLoggingTablesProcessed tests the same four tables.
        /// </summary>
        private int GetInternalLoggingTablesFromEcu()
        {
            int NrNewObdLogQueueEntries = 0;
            try
            {
                ResetInternalLoggingTables();

                m_TableArray[(int)TableId.TT_INTERNAL_SAMPLES_COUNT].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_INTERNAL_SAMPLES_COUNT].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_INTERNAL_SLOT_1].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_INTERNAL_SLOT_1].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_INTERNAL_SLOT_2].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_INTERNAL_SLOT_2].m_NrRows + 1);

                m_TableArray[(int)TableId.TT_INTERNAL_SLOT_3].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_INTERNAL_SLOT_3].m_NrRows + 1);
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetInternalLoggingTablesFromEcu " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                NrNewObdLogQueueEntries = 0;
            }
            return NrNewObdLogQueueEntries;
        }     

        /// <summary>
        /// Single-table form of the same read for the internal power measurement table; the result
        /// is that table's rows plus one, for example 9 for an 8-row table, or 0 on failure.
        /// </summary>
        private int GetInternalPowerMeasurementTablesFromEcu()
        {
            int NrNewObdLogQueueEntries = 0;
            try
            {
                ResetInternalPowerMeasurementTables();

                m_TableArray[(int)TableId.TT_INTERNAL_POWER_MEASUREMENT].GetTableFromEcu(ref m_ObdPort);
                NrNewObdLogQueueEntries += (m_TableArray[(int)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_NrRows + 1);
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetInternalPowerMeasurementTablesFromEcu " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                NrNewObdLogQueueEntries = 0;
            }
            return NrNewObdLogQueueEntries;
        }

        #endregion

        #region model worker

        #region get from ecu procesing
        // functions which render correct state of ecu modified measurements
        // partial procesing because of ecu response communication with comm object

        private bool CheckRamTablesAreProcessed()
        {
            // Starts true and is cleared by any table that is not TS_FILLED; every check runs even
            // after one fails, so the result is the AND of all table states.
            bool GotTablesFromEcu = true;
            try
            {
                // This list matches GetRamTablesFromEcu table for table, including the
                // error-history table, so true means every requested RAM table has reached
                // TS_FILLED.
                if (m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_FUEL_AFR_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IDLE_RPM_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IDLE_FUEL_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_THROTTLE_SPEED_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_ERROR_HISTORY_EXTREMES_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;                
                if (m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                // Checked only under the same configuration threshold that decides whether the
                // table was requested at all.
                if( m_EcuTableConfigNr >= 0x05 )
                    if (m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_RAM].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetInternalPowerMeasurementTablesFromEcu " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                GotTablesFromEcu = false;
            }
            return GotTablesFromEcu;
        }

        /// <summary>
        /// Flash counterpart of the RAM check: tests the 19 flash tables read by
        /// GetFlashTablesFromEcu plus the short pulse adder under the same threshold, and returns
        /// false if any is not TS_FILLED or if the check throws.
        /// </summary>
        private bool CheckFlashTablesAreProcessed()
        {
            bool GotTablesFromEcu = true;
            try
            {
                if (m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_FUEL_AFR_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IDLE_RPM_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IDLE_FUEL_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_THROTTLE_SPEED_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_GENERIC_PARAMETERS_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if (m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                if( m_EcuTableConfigNr >= 0x05 )
                {
                    if (m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_FLASH].GetTableState() != DataTable.TableState.TS_FILLED) GotTablesFromEcu = false;
                }
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: CheckFlashTablesAreProcessed " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                GotTablesFromEcu = false;
            }
            return GotTablesFromEcu;
        }

        /// <summary>
        /// Public poll for the group read by GetInternalLoggingTablesFromEcu; true only when the
        /// sample count table and all three slots are TS_FILLED.
        /// </summary>
        public bool CheckInternalLoggingTablesProcessed()
        {
            bool LoggingFinished = true;
            try
            {
                if (m_TableArray[(int)TableId.TT_INTERNAL_SAMPLES_COUNT].GetTableState() != DataTable.TableState.TS_FILLED) LoggingFinished = false;
                if (m_TableArray[(int)TableId.TT_INTERNAL_SLOT_1].GetTableState() != DataTable.TableState.TS_FILLED) LoggingFinished = false;
                if (m_TableArray[(int)TableId.TT_INTERNAL_SLOT_2].GetTableState() != DataTable.TableState.TS_FILLED) LoggingFinished = false;
                if (m_TableArray[(int)TableId.TT_INTERNAL_SLOT_3].GetTableState() != DataTable.TableState.TS_FILLED) LoggingFinished = false;
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: CheckInternalLoggingTablesProcessed " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                LoggingFinished = false;
            }
            return LoggingFinished;
        }

        /// <summary>
        /// Turns a filled internal power measurement into a new entry of m_PowerTableArray. Returns
        /// true once a filled table has been handled, whether or not it was kept, and false while
        /// it is not yet filled or if an exception occurs. ActivateWarning only decides whether an
        /// all-zero measurement is reported to the user.
        /// </summary>
        public bool CheckInternalPowerMeasurementTableProcessed(bool ActivateWarning)
        {
            // Starts false, so both the not-yet-filled case and the exception path report
            // unfinished.
            bool PowerMeasurementFinished = false;
            try
            {
                // Nothing is done until the table state is TS_FILLED, so the method can be polled
                // repeatedly without side effects.
                if (m_TableArray[(int)TableId.TT_INTERNAL_POWER_MEASUREMENT].GetTableState() == DataTable.TableState.TS_FILLED)
                {
                    bool AddToPowerTableArray = false;

                    // copy header of power table
                    byte[] TableHeader = m_TableArray[(int)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_TableHeader;
                    // Header and dimensions are taken from the received table, so the copy has
                    // whatever size the ECU table has.
                    int NrRows = m_TableArray[(int)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_NrRows;
                    int NrCols = m_TableArray[(int)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_NrCols;
                    // The new table id is the current list length, so ids run 0, 1, 2 in arrival
                    // order; with two stored tables the next one gets id 2.
                    int NextPowerMeasurementId = m_PowerTableArray.Count;
                    // The copy is an 8-bit table with a 0 to 255 range that is excluded from
                    // checksum use; its cells are filled one by one in the loop below.
                    DataTable NewPowerTable = new DataTable(NextPowerMeasurementId, TableHeader, NrCols, NrRows, Util.DataSize.TDS_08_BITS, 0, 255, DataTable.TableChecksumType.TT_DO_NOT_USE_FOR_CHECKSUM);

                    // copy values to new  power table
                    for (int r = 0; r < NrRows; r++)
                    {
                        for (int c = 0; c < NrCols; c++)
                        {
                            NewPowerTable.m_TableData[r, c] = m_TableArray[(int)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_TableData[r, c];
                            // Any nonzero cell marks the measurement as holding data; a table of
                            // only zeros counts as no measurement.
                            if( NewPowerTable.m_TableData[r, c] != 0)
                                AddToPowerTableArray = true;
                        }
                    }

                    // Only measurements with data are kept, so an all-zero run never adds an entry
                    // to m_PowerTableArray.
                    if (AddToPowerTableArray)
                    {
                        // add just arrived power table
                        m_PowerTableArray.Add(NewPowerTable);
                        // m_MeasurementsProcessed is cleared whenever an entry is added here, and
                        // only then.
                        m_MeasurementsProcessed = false;
                        // The new entry is marked TS_FILLED, the same state the source table had
                        // when it was copied.
                        m_PowerTableArray[(m_PowerTableArray.Count - 1)].m_TableState = DataTable.TableState.TS_FILLED;
                    }
                    else if (ActivateWarning)
                    {
                        // The warning for an all-zero measurement appears only when the caller
                        // asks for it; without it the zero result is dropped silently but the call
                        // still reports finished.
                        m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogNoPowerMeasurement, m_Str.MsgTitleWarning, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    }

                    // process power measurement only
                    m_TableArray[(int)TableId.TT_INTERNAL_POWER_MEASUREMENT].m_TableState = DataTable.TableState.TS_EMPTY;
                    // Because the source table was set back to TS_EMPTY just above, the next call
                    // returns false until new data fills it, so the same measurement is not added
                    // twice.
                    PowerMeasurementFinished = true;

                }
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: CheckInternalPowerMeasurementTableProcessed " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                PowerMeasurementFinished = false;
            }
            return PowerMeasurementFinished;
        }

        #endregion

        #region cell writing
        // functions to label cells to write to ecu

        public void MakeFlashTablesEqualToRamTables()
        {
            // Useful when you want to create a copy of the ram tables to the flash tables
            for (TableId Id = TableId.TT_FIRST; Id <= TableId.TT_INTERNAL_POWER_MEASUREMENT; Id++)
            {
                // tables which are not used
                if (m_TableArray[(int)Id] != null)
                {
                    // RAM -> do nothing
                    // FLASH
                    if (m_TableArray[(int)Id].m_TableType == DataTable.TableChecksumType.TT_CHECKSUM_TABLE_FLASH)
                        m_TableArray[(int)Id].FillTableFromTable(m_TableArray[(int)Id + 1].m_TableData);
                }
            }

            // The loop above copies into every flash-checksum table the data of the table at the
            // next id, which is taken as its RAM source, and skips ids with no table. After that
            // copy every entry of the long-term fuel trim array is set to 32768.
            for (int i = 0; i < m_FuelTrimLongTermArray.Length; i++)
                m_FuelTrimLongTermArray[i] = 32768;

        }

        /// <summary>
        /// Moves every cell of the writable RAM tables that is in state From to state To and leaves
        /// other cells alone; passing WTE_BUSY_WRITING_TO_ECU and WTE_NOT_WRITTEN_TO_ECU, for
        /// example, would make busy cells eligible for WriteAllLabeledCellsToEcu again. The
        /// error-history table is not in this list. Returns false if any step throws.
        /// </summary>
        private bool PromoteAllCellsWriteState(DataTable.CellWriteState From, DataTable.CellWriteState To)
        {
            bool Result = true;
            try
            {
                // Each table is handed to PromoteTable by ref, and only its cell write states are
                // edited.
                PromoteTable(ref m_TableArray[(int)TableId.TT_FUEL_LAMBDA_1_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_AFR_COOLANT_TEMP_CORR_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_IGNITION_CORRECTION_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_IGN_CTRL_IDLE_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_IGN_MAP_AIRTEMP_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_FUEL_AFR_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_IDLE_RPM_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_IDLE_FUEL_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_THROTTLE_SPEED_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_IGN_BASE_IDLE_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_AFR_AIR_TEMP_CORR_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DELTA_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_TRANSIENT_THROTTLE_POS_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_TRANSIENT_MAP_DURATION_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_INJECTOR_DEAD_TIME_RAM], From, To);
                PromoteTable(ref m_TableArray[(int)TableId.TT_WARMUP_CORRECTION_RAM], From, To);
                if( m_EcuTableConfigNr >= 0x05 )
                    PromoteTable(ref m_TableArray[(int)TableId.TT_SHORT_PULS_ADDER_RAM], From, To);
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: PromoteToWrittenToEcu " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                Result = false;
            }
            return Result;
        }

        /// <summary>
        /// Scans every cell and replaces state From with To, so a second call with the same pair
        /// changes nothing more, and From equal to To changes no cell. Returns false only if the
        /// scan throws.
        /// </summary>
        private bool PromoteTable(ref DataTable aTable, DataTable.CellWriteState From, DataTable.CellWriteState To)
        {
            bool Result = true;
            try
            {
                for (int r = 0; r < aTable.m_NrRows; r++)
                {
                    for (int c = 0; c < aTable.m_NrCols; c++)
                    {
                        if (aTable.m_CellWriteState[r, c] == From)
                        {
                            aTable.m_CellWriteState[r, c] = To;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: PromoteTable " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                Result = false;
            }
            return Result;
        }

        /// <summary>
        /// Labels each RAM cell that differs from the same cell of its flash table and returns the
        /// total labelled over all pairs. Matching cells keep their current state. The first pair
        /// assigns the total and later pairs add to it; there are 19 pairs, plus the short pulse
        /// adder when the configuration allows it.
        /// </summary>
        private int LabelDiffBetweenRamAndFlashForWriting()
        {
            // FalshRam tables are often also other than empty. Because they can have Ram values as well (symbol of merging..)
            // this function will label deviations between simelar RamTables and FlashRamTables once, since it makes no sense to overwrite writing
            // a label. label remains until writing is succesful

            int CellsLabeled = 0;

            try
            {

                // FUEL_LAMBDA_1
                CellsLabeled = LabelDiffCellsForWritingWorker((byte)TableId.TT_FUEL_LAMBDA_1_FLASH, (byte)TableId.TT_FUEL_LAMBDA_1_RAM);

                // AFR_COOLANT_TEMP_CORR
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_AFR_COOLANT_TEMP_CORR_FLASH, (byte)TableId.TT_AFR_COOLANT_TEMP_CORR_RAM);

                // IGNITION_CORRECTION
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_IGNITION_CORRECTION_FLASH, (byte)TableId.TT_IGNITION_CORRECTION_RAM);

                //IGN_CTRL_IDLE
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_IGN_CTRL_IDLE_FLASH, (byte)TableId.TT_IGN_CTRL_IDLE_RAM);

                // IGN_MAP_AIRTEMP
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_IGN_MAP_AIRTEMP_FLASH, (byte)TableId.TT_IGN_MAP_AIRTEMP_RAM);

                // FUEL_AFR
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_FUEL_AFR_FLASH, (byte)TableId.TT_FUEL_AFR_RAM);

                // IDLE_RPM
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_IDLE_RPM_FLASH, (byte)TableId.TT_IDLE_RPM_RAM);

                // IDLE_FUEL
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_IDLE_FUEL_FLASH, (byte)TableId.TT_IDLE_FUEL_RAM);

                // THROTTLE_SPEED
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_THROTTLE_SPEED_FLASH, (byte)TableId.TT_THROTTLE_SPEED_RAM);

                // GENERIC_PARAMETERS
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_GENERIC_PARAMETERS_FLASH, (byte)TableId.TT_GENERIC_PARAMETERS_RAM);

                // IGN_BASE_IDLE
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_IGN_BASE_IDLE_FLASH, (byte)TableId.TT_IGN_BASE_IDLE_RAM);

                // AFR_AIR_TEMP_CORR
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_AFR_AIR_TEMP_CORR_FLASH, (byte)TableId.TT_AFR_AIR_TEMP_CORR_RAM);

                // TRANSIENT_THROTTLE_DELTA
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_TRANSIENT_THROTTLE_DELTA_FLASH, (byte)TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM);

                // TRANSIENT_MAP_DELTA
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_TRANSIENT_MAP_DELTA_FLASH, (byte)TableId.TT_TRANSIENT_MAP_DELTA_RAM);

                // TRANSIENT_THROTTLE_POS
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_TRANSIENT_THROTTLE_POS_FLASH, (byte)TableId.TT_TRANSIENT_THROTTLE_POS_RAM);

                // TRANSIENT_MAP_DURATION
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_TRANSIENT_MAP_DURATION_FLASH, (byte)TableId.TT_TRANSIENT_MAP_DURATION_RAM);

                // THROTTLE_PEDAL_RESPONSE
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_THROTTLE_PEDAL_RESPONSE_FLASH, (byte)TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM);

                // INJECTOR_DEAD_TIME
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_INJECTOR_DEAD_TIME_FLASH, (byte)TableId.TT_INJECTOR_DEAD_TIME_RAM);

                // WARMUP_CORRECTION
                CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_WARMUP_CORRECTION_FLASH, (byte)TableId.TT_WARMUP_CORRECTION_RAM);

                // The short pulse adder pair is compared only on configuration 0x05 and up,
                // matching the reads that fill both of its tables.
                if( m_EcuTableConfigNr >= 0x05 )
                    // SHORT_PULS_ADDER
                    CellsLabeled += LabelDiffCellsForWritingWorker((byte)TableId.TT_SHORT_PULS_ADDER_FLASH, (byte)TableId.TT_SHORT_PULS_ADDER_RAM);
            }
            catch (Exception Ex)
            {
                // If any pair throws, the whole total is reported as 0, although labels already
                // set on earlier pairs remain.
                m_CtrlMainForm.MessageBoxWrapper("Model: LabelDiffBetweenRamAndFlashForWriting " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                CellsLabeled = 0;
            }

            return CellsLabeled;
        }

        /// <summary>
        /// Compares the two tables cell by cell and marks each differing RAM cell
        /// WTE_NOT_WRITTEN_TO_ECU, even if it was busy before. Example: RAM holds 12 and flash
        /// holds 10 at row 2, column 3, so that cell is labelled and the count rises by 1; equal
        /// cells keep whatever state they had.
        /// </summary>
        private int LabelDiffCellsForWritingWorker(byte aFlashTableId, byte aRamTableId)
        {
            int CellsLabeled = 0;
            try
            {
                // Rows and columns come from the flash table, so the RAM table must be at least as
                // large in both directions.
                for (int r = 0; r < m_TableArray[aFlashTableId].m_NrRows; r++)
                {
                    for (int c = 0; c < m_TableArray[aFlashTableId].m_NrCols; c++)
                    {
                        if (m_TableArray[aFlashTableId].m_TableData[r, c] != m_TableArray[aRamTableId].m_TableData[r, c])
                        {
                            m_TableArray[aRamTableId].m_CellWriteState[r, c] = DataTable.CellWriteState.WTE_NOT_WRITTEN_TO_ECU;
                            CellsLabeled++;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: LabelDiffCellsForWritingWorker " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                // On an exception the count returned is 0, but cells labelled before the failure
                // keep their new state.
                CellsLabeled = 0;
            }
            return CellsLabeled;
        }

        /// <summary>
        /// Sends every RAM cell labelled WTE_NOT_WRITTEN_TO_ECU in the writable table set and
        /// returns how many writes were issued. The set and threshold match
        /// LabelDiffBetweenRamAndFlashForWriting, so each labelled difference is covered. Returns 0
        /// if any table throws, although writes issued before the failure are not undone here.
        /// </summary>
        private int WriteAllLabeledCellsToEcu()
        {
            int CellsLabaled = 0;
            try
            {
                // The first table assigns the total and every later one adds to it.
                CellsLabaled = WriteLabeledTableCellsToEcuWorker(TableId.TT_FUEL_LAMBDA_1_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_AFR_COOLANT_TEMP_CORR_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_IGNITION_CORRECTION_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_IGN_CTRL_IDLE_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_IGN_MAP_AIRTEMP_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_FUEL_AFR_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_IDLE_RPM_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_IDLE_FUEL_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_THROTTLE_SPEED_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_GENERIC_PARAMETERS_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_IGN_BASE_IDLE_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_AFR_AIR_TEMP_CORR_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_TRANSIENT_THROTTLE_DELTA_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_TRANSIENT_MAP_DELTA_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_TRANSIENT_THROTTLE_POS_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_TRANSIENT_MAP_DURATION_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_THROTTLE_PEDAL_RESPONSE_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_INJECTOR_DEAD_TIME_RAM);
                CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_WARMUP_CORRECTION_RAM);
                if( m_EcuTableConfigNr >= 0x05 ) CellsLabaled += WriteLabeledTableCellsToEcuWorker(TableId.TT_SHORT_PULS_ADDER_RAM);
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: WriteAllLabeledCellsToEcu " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                CellsLabaled = 0;
            }
            return CellsLabaled;
        }

        /// <summary>
        /// Issues one WriteByteToEcu per not-written cell and moves that cell to
        /// WTE_BUSY_WRITING_TO_ECU, so a second call sends nothing for it unless its state is set
        /// back, for example by PromoteAllCellsWriteState. Three labelled cells give three writes
        /// and a return of 3.
        /// </summary>
        private int WriteLabeledTableCellsToEcuWorker(TableId aRamTableId)
        {
            int CellsWrittenToEcu = 0;

            try
            {
                for (int r = 0; r < m_TableArray[(byte)aRamTableId].m_NrRows; r++)
                {
                    for (int c = 0; c < m_TableArray[(byte)aRamTableId].m_NrCols; c++)
                    {
                        if (m_TableArray[(byte)aRamTableId].m_CellWriteState[r, c] == DataTable.CellWriteState.WTE_NOT_WRITTEN_TO_ECU)
                        {
                            m_TableArray[(byte)aRamTableId].WriteByteToEcu(ref m_ObdPort, r, c);
                            // The state changes only after the write call returns, so if
                            // WriteByteToEcu throws, the cell stays not written and the scan stops
                            // at that cell.
                            m_TableArray[(byte)aRamTableId].m_CellWriteState[r, c] = DataTable.CellWriteState.WTE_BUSY_WRITING_TO_ECU;
                            CellsWrittenToEcu++;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: WriteAllModifiedCellsToEcuWorker " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                CellsWrittenToEcu = 0;
            }

            return CellsWrittenToEcu;
        }

        #endregion
        #region sector read / write

        /// <summary>
        /// Requests a memory block in chunks of NrOfBytesAtOnce bytes and returns the number of
        /// chunk requests as new log queue entries, or 0 if sending failed. Example: StartAddress
        /// 0x1000, Size 64 and 32 bytes at once give two commands, 50160000100020 and
        /// 50160000102020.
        /// </summary>
        private int RequestSectorFromEcu(uint StartAddress, ushort Size, ushort NrOfBytesAtOnce)
        {
            // Size must be a whole multiple of the chunk size; in a release build this is not
            // checked and any remaining bytes are never requested, so Size 70 with 32 at once
            // requests only 64.
            Debug.Assert(Size % NrOfBytesAtOnce == 0);
            // A chunk size of 0 makes this division throw before the try block, so that exception
            // reaches the caller rather than the message box.
            int NrNewObdLogQueueEntries = (Size / NrOfBytesAtOnce);
            try
            {
                for (int i = 0; i < NrNewObdLogQueueEntries; i++)
                {
                    string ObdCommand = "5016";
                    // The offset is computed as a long, so the address does not wrap before it is
                    // formatted.
                    long offset = StartAddress + (i * NrOfBytesAtOnce);
                    // The address is written as eight uppercase hex digits, zero padded, so 0x1020
                    // becomes 00001020.
                    string AddressString = offset.ToString("X8");
                    // The chunk size is written with at least two hex digits; a value above 255
                    // would print three and lengthen the command.
                    string NrOfBytesAtOnceString = NrOfBytesAtOnce.ToString("X2");
                    string FullString = ObdCommand + AddressString + NrOfBytesAtOnceString;
                    // Each chunk goes out as its own command, checked with the mode/PID checksum
                    // method.
                    m_ObdPort.WriteCommandToEcu(FullString, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM);
                }
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: RequestSectorFromEcu " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                NrNewObdLogQueueEntries = 0;
            }
            return NrNewObdLogQueueEntries;
        }

        /// <summary>
        /// Compares one received chunk with the same number of bytes from the file behind
        /// m_BinReader, starting at StartPosition. The reply's data begins at index 2, so ObdAnswer
        /// must hold at least NrOfBytesAtOnce plus 2 bytes. Returns true when there is no reader,
        /// since nothing is compared then, or when every byte matches.
        /// </summary>
        private bool CheckSectorOutput(byte[] ObdAnswer, ushort StartPosition, ushort NrOfBytesAtOnce)
        {
            bool SectorSucces = true;

            try
            {
                if (m_BinReader != null)
                {
                    m_BinReader.BaseStream.Position = StartPosition;
                    // If the file ends early, ReadBytes returns fewer bytes, the indexing below
                    // throws, and the catch turns that into false.
                    byte[] Data = m_BinReader.ReadBytes(NrOfBytesAtOnce);
                    for (int i = 0; i < NrOfBytesAtOnce; i++)
                    {
                        // The first two reply bytes are skipped, so reply byte i+2 is paired with
                        // file byte i.
                        if (ObdAnswer[i + 2] != Data[i])
                        {
                            // The reported address is the file position of the first differing
                            // byte, printed after a fixed 0xFF prefix; StartPosition 0x0200 with i
                            // equal to 5 shows 0xFF0205.
                            int Address = StartPosition + i;
                            m_CtrlMainForm.MessageBoxWrapper("Data in sector: 0xFF" + Address.ToString("X4") + " komt niet overeen met de data in de file, probeer het nog een keer", m_Str.MsgTitleError, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            SectorSucces = false;
                            // Only the first mismatch is reported, so the user sees at most one
                            // message per chunk.
                            break;
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: CheckSectorOutput " + Ex.ToString(), "Exception", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                SectorSucces = false;
            }
            return SectorSucces;
        }

        #endregion

        #region mode setup & state machine

        /// <summary>
        /// Stores the mode that GetModelMode returns; nothing else changes here.
        /// </summary>
        public void SetModelMode(MODEL_MODE aModelMode)
        {
            m_ModelMode = aModelMode;
        }

        public MODEL_MODE GetModelMode()
        {
            return m_ModelMode;
        }

        /// <summary>
        /// Runs the model worker in an endless loop on whichever thread calls this method and
        /// leaves it only when the application is closing.
        /// </summary>
        private void MainCycleStateMachine()
        {
            while (true)
            {
                MainCycleStateMachineWorker();
                
                // The 1 ms sleep yields the CPU between cycles; because the worker runs before the
                // closing flag is read, at least one cycle always runs.
                Thread.Sleep(1);
                // On close, the OBD comm thread and the TC08 thread are told to stop before the
                // loop exits, and nothing else runs in this method after the break.
                if (m_AppIsClosing)
                {
                    m_ObdPort.StopObdCommThread();
                    m_PicoTech.StopTC08Thread();
                    break;
                }
            }
        }

        #endregion

        #endregion
    }
}
