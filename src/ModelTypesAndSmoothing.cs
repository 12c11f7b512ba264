/*
 * Declares the Model's command, state and mode enumerations and small holder classes, and
 * implements table post-processing and command queuing. SmoothenTable runs an iterative
 * neighbour-averaging filter over a filled DataTable, using CountAndSummAdjacentCells for
 * four-neighbour sums, and writes back only the cells whose rounded value changed.
 * AutofillNotLearnedCells walks the internal sample-count table and, for each cell with too few
 * samples, estimates a value from learned cells of the lambda RAM table through Interpolate and
 * Extrapolate, which both read cells through GetCellContentIfLearned. The public request methods
 * wrap a CycleCommand and enqueue it on m_CycleCommand; a power-measurement request also rearms
 * the one-time clear prompt.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Windows.Forms;

namespace PeldaRo
{
    partial class Model
    {

        #region INNER CLASSES

        #region CycleCommand
        /// <summary>
        /// A queued request: the command to run plus, for custom OBD requests, the command text.
        /// The request methods below fill only m_Command, so for them m_CustomObdCommand stays
        /// null.
        /// </summary>
        class CycleCommand
        {
            public enum CYCLE_COMMAND
            {
                CC_SYNC_ECU_INTO_PC,
                CC_SYNC_PC_INTO_ECU,
                CC_PROCESS_MEASUREMENTS_CLOSED_LOOP,
                CC_SEND_CUSTOM_COMMAND,
                CC_FLASH_RAM_TABLES,
                CC_INTERNAL_LOGGING_OFF,
                CC_INTERNAL_LOGGING_CLOSED_LOOP_LOCKED,
                CC_GET_POWER_MEASUREMENT_DATA_FROM_ECU,
                CC_INTERNAL_LOGGING_POWER_MEASUREMENT,
                CC_INTERNAL_LOGGING_IGNITION_AND_KNOCK,
                CC_ENABLE_FAST_OBD_LOGGING,
                CC_START_SLOW_OBD_LOGGING,
                CC_STOP_SLOW_OBD_LOGGING,
                CC_FLASH_NEW_VIN_SECTOR,
                CC_UPLOAD_AND_RUN_PROGRAM_IN_RAM,
                CC_GET_ERROR_CODES_FROM_ECU,
                CC_ACTIVATE_TECH2_LOGGING,
                CC_WRITE_LABELLED_CELLS_TO_ECU,
                CC_REPAIR_TABLE_HEADERS,

                /// <summary>
                /// CC_LAST is the final member, so its numeric value equals the number of real
                /// commands listed above it; new commands must go before it to keep that true.
                /// </summary>
                CC_LAST
            };

            public CYCLE_COMMAND m_Command;
            public string m_CustomObdCommand = null;

        };
        #endregion
        #region StructFuelCorr

        // this class holds all fuel corr data from the fuel corr table
        // eg. total rpm, total map, total egr perc and total counts
        public class FUEL_COR_CLASS
        {
            /// <summary>
            /// The grid holds NR_OF_ROWS by NR_OF_COLS cells, 20 by 37 = 740 entries, indexed [row,
            /// column].
            /// </summary>
            public const int NR_OF_ROWS = 20;
            public const int NR_OF_COLS = 37;

            /// <summary>
            /// FUEL_CORR is a struct, so every element exists as soon as the array is created, with
            /// all counts and totals at zero; no per-cell allocation is needed before accumulating.
            /// </summary>
            public FUEL_CORR[,] m_FuelCorrArr = new FUEL_CORR[NR_OF_ROWS, NR_OF_COLS];
            
            /// <summary>
            /// Per-cell accumulator: running totals of the inputs plus the sample count, and a
            /// separate field for the computed correction percentage.
            /// </summary>
            public struct FUEL_CORR
            {
                public int m_TotalCounts;
                public double m_TotalEgrIn;
                public double m_TotalMap;
                public double m_TotalRpm;
                public double m_CalcFuelCorrPerc;
            }
        }
        #endregion

        /// <summary>
        /// Bundles the view, the RAM and flash tables and the grid tied to the current selection,
        /// with a flag for whether that selection is being processed.
        /// </summary>
        public class LastSelection
        {
            public ViewBase m_ViewBase;
            public DataTable RamTable = null;
            public DataTable FlashTable = null;
            public SourceGrid.Grid SelectedGrid = null;

            /// <summary>
            /// Starts false for each new instance.
            /// </summary>
            public bool ProcessingSelection = false;
        };
        #endregion INNER CLASSES

        #region ENUMERATORS
        /// <summary>
        /// States of the polled cycle, grouped by their name prefix into one sequence per command.
        /// CS_LAST is the final member and its value equals the number of states before it.
        /// </summary>
        enum CYCLE_STATE
        {
            CS_MCC_WAIT_FOR_MASTER_COMMAND_REINIT,
            CS_MCC_WAIT_FOR_MASTER_COMMAND,
            CS_MCC_CONNECT_TO_ECU,
            CS_MCC_GET_VIN,
            CS_MCC_CHECK_LICENSE_MSG,
            CS_MCC_UNLOCK_OBD_INTERFACE,
            CS_MCC_CHECK_PAIR_STATE,
            CS_MCC_CHECK_ECU_SOFTWARE_VERSION,
            CS_MCC_SILENT_LICNCE_CHECK,
            CS_MCC_EXECUTE_MASTER_COMMAND,

            CS_SCC_SEND_STANDARD_OBD_COMMAND,

            CS_EIP_GET_SENSOR_VALUES,
            CS_EIP_GET_ECU_VERSION,
            CS_EIP_GET_ERROR_CODES,
            CS_EIP_GET_SYSTEM_MONITOR_STATES,
            CS_EIP_GET_ECU_STATE,
            CS_EIP_SWITCH_ECU_TO_PROGRAMMING_MODE,
            CS_EIP_REQUEST_TABLES_FROM_ECU,
            CS_EIP_REQUEST_FUEL_TRIMS,

            CS_PIE_SWITCH_ECU_TO_PROGRAMMING_MODE,
            CS_PIE_GET_ERROR_CODES,
            CS_PIE_REQUEST_FLASH_TABLES_FROM_ECU,
            CS_PIE_LABEL_CELLS_FOR_WRITING_TO_ECU,
            CS_PIE_WRITE_LABELED_CELLS_TO_ECU_RAM_TABLES,
            CS_PIE_CHECK_IF_PARAMETERS_ARE_CHANGED,

            CS_FLASH_TABLES_CHECK,

            CS_FRT_GET_ECU_STATE,
            CS_FRT_FLASH_RAM_TABLES,
            CS_FRT_REQUEST_TABLES_FROM_ECU,
            CS_FRT_REQUEST_FUEL_TRIMS,
            CS_FRT_VERIFY_TABLES,

            CS_ILMO_SWITCH_INTERNAL_LOGGING_OFF,
            CS_ILMC_SET_ALTERNATIVE_MIL_MODE_TO_DEFAULT,
            CS_ILMCL_CLEAR_INTERNAL_LOGGED_DATA,
            CS_ILMCL_ACTIVATE_INTERNAL_LOG_MODE_CLOSED_LOOP_LOCKED,
            CS_ILMCL_SET_ALTERNATIVE_MIL_MODE_TO_OPEN_CLOSED_LOCKED_COUNT,

            CS_ILMPM_GET_LOGGED_DATA_FROM_ECU,
            CS_ILMPM_SYNC_FIRST,
            CS_ILMPM_CLEAR_INTERNAL_LOGGED_DATA,
            CS_ILMPM_ACTIVATE_INTERNAL_LOG_MODE_POWER_MEASUREMENT,
            CS_ILMPM_SET_ALTERNATIVE_MIL_MODE_POWER_MEASUREMENT,

            CS_ILMIK_CLEAR_INTERNAL_LOGGED_DATA,
            CS_ILMIK_ACTIVATE_INTERNAL_LOG_MODE_IGNITION_AND_KNOCK,
            CS_ILMIK_SET_ALTERNATIVE_MIL_MODE_TO_IGNITION_AND_KNOCK,

            CS_PMC_GET_ECU_STATE,
            CS_PMC_SWITCH_ECU_TO_PROGRAMMING_MODE,
            CS_PMC_REQUEST_FLASH_TABLES_FROM_ECU,
            CS_PMC_WRITE_LABELED_CELLS_TO_ECU,
            CS_PMC_RESET_ECU_FUEL_TRIMS,
            CS_PMC_CLEAR_INTERNAL_LOGGING_TABLES,
            CS_PMC_SET_INTERNAL_LOG_MODE_CLOSED_LOOP,
            CS_PMC_SET_ALTERNATIVE_MIL_MODE_TO_OPEN_CLOSED_COUNT_2,

            CS_SOL_INIT_SLOW_OBD_LOGGING,
            CS_SOL_CHECK_FOR_OTHER_COMMANDS,
            CS_SOL_GET_SLOW_OBD_LOG_SAMPLE,
            CS_SOL_STOP_SLOW_OBD_LOGGING,

            CS_FNT_WRITE_TABLE_SECTOR_TO_RAM,
            CS_FNT_CHECK_TABLE_SECTOR_IN_RAM,
            CS_FNT_FLASH_TABLE_SECTOR,
            CS_FNT_CHECK_TABLE_SECTOR_IN_FLASH,

            CS_REC_GET_ERROR_CODES,
            CS_REC_GET_SYSTEM_MONITOR_STATES,

            CS_T2L_CHECK_TECH2_LOGGING_LICENSE,
            CS_T2L_CHECK_IF_TECH2_LOGGING_ACTIVATED,
            CS_T2L_GET_TECH2_SAMPLE,

            CS_WMC_WRITE_LABELLED_CELLS_TO_ECU,

            CS_SIT_INJECTOR_DURATION,
            CS_SIT_INJECTOR_TEST_SELECTION,
            CS_SIT_INJECTOR_TEST_START,
            CS_SIT_INJECTOR_STATE,

            CS_REPAIR_UNLOCK_EXTRA_FUNCTIONILTY,
            CS_REPAIR_TABLE_HEADERS,
            CS_REPAIR_TABLE_HEADERS_MAKE_PERMANENT,

            CS_RESET_ALL,

            CS_LAST
        };

        /// <summary>
        /// The two members carry explicit values rather than 0 and 1, so they are not
        /// interchangeable with their ordinal positions.
        /// </summary>
        enum ECU_FUELTRIMS
        {
            GET_FUEL_TRIMS = 0x02,
            RESET_FUEL_TRIMS = 0x04
        };
        /// <summary>
        /// EPS_NOT_INIT is -1 so it sits below every real state; EPS_LAST takes the next value
        /// after EPS_PAIRED, which is 3.
        /// </summary>
        enum ECU_PAIR_STATE
        {
            EPS_NOT_INIT = -1,
            EPS_NOT_PAIRED_YET = 0,
            EPS_UNLOCKED_READY_FOR_UPDATE = 1,
            EPS_PAIRED = 2,
            EPS_LAST
        };
        /// <summary>
        /// Eight directions listed clockwise starting at up. Extrapolate turns each into row and
        /// column offsets to the two cells it projects from.
        /// </summary>
        enum ED_EXTRAPOLATION_DIRECTION
        {
            ED_UP,
            ED_RIGHT_UP,
            ED_RIGHT,
            ED_RIGHT_DOWN,
            ED_DOWN,
            ED_DOWN_LEFT,
            ED_LEFT,
            ED_LEFT_UP         
        };

        public enum FM_IDLE_FUEL_MODE
        {
            IFM_NOT_INITIALIZED,	
            IFM_ALPHA_N,	
            IFM_SPEED_DENSITY
        };
        public enum FM_MAIN_FUEL_MODE
        {	
            FM_NOT_INITIALIZED,
            FM_ALPHA_N,		
            FM_SPEED_DENSITY
        };

        /// <summary>
        /// Four axes through a cell; Interpolate maps each to offsets for one cell pair on each
        /// side of the target.
        /// </summary>
        enum ID_INTERPOLATION_DIRECTION
        {
            ID_HORIZONTAL,
            ID_DIAGONAL_LEFTTOP_RIGHTBOTTOM,
            ID_VERTICAL,
            ID_DIAGONAL_RIGHTTOP_LEFT_BOTTOM
        };

        public enum INTERNAL_LOGGING_MODE
        {
            ILM_LOGGING_OFF,
            ILM_CLOSED_LOOP_LOGGING,
            ILM_CLOSED_LOOP_LOCKED_LOGGING,
            ILM_POWER_MEASUREMENT,
            ILM_IGNITION_AND_KNOCK_LOGGING,
            ILM_LAST
        }
        enum MIL_MODE
        {
            MIL_NORMAL_OPERATION,
            MIL_FEEDBACK_OPEN_CLOSED,
            MIL_FEEDBACK_OPEN_CLOSED_COUNT,
            MIL_FEEDBACK_CLOSEDLOOP_LOCKED_COUNT,
            MIL_FEEDBACK_COUNT
        }
        /// <summary>
        /// Sync status of the model, in three steps from not synced to synced.
        /// </summary>
        public enum MODEL_MODE
        {
            MM_NOT_SYNCED,
            MM_NEEDS_TOBE_SYNCED,
            MM_SYNCED
        };
        enum REQUESTED_TABLES
        {
            FLASH,
            FLASH_RAM,
            FLASH_RAM_INTERNAL,
            FLASH_RAM_POWER_MEASUREMENT,
            POWER_MEASUREMENT
        }
        enum ReadFromFileState
        {
            RFF_START,
            RFF_READ_ECU_VERSION,
            RFF_READ_MODE,
            RFF_READ_COMMENT,
            RFF_READ_TABLE_SECTION,
            RFF_READ_FUELTRIM_SECTION,
            RFF_READ_ERROR_CODES_SECTION,
            RFF_POWER_MEASUREMENT_SECTION,
            RFF_READ_OBD_LOGGED_DATA,
            RFF_LAST
        }
        /// <summary>
        /// RP_PROCESSING is the first member, value 0; the other members are distinct outcomes, and
        /// RP_LAST ends the list.
        /// </summary>
        enum RetvalProcess
        {
            RP_PROCESSING,
            RP_ERROR,
            RP_OBD_TIMEOUT,
            RP_SUCCEEDED,
            RP_NOT_IMPLEMENTED,
            RP_TC08_TIMEOUT,
            RP_APP_CLOSING,
            RP_LAST
        }
        /// <summary>
        /// Tracks where the loaded data came from and whether it has been changed or saved since.
        /// </summary>
        public enum SAVE_STATE
        {
            SS_NOT_INITIALISED,
            SS_NEW_DATA_LOADED_FROM_ECU,
            SS_NEW_DATA_LOADED_FROM_FILE,
            SS_NEW_DATA_LOADED_FROM_FILE_MODIFIED,
            SS_DATA_ALREADY_SAVED_BUT_MODIFIED,
            SS_DATA_LOGGED_FROM_ECU,
            SS_DATA_MODIFIED_BY_USER,
            SS_DATA_SAVED_TO_FILE
        }
        /// <summary>
        /// Steps of the polled state machines in the Model. Each method is called repeatedly while
        /// SubState holds its position, and every exit path sets SubState back to INIT so the next
        /// operation starts clean.
        /// </summary>
        enum SUB_STATE
        {
            INIT,
            REQUEST,
            WAITING,
            PROCESS
        }
        /// <summary>
        /// The four ways a selection edit can be applied to the chosen cells.
        /// </summary>
        public enum SelectionMode
        {
            SM_PERCENTAGE,
            SM_OFFSET,
            SM_ROLLBACK,
            SM_ABSOLUTE
        }

        #endregion

        /// <summary>
        /// Smooths a filled table in place and returns true only when the table was TS_FILLED and
        /// no exception occurred; for any other state it returns false and leaves the table alone.
        /// The working arrays are indexed [column, row], the reverse of m_TableData. Zero
        /// iterations leave y equal to the original data, so no cell is rewritten.
        /// </summary>
        private bool SmoothenTable(ref DataTable aTable, float alpha, float beta,int itterations)
        {
            bool RetVal = false;

            try
            {
                // Any state other than TS_FILLED skips all work, so RetVal stays false.
                if (aTable.GetTableState() == DataTable.TableState.TS_FILLED)
                {
                    int NrOfRows = aTable.m_NrRows;
                    int NrOfCols = aTable.m_NrCols;
                    // f keeps the original data for the whole run, y is the working estimate,
                    // y_Old is the snapshot from the start of the iteration and v holds the
                    // per-cell residual used in the second pass.
                    double[,] f = new double[NrOfCols, NrOfRows];
                    double[,] y = new double[NrOfCols, NrOfRows];
                    double[,] y_Old = new double[NrOfCols, NrOfRows];
                    double[,] v = new double[NrOfCols, NrOfRows];

                    for (int Row = 0; Row < NrOfRows; Row++)
                    {
                        for (int col = 0; col < NrOfCols; col++)
                        {
                            f[col, Row] = aTable.m_TableData[Row, col];
                            y[col, Row] = aTable.m_TableData[Row, col];
                        }
                    }


                    // Each iteration has two full passes. Pass one moves every cell to the mean of
                    // its neighbours in y_Old and records how far that lands from a blend of the
                    // original and previous value. Pass two subtracts a blend of that residual and
                    // the mean neighbouring residual. Example with alpha = beta = 0.5: f = y_Old =
                    // 10, neighbour mean 14, so y = 14 and v = 14 - (5 + 5) = 4; if the
                    // neighbours' mean v is 2, y becomes 14 - (2 + 1) = 11.
                    for (int it = 0; it < itterations; it++)
                    {

                        // Snapshot before pass one, so every cell averages neighbour values from
                        // the same iteration and not ones already updated earlier in this pass.
                        for (int Row = 0; Row < NrOfRows; Row++)
                        {
                            for (int col = 0; col < NrOfCols; col++)
                            {
                                y_Old[col, Row] = y[col, Row];
                            }
                        }

                        for (int Row = 0; Row < NrOfRows; Row++)
                        {
                            for (int col = 0; col < NrOfCols; col++)
                            {
                                double AdjacentSum = 0;
                                int NrOfAdjacentCells = CountAndSummAdjacentCells(ref y_Old, col, Row, NrOfRows, NrOfCols, ref AdjacentSum);
                                // A cell only lacks neighbours when the table is 1 by 1; then y
                                // keeps its previous value.
                                if (NrOfAdjacentCells != 0)
                                {
                                    y[col, Row] = (1.0 / NrOfAdjacentCells) * AdjacentSum;
                                }

                                // alpha weighs the original data against the previous estimate:
                                // alpha 1 measures the residual against f only, alpha 0 against
                                // y_Old only.
                                v[col, Row] = y[col, Row] - (alpha * f[col, Row] + (1.0f - alpha) * y_Old[col, Row]);
                            }
                        }

                        // Runs only after pass one has filled v for every cell, because each cell
                        // here reads the residuals of its neighbours.
                        for (int Row = 0; Row < NrOfRows; Row++)
                        {
                            for (int col = 0; col < NrOfCols; col++)
                            {
                                double AdjacentSum = 0;
                                int NrOfAdjacentCells = CountAndSummAdjacentCells(ref v, col, Row, NrOfRows, NrOfCols, ref AdjacentSum);
                                if (NrOfAdjacentCells != 0)
                                {
                                    // beta weighs the cell's own residual against its neighbours'
                                    // mean residual. With no neighbours this correction is
                                    // skipped.
                                    y[col, Row] = y[col, Row] - (beta * v[col, Row] + (1.0f - beta) * (1.0 / NrOfAdjacentCells) * AdjacentSum);
                                }
                            }
                        }
                    }

                  

                    // Writes back only cells whose rounded result differs from the stored value.
                    // Math.Round uses banker's rounding, so 12.5 becomes 12 and 13.5 becomes 14.
                    for (int Row = 0; Row < NrOfRows; Row++)
                    {
                        for (int col = 0; col < NrOfCols; col++)
                        {
                            if (aTable.m_TableData[Row, col] != (int)Math.Round(y[col, Row]))
                            {
                                // A cell already marked as user-modified keeps that mark combined
                                // with the app mark; any other cell gets the app-only label.
                                if (aTable.m_CellViewState[Row, col] == DataTable.CellViewState.CS_USER_MODIFIED || aTable.m_CellViewState[Row, col] == DataTable.CellViewState.CS_APP_AND_USER_MODIFIED)
                                    aTable.UpdateAndLabelTableValue(Row, col, (int)Math.Round(y[col, Row]), DataTable.CellViewState.CS_APP_AND_USER_MODIFIED);
                                else
                                    aTable.UpdateAndLabelTableValue(Row, col, (int)Math.Round(y[col, Row]), DataTable.CellViewState.CS_APP_MODIFIED);
                            }
                        }
                    }
                    RetVal = true;
                }
            }
            catch (Exception exc)
            {
                // An exception shows a message box and leaves RetVal false; cells written before
                // the exception stay written.
                m_CtrlMainForm.MessageBoxWrapper("Model: SmoothenTable " + exc.Message, "Exception",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return RetVal;
        }

        /// <summary>
        /// Counts the up, left, down and right neighbours that lie inside the table and sums their
        /// values into refSum; diagonals are not used. The array is indexed [column, row], and
        /// aMaxRow and aMaxCol are the row and column counts. In a 3 by 3 table the corner (0, 0)
        /// has 2 neighbours, an edge cell 3 and the centre 4.
        /// </summary>
        private int CountAndSummAdjacentCells(ref double[,] aTable,
                                            int aCol,
                                            int aRow,
                                            int aMaxRow,
                                            int aMaxCol,
                                            ref double refSum)
        {
            int NrOfAdjacentCells = 0;

            try
            {
                // refSum is cleared first, so the caller's starting value never leaks into the
                // sum.
                refSum = 0;

                if (aRow > 0) { NrOfAdjacentCells++; refSum = refSum + aTable[aCol, aRow - 1]; }
                if (aCol > 0) { NrOfAdjacentCells++; refSum = refSum + aTable[aCol - 1, aRow]; }
                if (aRow < aMaxRow - 1) { NrOfAdjacentCells++; refSum = refSum + aTable[aCol, aRow + 1]; }
                if (aCol < aMaxCol - 1) { NrOfAdjacentCells++; refSum = refSum + aTable[aCol + 1, aRow]; }
            }
            catch (Exception exc)
            {
                // On an exception the result is reported as no neighbours, so callers skip the
                // update for that cell.
                NrOfAdjacentCells = 0;
                refSum = 0;
                m_CtrlMainForm.MessageBoxWrapper("Model: CountAndSummAdjacentCells " + exc.Message, "Exception",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return NrOfAdjacentCells;
        }

        /// <summary>
        /// Fills each cell of the table aTableId whose sample count is below
        /// MIN_SAMPLE_NR_FOR_FUEL_PROCESSING with an estimate built from learned cells of
        /// TT_FUEL_LAMBDA_1_RAM, whatever table aTableId names. Returns true when at least one cell
        /// was written, and false when the sample-count table is not filled or no cell could be
        /// estimated. Since learned status comes from the unchanged sample counts, cells filled
        /// here never feed later estimates, so the scan order does not change the result.
        /// </summary>
        public bool AutofillNotLearnedCells(TableId aTableId)
        {
            bool RetVal = false;

            DataTable SampleCountTable = m_TableArray[(int)TableId.TT_INTERNAL_SAMPLES_COUNT];

            if (SampleCountTable.m_TableState == DataTable.TableState.TS_FILLED)
            {
                for (int Row = 0; Row < SampleCountTable.m_NrRows; Row++)
                {
                    for (int Col = 0; Col < SampleCountTable.m_NrCols; Col++)
                    {
                        // Only cells with too few samples are estimated; learned cells are never
                        // overwritten.
                        if (SampleCountTable.m_TableData[Row, Col] < MIN_SAMPLE_NR_FOR_FUEL_PROCESSING)
                        {
                            double AverageCellValue=0;
                            double HorizontalContent = 0;
                            double DiagonalLeftTopRightBottomContent = 0;
                            double VerticalContent = 0;
                            double DiagonaRightTopLeftBottomContent = 0;
                            int NrOfInterplolations = 0;
                            bool InterpolationPossible = false;
                            // Each failed interpolation leaves its content at 0, so summing all
                            // four and dividing by the success count averages only the successful
                            // ones.
                            if (Interpolate(TableId.TT_FUEL_LAMBDA_1_RAM, ID_INTERPOLATION_DIRECTION.ID_HORIZONTAL, Row, Col, ref HorizontalContent)) NrOfInterplolations++;
                            if (Interpolate(TableId.TT_FUEL_LAMBDA_1_RAM, ID_INTERPOLATION_DIRECTION.ID_DIAGONAL_LEFTTOP_RIGHTBOTTOM, Row, Col, ref DiagonalLeftTopRightBottomContent)) NrOfInterplolations++;
                            if (Interpolate(TableId.TT_FUEL_LAMBDA_1_RAM, ID_INTERPOLATION_DIRECTION.ID_VERTICAL, Row, Col, ref VerticalContent)) NrOfInterplolations++;
                            if (Interpolate(TableId.TT_FUEL_LAMBDA_1_RAM, ID_INTERPOLATION_DIRECTION.ID_DIAGONAL_RIGHTTOP_LEFT_BOTTOM, Row, Col, ref DiagonaRightTopLeftBottomContent)) NrOfInterplolations++;

                            if (NrOfInterplolations > 0)
                            {
                                // Example: horizontal gives 100, vertical gives 104 and both
                                // diagonals fail, so (100 + 0 + 104 + 0) / 2 = 102.
                                AverageCellValue = (HorizontalContent + DiagonalLeftTopRightBottomContent + VerticalContent + DiagonaRightTopLeftBottomContent) / NrOfInterplolations;
                                InterpolationPossible = true;
                            }

                            double ExtrapolationUpContent = 0;
                            double ExtrapolationRightUpContent = 0;
                            double ExtrapolationRightContent = 0;
                            double ExtrapolationRightDownContent = 0;
                            double ExtrapolationDownContent = 0;
                            double ExtrapolationDownLeftContent = 0;
                            double ExtrapolationLeftContent = 0;
                            double ExtrapolationLeftUPContent = 0;
                            double ExtraPolatedCellValue = 0;

                            int NrOfExtrapolations = 0;
                            bool ExtrapolationPossible = false;
                            // Extrapolate leaves a failed direction's value at 0, so the same
                            // sum-and-divide trick averages only the directions that succeeded.
                            if (Extrapolate(TableId.TT_FUEL_LAMBDA_1_RAM, ED_EXTRAPOLATION_DIRECTION.ED_UP, Row, Col, ref ExtrapolationUpContent)) NrOfExtrapolations++;
                            if (Extrapolate(TableId.TT_FUEL_LAMBDA_1_RAM, ED_EXTRAPOLATION_DIRECTION.ED_RIGHT_UP, Row, Col, ref ExtrapolationRightUpContent)) NrOfExtrapolations++;
                            if (Extrapolate(TableId.TT_FUEL_LAMBDA_1_RAM, ED_EXTRAPOLATION_DIRECTION.ED_RIGHT, Row, Col, ref ExtrapolationRightContent)) NrOfExtrapolations++;
                            if (Extrapolate(TableId.TT_FUEL_LAMBDA_1_RAM, ED_EXTRAPOLATION_DIRECTION.ED_RIGHT_DOWN, Row, Col, ref ExtrapolationRightDownContent)) NrOfExtrapolations++;
                            if (Extrapolate(TableId.TT_FUEL_LAMBDA_1_RAM, ED_EXTRAPOLATION_DIRECTION.ED_DOWN, Row, Col, ref ExtrapolationDownContent)) NrOfExtrapolations++;
                            if (Extrapolate(TableId.TT_FUEL_LAMBDA_1_RAM, ED_EXTRAPOLATION_DIRECTION.ED_DOWN_LEFT, Row, Col, ref ExtrapolationDownLeftContent)) NrOfExtrapolations++;
                            if (Extrapolate(TableId.TT_FUEL_LAMBDA_1_RAM, ED_EXTRAPOLATION_DIRECTION.ED_LEFT, Row, Col, ref ExtrapolationLeftContent)) NrOfExtrapolations++;
                            if (Extrapolate(TableId.TT_FUEL_LAMBDA_1_RAM, ED_EXTRAPOLATION_DIRECTION.ED_LEFT_UP, Row, Col, ref ExtrapolationLeftUPContent)) NrOfExtrapolations++;
                            if (NrOfExtrapolations > 0)
                            {
                                ExtraPolatedCellValue = (ExtrapolationUpContent + ExtrapolationRightUpContent + ExtrapolationRightContent + ExtrapolationRightDownContent + ExtrapolationDownContent
                                                      + ExtrapolationDownLeftContent + ExtrapolationLeftContent + ExtrapolationLeftUPContent) / NrOfExtrapolations;

                                ExtrapolationPossible = true;
                            }

                            // Unavailable parts are 0 here, so the sum equals whichever estimate
                            // exists when only one is possible.
                            double MeasurementCellValue = AverageCellValue + ExtraPolatedCellValue;

                            // When both exist the two are averaged: interpolation 102 and
                            // extrapolation 98 give (102 + 98) / 2 = 100.
                            if (InterpolationPossible && ExtrapolationPossible)
                                MeasurementCellValue = MeasurementCellValue / 2.0;

                            if (InterpolationPossible || ExtrapolationPossible)
                            {
                                // Estimated cells are labelled CS_USER_MODIFIED, not with an app
                                // label, and the value is rounded with banker's rounding.
                                m_TableArray[(int)aTableId].UpdateAndLabelTableValue(Row, Col, (int)Math.Round(MeasurementCellValue), DataTable.CellViewState.CS_USER_MODIFIED);
                                RetVal = true;
                            }
                        }
                    }
                }

            }
            return RetVal;
        }

        /// <summary>
        /// Estimates a cell from one learned cell on each side along the given axis. On each side
        /// the adjacent cell is tried first with weight 2, then the cell two steps away with weight
        /// 1; the result is the weighted mean. Returns false with aValue 0 unless both sides gave a
        /// value. Example: left neighbour 100 (weight 2) and right neighbour missing but the cell
        /// two to the right 106 (weight 1) give (200 + 106) / 3 = 102.
        /// </summary>
        bool Interpolate(TableId aDestinationTableId, ID_INTERPOLATION_DIRECTION aDirection, int aSampleCountRow, int aSampleCountCol, ref double aValue)
        {

            double CellValue = 0;
            double NrOfCells = 0;
            bool Left = false;
            bool Right = false;
            int dLeftCol = 0;
            int dLeftCol2 = 0;
            int dRightCol = 0;
            int dRightCol2 = 0;
            int dLeftRow = 0;
            int dLeftRow2 = 0;
            int dRightRow = 0;
            int dRightRow2 = 0;

            switch (aDirection)
            {
                case ID_INTERPOLATION_DIRECTION.ID_HORIZONTAL:
                    {
                        dLeftCol = -1;
                        dLeftCol2 = -2;
                        dRightCol = 1;
                        dRightCol2 = 2;
                        dLeftRow = 0;
                        dLeftRow2 = 0;
                        dRightRow = 0;
                        dRightRow2 = 0;
                        break;
                    }

                case ID_INTERPOLATION_DIRECTION.ID_DIAGONAL_LEFTTOP_RIGHTBOTTOM:
                    {
                        dLeftCol = -1;
                        dLeftCol2 = -2;
                        dRightCol = 1;
                        dRightCol2 = 2;
                        dLeftRow = -1;
                        dLeftRow2 = -2;
                        dRightRow = 1;
                        dRightRow2 = 2;

                        break;
                    }

                case ID_INTERPOLATION_DIRECTION.ID_VERTICAL:
                    {
                        dLeftCol = 0;
                        dLeftCol2 = 0;
                        dRightCol = 0;
                        dRightCol2 = 0;
                        dLeftRow = -1;
                        dLeftRow2 = -2;
                        dRightRow = 1;
                        dRightRow2 = 2;

                        break;
                    }

                case ID_INTERPOLATION_DIRECTION.ID_DIAGONAL_RIGHTTOP_LEFT_BOTTOM:
                    {
                        dLeftCol = 1;
                        dLeftCol2 = 2;
                        dRightCol = -1;
                        dRightCol2 = -2;
                        dLeftRow = -1;
                        dLeftRow2 = -2;
                        dRightRow = 1;
                        dRightRow2 = 2;

                        break;
                    }

                // An unknown direction leaves every offset at zero, so the lookups below read the
                // target cell itself.
                default:
                    {
                        System.Diagnostics.Debug.Assert(false);
                        break;
                    }
            }

            aValue = 0;

            // The values in each call pair below are passed as (row offset, column offset).
            if (GetCellContentIfLearned(aDestinationTableId, aSampleCountRow, aSampleCountCol, dLeftRow, dLeftCol, ref CellValue))
            {
                aValue = aValue + CellValue * 2;
                NrOfCells = NrOfCells + 2;
                Left = true;
            }

            else if (GetCellContentIfLearned(aDestinationTableId, aSampleCountRow, aSampleCountCol, dLeftRow2, dLeftCol2, ref CellValue))
            {
                aValue = aValue + CellValue;
                NrOfCells = NrOfCells + 1;
                Left = true;


            }

            // NrOfCells is above zero only when the left side succeeded, so the right side is
            // searched only after a left value exists.
            if (NrOfCells > 0)
            {
                if (GetCellContentIfLearned(aDestinationTableId, aSampleCountRow, aSampleCountCol, dRightRow, dRightCol, ref CellValue))
                {
                    aValue = aValue + CellValue * 2;
                    NrOfCells = NrOfCells + 2;
                    Right = true;
                }
                else if (GetCellContentIfLearned(aDestinationTableId, aSampleCountRow, aSampleCountCol, dRightRow2, dRightCol2, ref CellValue))
                {
                    aValue = aValue + CellValue;
                    NrOfCells = NrOfCells + 1;
                    Right = true;
                }
            }


            if (Left && Right)
            {
                aValue = aValue / NrOfCells;
                return true;
            }

            // Clears any partial left-side sum, so a failed direction adds 0 in the caller's
            // average.
            aValue = 0;
            return false;
        }

        /// <summary>
        /// Projects the target value linearly from two learned cells in a row on one side: 2 times
        /// the near cell minus the far cell. Both must be learned; otherwise it returns false with
        /// aValue 0. Example: near 100 and far 104 give 2 * 100 - 104 = 96.
        /// </summary>
        bool Extrapolate(TableId aDestinationTableId, ED_EXTRAPOLATION_DIRECTION aDirection, int aSampleCountRow, int aSampleCountCol, ref double aValue)
        {
            bool ret = false;
            double CellValue = 0;
            double CellValue2 = 0;
            int dLeftRow = 0;
            int dLeftRow2 = 0;
            int dLeftCol = 0;
            int dLeftCol2 = 0;

            switch (aDirection)
            {
                case ED_EXTRAPOLATION_DIRECTION.ED_UP:
                    {
                        // ED_UP reads the cells one and two rows below the target, at higher row
                        // indexes, and projects toward the lower index; every other direction
                        // likewise reads from the side opposite its name.
                        dLeftRow = 1;
                        dLeftRow2 = 2;
                        dLeftCol = 0;
                        dLeftCol2 = 0;
                        break;
                    }

                case ED_EXTRAPOLATION_DIRECTION.ED_RIGHT_UP:
                    {
                        dLeftRow = 1;
                        dLeftRow2 = 2;
                        dLeftCol = -1;
                        dLeftCol2 = -2;
                        break;
                    }

                case ED_EXTRAPOLATION_DIRECTION.ED_RIGHT:
                    {
                        dLeftRow = 0;
                        dLeftRow2 = 0;
                        dLeftCol = -1;
                        dLeftCol2 = -2;
                        break;
                    }

                case ED_EXTRAPOLATION_DIRECTION.ED_RIGHT_DOWN:
                    {
                        dLeftRow = -1;
                        dLeftRow2 = -2;
                        dLeftCol = -1;
                        dLeftCol2 = -2;
                        break;
                    }

                case ED_EXTRAPOLATION_DIRECTION.ED_DOWN:
                    {
                        dLeftRow = -1;
                        dLeftRow2 = -2;
                        dLeftCol = 0;
                        dLeftCol2 = 0;

                        break;
                    }

                case ED_EXTRAPOLATION_DIRECTION.ED_DOWN_LEFT:
                    {
                        dLeftRow = -1;
                        dLeftRow2 = -2;
                        dLeftCol = 1;
                        dLeftCol2 = 2;

                        break;
                    }

                case ED_EXTRAPOLATION_DIRECTION.ED_LEFT:
                    {
                        dLeftRow = 0;
                        dLeftRow2 = 0;
                        dLeftCol = 1;
                        dLeftCol2 = 2;

                        break;
                    }

                case ED_EXTRAPOLATION_DIRECTION.ED_LEFT_UP:
                    {
                        dLeftRow = 1;
                        dLeftRow2 = 2;
                        dLeftCol = 1;
                        dLeftCol2 = 2;

                        break;
                    }

                // An unknown direction leaves all offsets at zero, so both lookups read the target
                // cell itself.
                default:
                    {
                        System.Diagnostics.Debug.Assert(false);
                        break;
                    }

            }

            aValue = 0;

            if (GetCellContentIfLearned(aDestinationTableId, aSampleCountRow, aSampleCountCol, dLeftRow, dLeftCol, ref CellValue))
            {
                if (GetCellContentIfLearned(aDestinationTableId, aSampleCountRow, aSampleCountCol, dLeftRow2, dLeftCol2, ref CellValue2))
                {
                    aValue = CellValue * 2 - CellValue2;
                    ret = true;
                }
            }
          
            return ret;
        }

        /// <summary>
        /// Reads the target table cell at the offset position only when the target table is filled,
        /// the position lies within its rows and columns, and the sample-count table shows at least
        /// MIN_SAMPLE_NR_FOR_FUEL_PROCESSING samples there. On false CellContent is left untouched,
        /// so callers must use it only after a true result. Bounds come from the target table but
        /// are also used to index the sample-count table.
        /// </summary>
        bool GetCellContentIfLearned(TableId aDestinationTableId, int aSampleCountRow, int aSampleCountCol, int RowOffset, int ColOffset, ref double CellContent)
        {
            bool RetVal = false;
            DataTable SampleCountTable = m_TableArray[(int)TableId.TT_INTERNAL_SAMPLES_COUNT];
            DataTable TargetTable = m_TableArray[(int)aDestinationTableId];

            if (TargetTable.m_TableState == DataTable.TableState.TS_FILLED)
            {
                if ((aSampleCountRow + RowOffset >= 0) && (aSampleCountRow + RowOffset < TargetTable.m_NrRows) &&
                    (aSampleCountCol + ColOffset >= 0) && (aSampleCountCol + ColOffset < TargetTable.m_NrCols) &&
                    (SampleCountTable.m_TableData[aSampleCountRow + RowOffset, aSampleCountCol + ColOffset] >= MIN_SAMPLE_NR_FOR_FUEL_PROCESSING))
                {
                    CellContent = TargetTable.m_TableData[aSampleCountRow + RowOffset, aSampleCountCol + ColOffset];
                    RetVal = true;
                }
            }

            return RetVal;
        }

        /// <summary>
        /// Only queues the request and returns true once it is enqueued; the logging is not started
        /// here. An exception shows a message box and returns false.
        /// </summary>
        public bool EnableFastObdLogging()
        {
            bool RetVal = false;

            try
            {
                CycleCommand NewCommand = new CycleCommand();
                NewCommand.m_Command = CycleCommand.CYCLE_COMMAND.CC_ENABLE_FAST_OBD_LOGGING;
                m_CycleCommand.Enqueue(NewCommand);
                RetVal = true;
            }
            catch (Exception exc)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: EnableFastObdLogging " + exc.Message, "Exception",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return RetVal;
        }

        /// <summary>
        /// Queues the start request and returns true once it is enqueued; an exception shows a
        /// message box and returns false.
        /// </summary>
        public bool StartSlowObdLogging()
        {
            bool RetVal = false;

            try
            {
                CycleCommand NewCommand = new CycleCommand();
                NewCommand.m_Command = CycleCommand.CYCLE_COMMAND.CC_START_SLOW_OBD_LOGGING;
                m_CycleCommand.Enqueue(NewCommand);
                RetVal = true;
            }
            catch (Exception exc)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: StartSlowObdLogging" + exc.Message, "Exception",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return RetVal;
        }

        /// <summary>
        /// Queues the stop request; whether logging has really stopped is reported by
        /// IsSlowObdLoggingStopped, not by this return value.
        /// </summary>
        public bool StopSlowObdLogging()
        {
            bool RetVal = false;

            try
            {
                CycleCommand NewCommand = new CycleCommand();
                NewCommand.m_Command = CycleCommand.CYCLE_COMMAND.CC_STOP_SLOW_OBD_LOGGING;
                m_CycleCommand.Enqueue(NewCommand);
                RetVal = true;
            }
            catch (Exception exc)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: StopSlowObdLogging " + exc.Message, "Exception",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return RetVal;
        }

        /// <summary>
        /// Queues the error-code request and returns true once it is enqueued; an exception shows a
        /// message box and returns false.
        /// </summary>
        public bool GetErrorCodesFromEcu()
        {
            bool RetVal = false;

            try
            {
                CycleCommand NewCommand = new CycleCommand();
                NewCommand.m_Command = CycleCommand.CYCLE_COMMAND.CC_GET_ERROR_CODES_FROM_ECU;
                m_CycleCommand.Enqueue(NewCommand);
                RetVal = true;
            }
            catch (Exception exc)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetErrorCodesFromEcu " + exc.Message, "Exception",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return RetVal;
        }

        public bool GetPowerMeasurementDataFromEcu()
        {
            bool RetVal = false;

            try
            {
                CycleCommand NewCommand = new CycleCommand();
                NewCommand.m_Command = CycleCommand.CYCLE_COMMAND.CC_GET_POWER_MEASUREMENT_DATA_FROM_ECU;
                m_CycleCommand.Enqueue(NewCommand);
                // Rearms the clear prompt after the request is queued, so the next
                // CheckToClearPowerMeassurements call may offer to clear the stored power tables
                // again.
                m_PowerMeasurementClearedAlreadyAsked = false;
                RetVal = true;
            }
            catch (Exception exc)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: GetPowerMeasurementDataFromEcu " + exc.Message, "Exception",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            return RetVal;
        }

        /// <summary>
        /// Clears the stored power tables at most once per power-measurement request. The flag is
        /// set before asking, so a No answer is also remembered and the user is not asked again
        /// until GetPowerMeasurementDataFromEcu rearms it. With anAskFirst false the tables are
        /// cleared without a dialog. Nothing happens when no power tables are stored.
        /// </summary>
        public void CheckToClearPowerMeassurements(bool anAskFirst)
        {
            try
            {
                if (m_PowerTableArray.Count != 0 && !m_PowerMeasurementClearedAlreadyAsked)
                {
                    // Defaults to Yes so that the no-prompt path falls through to the clear below.
                    DialogResult Answer = DialogResult.Yes;
                    m_PowerMeasurementClearedAlreadyAsked = true;

                    if (anAskFirst)
                        Answer = m_CtrlMainForm.MessageBoxWrapper(m_Str.DialogClearPowerMeasurement, m_Str.MsgTitleQuestion,
                                 MessageBoxButtons.YesNo, MessageBoxIcon.Question);

                    if (Answer == DialogResult.Yes)
                        m_PowerTableArray.Clear();
                }
            }
            catch (Exception exc)
            {
                m_CtrlMainForm.MessageBoxWrapper("Model: WriteTestDataToEcu " + exc.Message, "Exception",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Passes the question straight to the OBD logger.
        /// </summary>
        public bool IsSlowObdLoggingStopped()
        {
            return m_ObdLogger.IsSlowObdLoggingStopped();
        }

        /// <summary>
        /// Only sets m_AppIsClosing to true; nothing shown here resets it.
        /// </summary>
        public void AppIsClosing()
        {
            m_AppIsClosing = true;
        }
    };
}
