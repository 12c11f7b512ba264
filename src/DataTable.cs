/*
 * Holds one ECU table as a row-by-column grid of integers, with per-cell view and write labels,
 * and moves it between the ECU, other arrays and text files. The constructor sizes all three grids
 * and resets them through InitTable. The table is then filled row by row from ECU answers after
 * GetTableFromEcu, in one go from another array, or from a stream, and m_TableState moves from
 * empty through processing to filled. The ECU and file paths also track the smallest and largest
 * value seen. Single cells and header bytes go back to the ECU as commands sent through ObdComm.
 */
using System;

using System.IO;
using System.Windows.Forms;
using System.Diagnostics;

namespace PeldaRo
{
    class DataTable
    {
        /// <summary>
        /// Index used in the TABLE_ID line and in ECU commands, always formatted as two hex digits.
        /// </summary>
        public int         m_TableIdx       = 0;
        public int         m_HeaderSize     = 0;
        public int         m_NrCols         = 0;
        public int         m_NrRows         = 0;
        /// <summary>
        /// Width of each cell: it sets how many answer bytes make one value and how many hex digits
        /// a cell gets in the file.
        /// </summary>
        public Util.DataSize m_TableDataSize = Util.DataSize.TDS_08_BITS;
        public Byte[]      m_TableHeader;
        /// <summary>
        /// Indexed [row, col]; cells hold INIT_VALUE until something fills them.
        /// </summary>
        public int[,]      m_TableData;

        public enum TableChecksumType 
        {
            TT_NOT_INIT,                    //Error, when a Table is created it must be assigned to correct checksum regime
            TT_CHECKSUM_TABLE_FLASH,        //The table is part of the checksum (wherein no header) included with corresponding ID
            TT_CHECKSUM_TABLE_RAM,          //The table is part of the checksum (wherein no header) included with corresponding ID
            TT_DO_NOT_USE_FOR_CHECKSUM      //e.g. log data, its not used in checksum at all (not even the header...)
        }

        public enum TableState
        {
            TS_EMPTY,
            TS_PROCESSING,
            TS_FILLED,
            TS_LAST
        }

        public enum CellWriteState
        {
            WTE_NOT_WRITTEN_TO_ECU,
            WTE_BUSY_WRITING_TO_ECU,
            WTE_WRITTEN_TO_ECU
        }

        public enum CellViewState
        {
            CS_VALUE_NOT_MODIFIED,      //if no other bits are set then return normal color
            CS_APP_MODIFIED,
            CS_USER_MODIFIED,
            CS_APP_AND_USER_MODIFIED,
            TC_LAST
        }

        /// <summary>
        /// Both label grids share the [row, col] shape of m_TableData: view state marks who changed
        /// a cell, and write state marks whether the value has reached the ECU.
        /// </summary>
        public CellViewState[,] m_CellViewState;
        public CellWriteState[,] m_CellWriteState;
        public TableState m_TableState          = TableState.TS_EMPTY;
        public TableChecksumType m_TableType    = TableChecksumType.TT_NOT_INIT;
        /// <summary>
        /// Starts at int.MaxValue so the first value passed to UpdateMinMax always replaces it.
        /// </summary>
        public int m_MinValueInTable            = int.MaxValue;
        public int m_MaxValueInTable            = 0;
        public int m_MinValidValue              = 0;
        public int m_MaxValidValue              = 255;
        public const short INIT_VALUE           = -1; 
        private const String TABLE_ID           = "TABLE_ID: ";

        public void UpdateMinMax(int aValue)
        {
            if( aValue < m_MinValueInTable )
                m_MinValueInTable = aValue;
            
            if( aValue > m_MaxValueInTable )
                m_MaxValueInTable = aValue;
        }

        /// <summary>
        /// Only a changed value relabels the cell, so writing the same value again keeps its view
        /// state and write state; a real change always marks the cell as not yet written to the
        /// ECU.
        /// </summary>
        public void UpdateAndLabelTableValue(int row, int col, int value, CellViewState aCellState)
        {
            if (m_TableData[row, col] != value)
            {
                m_TableData[row, col] = value;
                m_CellViewState[row, col] = aCellState;
                m_CellWriteState[row, col] = DataTable.CellWriteState.WTE_NOT_WRITTEN_TO_ECU;
            }
        }

        public Util m_Util = new Util();

        /// <summary>
        /// aHeader must not be null because its length is read. The grids are allocated before
        /// InitTable so that it can reset every cell to INIT_VALUE.
        /// </summary>
        public DataTable(int aTableIdx, Byte[] aHeader, int aNrCols, int aNrRows, Util.DataSize aDataSize, int aMinValue, int aMaxValue, TableChecksumType aTableType)
        {
            m_TableDataSize     = aDataSize;
            m_TableHeader       = aHeader;
            m_TableData         = new int[aNrRows, aNrCols];

            m_CellViewState     = new CellViewState[aNrRows, aNrCols];
            m_CellWriteState    = new CellWriteState[aNrRows, aNrCols];

            m_TableIdx          = aTableIdx;
            m_HeaderSize        = aHeader.Length;
            m_NrCols            = aNrCols;
            m_NrRows            = aNrRows;
            m_MinValidValue     = aMinValue;
            m_MaxValidValue     = aMaxValue;
            m_TableType         = aTableType;

            InitTable();
        }

        public int GetTableId()
        {
            return m_TableIdx;
        }

        /// <summary>
        /// For example, index 10 gives "TABLE_ID: 0A".
        /// </summary>
        public string GetTableIdString()
        {
            return TABLE_ID + m_TableIdx.ToString("X2");
        }

        /// <summary>
        /// Resets every cell value and both labels and marks the table empty; the min and max
        /// fields are not touched here.
        /// </summary>
        public void InitTable()
        {
            for( int x = 0; x < m_NrRows; x++ )
            {
                for( int y = 0; y < m_NrCols; y++ )
                {
                    m_TableData[x, y]       = INIT_VALUE;
                    m_CellViewState[x, y]   = CellViewState.CS_VALUE_NOT_MODIFIED;
                    m_CellWriteState[x, y]  = CellWriteState.WTE_NOT_WRITTEN_TO_ECU;
                }
            }

            m_TableState = TableState.TS_EMPTY;
        }

        public void GetTableFromEcu(ref ObdComm anObdPort)
        {
            // The request is the fixed prefix followed by the table index in two hex digits, e.g.
            // index 5 gives "504305", before the 8-bit checksum is added. The reply lines are
            // handled by FillTableFromObdMsg, one row per call.
            string lObdCmd = "5043" + m_TableIdx.ToString("X2");

            //Calculate checksum
            m_Util.CalcAndAddCheckSum(ref lObdCmd, Util.DataSize.TDS_08_BITS, true);

            //write command to ecu
            anObdPort.WriteCommandToEcu(lObdCmd, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM, ObdComm.OUTPUT_METHOD.OM_MULTI_LINE_AUTO);
        }

        /// <summary>
        /// Process received lobdmsg after receiving a CT->GetTable#
        /// </summary>
        /// <param name="ObdAnswer"></param>
        public bool FillTableFromObdMsg(ref ObdComm.AnswerDescription ObdAnswer)
        {
            bool retVal = true;
            // Byte 3 carries a 1-based row number, so 1 fills row 0.
            int lRow = ObdAnswer.Answer[3] - 1; //Table 0 is in html bin file index 1, table 1 is index 2, etc.
            int lExpectedLength = 0;
            int lValue = 0;

            // A row number of 0 ends the transfer: the table is marked filled and nothing else in
            // the answer is read.
            if (ObdAnswer.Answer[3] == 0)
            {
                m_TableState = TableState.TS_FILLED;
                return retVal;
            }

            m_TableState = TableState.TS_PROCESSING;

            // Each answer holds one row: four leading bytes, then the cell bytes, then one
            // trailing byte. For 16 columns of 16-bit cells the expected length is 16*2+2+2+1 = 37
            // bytes.
            switch (m_TableDataSize)
            {
                case (Util.DataSize.TDS_08_BITS):
                    lExpectedLength = (m_NrCols + 2 + 2 + 1);
                    break;

                case (Util.DataSize.TDS_16_BITS):
                    lExpectedLength = (m_NrCols * 2 + 2 + 2 + 1);
                    break;

                case (Util.DataSize.TDS_32_BITS):
                    lExpectedLength = (m_NrCols * 4 + 2 + 2 + 1);
                    break;
            }

            // A length mismatch rejects the whole row: no cell is written, the state stays at
            // processing and false is returned.
            if (ObdAnswer.AnswerLength == lExpectedLength)
            {
                for (byte i = 0; i < m_NrCols; i++)
                {
                    switch (m_TableDataSize)
                    {
                        case (Util.DataSize.TDS_08_BITS):
                            lValue = ObdAnswer.Answer[i + 4];
                            break;

                        // Bytes are big-endian, e.g. 0x01 then 0x2C give 0x012C = 300.
                        case (Util.DataSize.TDS_16_BITS):
                            lValue = ObdAnswer.Answer[i * 2 + 4] << 8;
                            lValue += ObdAnswer.Answer[i * 2 + 1 + 4];
                            break;

                        // Same order across four bytes: 01 02 03 04 give 0x01020304.
                        case (Util.DataSize.TDS_32_BITS):
                            lValue = ObdAnswer.Answer[i * 4 + 4];
                            lValue <<= 8;
                            lValue += ObdAnswer.Answer[i * 4 + 1 + 4];
                            lValue <<= 8;
                            lValue += ObdAnswer.Answer[i * 4 + 2 + 4];
                            lValue <<= 8;
                            lValue += ObdAnswer.Answer[i * 4 + 3 + 4];
                            break;

                        default:
                            Debug.Assert(false);
                            break;
                    }

                    UpdateMinMax(lValue);

                    m_TableData[lRow, i] = lValue;
                    // Each accepted cell now matches the ECU, so it is labelled unmodified and
                    // already written.
                    m_CellViewState[lRow, i] = CellViewState.CS_VALUE_NOT_MODIFIED;
                    m_CellWriteState[lRow, i] = CellWriteState.WTE_WRITTEN_TO_ECU;
                }
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }

        /// <summary>
        /// aTableData must be at least m_NrRows by m_NrCols. Because InitTable runs first, the
        /// copied cells keep the unmodified and not-written-to-ECU labels, and min and max are not
        /// updated here.
        /// </summary>
        public void FillTableFromTable(int[,] aTableData)
        {
            InitTable();
            m_TableState = TableState.TS_FILLED;

            for( int x = 0; x < m_NrRows; x++ )
            {
                for( int y = 0; y < m_NrCols; y++ )
                    m_TableData[x, y] = aTableData[x, y];
            }
        }

        public void WriteByteToEcu(ref ObdComm anObdPort, int row, int col)
        {   
            // GenerateObdCommand takes the column before the row, plus the cell's current value;
            // the command goes out on the fast single-line path.
            string lObdCmd = anObdPort.GenerateObdCommand(col, row, m_TableData[row, col], this);

            //write command to ecu
            anObdPort.WriteCommandToEcu(lObdCmd, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM, ObdComm.OUTPUT_METHOD.OM_SINGLE_LINE_FAST);
        }

        public void WriteHeaderByteToEcu(ref ObdComm anObdPort, int aHeaderOffset, int aHeaderValue)
        {
            // Built as prefix, table index in two hex digits, offset in four and value in two,
            // e.g. index 3, offset 0x10 and value 0xAB give "5024030010AB".
            string lObdCmd = "5024" + m_TableIdx.ToString("X2");
            lObdCmd += aHeaderOffset.ToString("X4");
            lObdCmd += aHeaderValue.ToString("X2");

            //write command to ecu
            anObdPort.WriteCommandToEcu(lObdCmd, ObdComm.CHECK_METHOD.CM_MODE_PID_CHECKSUM, ObdComm.OUTPUT_METHOD.OM_SINGLE_LINE_FAST);
        }

        public TableState GetTableState()
        {
            return m_TableState;
        }
        public void SetTableState(TableState aTableState)
        {
            m_TableState = aTableState;
        }

        /// <summary>
        /// The stream must already be at the first row line, because only m_NrRows lines are read
        /// here and the TABLE_ID line that WriteToFile puts first is not consumed. Each line must
        /// hold m_NrCols hex values plus one more word, and the whole word array is checked by
        /// ChecksumCheck.
        /// </summary>
        public bool ReadFromFile(ref StreamReader aStream)
        {
            bool retVal = true;

            try
            {
                m_TableState = TableState.TS_PROCESSING;

                for (int i = 0; i < m_NrRows; i++)
                {
                    // At the end of the stream ReadLine returns null and Split then throws, so a
                    // short file ends in the catch below.
                    string[] words = aStream.ReadLine().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                    // A line with the wrong word count or a failed checksum leaves its cells
                    // untouched, and the following lines are still read.
                    if (words.Length == (m_NrCols + 1))
                    {
                        if (m_Util.ChecksumCheck(ref words))
                        {
                            for (int j = 0; j < m_NrCols; j++)
                            {
                                int value = Convert.ToInt32(words[j], 16);

                                UpdateMinMax(value);

                                m_TableData[i, j] = value;
                                m_CellViewState[i, j] = CellViewState.CS_VALUE_NOT_MODIFIED;
                                m_CellWriteState[i, j] = CellWriteState.WTE_WRITTEN_TO_ECU;
                            }                             
                        }
                        else
                        {
                            retVal = false;
                        }
                    }
                    else
                    {
                        retVal = false;
                    }
                    
                    // The table is marked filled only if every row passed; one bad row leaves it
                    // at processing.
                    if (retVal && (m_NrRows - 1) == i)
                    {
                        m_TableState = TableState.TS_FILLED;
                    }
                }
            }
            catch (Exception lCatchMsg)
            {
                // Any exception, including a failed hex parse, shows a message box and returns
                // false.
                System.Windows.Forms.MessageBox.Show("GenDataTable ReadFromFile: " + lCatchMsg, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                retVal = false;
            }

            return retVal;
        }

        public bool WriteToFile(ref StreamWriter aStream)
        {
            bool retVal = true;

            try
            {
                // Writes the id line, then one line per row, then an empty line. Each row lists
                // the cells in hex, with the width set by the data size, e.g. 8-bit cells 5 and
                // 200 give "05 C8 ". The row string goes through CalcAndAddCheckSum with the data
                // size before it is written.
                aStream.WriteLine(TABLE_ID + m_TableIdx.ToString("X2"));

                for (int i = 0; i < m_NrRows; i++)
                {
                    string lTableString = "";
                    for (int j = 0; j < m_NrCols; j++)
                    {
                        switch(m_TableDataSize)
                        {
                            case (Util.DataSize.TDS_08_BITS):
                                lTableString += ((Int16)m_TableData[i, j]).ToString("X2") + " ";
                                break;
                            case (Util.DataSize.TDS_16_BITS):
                                lTableString += ((Int16)m_TableData[i, j]).ToString("X4") + " ";
                                break;
                            case (Util.DataSize.TDS_32_BITS):
                                lTableString += (m_TableData[i, j]).ToString("X8") + " ";
                                break;
                            default:
                                Debug.Assert(false);
                                break;
                        }         
                    }

                    m_Util.CalcAndAddCheckSum(ref lTableString, m_TableDataSize,false);

                    aStream.WriteLine(lTableString);
                }

                aStream.WriteLine("");
            }
            catch (Exception lCatchMsg)
            {
                MessageBox.Show("GenDataTable WriteToFile: " + lCatchMsg, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
                retVal = false;
            }

            return retVal;
        }
    }
}
