/*
 * Shows the internal logging tables in a SourceGrid. The grid is sized from the sample-count
 * table. Each data cell shows some of these, as the checkboxes select: the cell's sample count,
 * and values that Util derives from that count and the entry at the same position in the slot
 * tables. Cells are tinted by sample count. Call the constructor, then InitStrings, then
 * InitControls, and after that call SyncViewWithModel as often as needed. Exceptions are shown in
 * a message box and are not rethrown.
 */
namespace PeldaRo
{
	using System;
	using System.Windows.Forms;
	using System.Xml.Serialization;
	using System.Security.Cryptography;
	using SourceGrid;

	// ViewInternalLogging display of internal logging.
	internal class ViewInternalLogging
	{
		// Member data.
		private Strings m_Str;
		/// <summary>
		/// Model whose m_TableArray is indexed by the TableId fields below cast to int; it also
		/// supplies the logging mode, the EGR unit and range values, and the processed flag.
		/// </summary>
		public Model m_ModelRef;
		public SourceGrid.Grid m_GridRef;
		public System.Windows.Forms.Button m_ProcessMeasurements;
		/// <summary>
		/// When checked, the raw sample count is the first item in each cell's text.
		/// </summary>
		public System.Windows.Forms.CheckBox m_ShowNrOfMeasurements;
		/// <summary>
		/// Each slot checkbox adds one value to the cell text; its label and meaning depend on the
		/// logging mode, and are set in SyncViewWithModel.
		/// </summary>
		public System.Windows.Forms.CheckBox m_ShowValuesSlot1;
		public System.Windows.Forms.CheckBox m_ShowValuesSlot2;
		public System.Windows.Forms.CheckBox m_ShowValuesSlot3;

		/// <summary>
		/// The sample-count table gives both the grid size and the divisor-like count passed to
		/// every Util call; slot tables are read at the same [i, j].
		/// </summary>
		public Model.TableId m_TableIdInternalSamplesCount ;
		public Model.TableId m_TableIdInternalLogingSlot1 ;
		public Model.TableId m_TableIdInternalLogingSlot2 ;
		public Model.TableId m_TableIdInternalLogingSlot3 ;

		/// <summary>
		/// One view serves the header and four serve the data cells; the data-cell views differ
		/// only in background colour, which reflects the sample count.
		/// </summary>
		public SourceGrid.Cells.Views.Cell m_HeaderView = new SourceGrid.Cells.Views.Cell();
		public SourceGrid.Cells.Views.Cell m_CellView = new SourceGrid.Cells.Views.Cell();
		public SourceGrid.Cells.Views.Cell m_ViewGridMore050 = new SourceGrid.Cells.Views.Cell();
		public SourceGrid.Cells.Views.Cell m_ViewGridMore100 = new SourceGrid.Cells.Views.Cell();
		public SourceGrid.Cells.Views.Cell m_ViewGridMore200 = new SourceGrid.Cells.Views.Cell();

		private Util m_Util = new Util();

		/// <summary>
		/// Placeholder text written into every data cell at init and into any cell whose count is
		/// -1 or 0.
		/// </summary>
		public const string CELL_INIT_VALUE = "--";

		// Contructor.
		public ViewInternalLogging(
			ref Model aModel,
			ref SourceGrid.Grid aGridRef,
			ref System.Windows.Forms.Button aProcessMeasurements,
			ref System.Windows.Forms.CheckBox aShowNrOfMeasurements,
			ref System.Windows.Forms.CheckBox aShowTotalFuelTrims,
			ref System.Windows.Forms.CheckBox aShowLambdaInputValues,
			ref System.Windows.Forms.CheckBox aShowKnockInputValues)
		{
			// Init member data.
			m_ModelRef = aModel;
			m_GridRef = aGridRef;
			m_ProcessMeasurements = aProcessMeasurements;
			m_ShowNrOfMeasurements = aShowNrOfMeasurements;
			// The lambda checkbox becomes slot 3 and the knock checkbox slot 2, so parameter order
			// differs from slot numbering.
			m_ShowValuesSlot1 = aShowTotalFuelTrims;
			m_ShowValuesSlot3 = aShowLambdaInputValues;
			m_ShowValuesSlot2 = aShowKnockInputValues;

			m_TableIdInternalSamplesCount = Model.TableId.TT_INTERNAL_SAMPLES_COUNT;
			m_TableIdInternalLogingSlot1 = Model.TableId.TT_INTERNAL_SLOT_1;
			m_TableIdInternalLogingSlot2 = Model.TableId.TT_INTERNAL_SLOT_2;
			m_TableIdInternalLogingSlot3 = Model.TableId.TT_INTERNAL_SLOT_3;
		}


		// Inits string table.
		public void InitStrings()
		{
			// Create string object.
			m_Str = new Strings();
		}


		// Sets up the grid and the cell views that SyncViewWithModel uses. Needs InitStrings first.
		public void InitControls()
		{
			try
			{
				m_GridRef.FixedRows = 1;
				m_GridRef.FixedColumns = 1;
				// The grid has one extra fixed row and column, so table entry [i, j] lives at grid
				// [i + 1, j + 1]; for example, a 16 x 16 table gives a 17 x 17 grid.
				m_GridRef.RowsCount = m_ModelRef.m_TableArray[(int)m_TableIdInternalSamplesCount].m_NrRows + m_GridRef.FixedRows;
				m_GridRef.ColumnsCount = m_ModelRef.m_TableArray[(int)m_TableIdInternalSamplesCount].m_NrCols + m_GridRef.FixedColumns;

				m_CellView.BackColor = System.Drawing.Color.White;
				m_ViewGridMore050.BackColor = System.Drawing.Color.FromArgb(255, 255, 160);
				m_ViewGridMore100.BackColor = System.Drawing.Color.FromArgb(160, 230, 160);
				m_ViewGridMore200.BackColor = System.Drawing.Color.FromArgb(100, 200, 100);
				foreach (SourceGrid.Cells.Views.Cell lView in new SourceGrid.Cells.Views.Cell[] { m_HeaderView, m_CellView, m_ViewGridMore050, m_ViewGridMore100, m_ViewGridMore200 })
					lView.TextAlignment = DevAge.Drawing.ContentAlignment.MiddleCenter;

				// Only data cells are created here; SyncViewWithModel assigns Value and View to
				// these existing cells, so InitControls must run before it and the table must not
				// grow afterwards.
				for (int i = m_GridRef.FixedRows; i < m_GridRef.RowsCount; i++)
					for (int j = m_GridRef.FixedColumns; j < m_GridRef.ColumnsCount; j++)
						m_GridRef[i, j] = new SourceGrid.Cells.Cell(CELL_INIT_VALUE);

				// Reads m_Str, so InitStrings must have run first; otherwise the resulting
				// exception is caught below.
				m_ProcessMeasurements.Text = m_Str.ProcessMeasurements;
				m_ShowNrOfMeasurements.Text = m_Str.ShowNumberOfMeasurements;
			}
			catch (Exception exc)
			{
				// The error is reported and not rethrown, so the grid may be left partly set up.
				MessageBox.Show("ViewInternalLogging: InitControls " + exc.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}


		// Synchronizes screen with model.
		public void SyncViewWithModel()
		{
			try
			{
				// Once measurements are processed, the button shows that state and is disabled;
				// otherwise it offers processing again.
				if (m_ModelRef.GetMeasurementsProcessed())
				{
					m_ProcessMeasurements.Text = m_Str.MeasurementsProcessed;
					m_ProcessMeasurements.Enabled = false;
				}
				else
				{
					m_ProcessMeasurements.Text = m_Str.ProcessMeasurements;
					m_ProcessMeasurements.Enabled = true;
				}

				// Set slot 1, slot 2 visibility.
				switch (m_ModelRef.m_InternalLoggingMode)
				{
					case Model.INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING:
						m_ShowValuesSlot1.Text = m_Str.ShowFuelTrimCorrection;
						m_ShowValuesSlot2.Text = m_Str.ShowKnockInput;
						m_ShowValuesSlot3.Text = m_Str.ShowLambdaValues;
						// The slot 3 checkbox is cleared as it is hidden, since the cell loop below
						// still reads its Checked state in this mode.
						m_ShowValuesSlot3.Checked = false;
						// In this mode slot 3 is hidden, so only the count, slot 1 and slot 2 can
						// appear in cells.
						m_ShowValuesSlot3.Visible = false;
						break;

					case Model.INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING:
						m_ShowValuesSlot1.Text = m_Str.ShowIgnitionAdvance;
						m_ShowValuesSlot2.Text = m_Str.ShowKnockInput;
						// This label is built from the model's EGR unit rather than from the
						// string table.
						m_ShowValuesSlot3.Text = "Egr in [" + m_ModelRef.m_EgrUnit + "]";
						m_ShowValuesSlot3.Visible = true;
						break;

					// Any other mode leaves the labels and visibility as they were, and the cell
					// loop below adds no slot values.
					default:
						break;
				}

				// Loops over table coordinates; the fixed row and column offsets are added only
				// when a grid cell is accessed.
				for (int i = 0; i < m_ModelRef.m_TableArray[(int)m_TableIdInternalSamplesCount].m_NrRows; i++)
				{
					for (int j = 0; j < m_ModelRef.m_TableArray[(int)m_TableIdInternalSamplesCount].m_NrCols; j++)
					{
						// Raw sample count stored in the internal sample count array.
						int SampleCount = m_ModelRef.m_TableArray[(int)m_TableIdInternalSamplesCount].m_TableData[i, j];
						
						// Synchronize table cell.
						if ((m_ModelRef.m_TableArray[(int)m_TableIdInternalSamplesCount].m_TableData[i, j] == -1)
							|| (SampleCount == 0)) 
						{
							// Cell is not initialized...
							m_GridRef[i + m_GridRef.FixedRows, j + m_GridRef.FixedColumns].Value = CELL_INIT_VALUE;
						}
						else
						{
							// Cell is initialized...
							string cell_value = "";

							// Show the number of measurements in the cell?
							if (m_ShowNrOfMeasurements.Checked)
							{
								cell_value += SampleCount.ToString();
							}

							switch (m_ModelRef.m_InternalLoggingMode)
							{
								case Model.INTERNAL_LOGGING_MODE.ILM_CLOSED_LOOP_LOCKED_LOGGING:
									// Show fuel trim correction in the cell?
									if (m_ShowValuesSlot1.Checked)
									{
										double FuelTrim = m_Util.CalcFuelTrim(SampleCount, m_ModelRef.m_TableArray[(int)m_TableIdInternalLogingSlot1].m_TableData[i, j]);

										// A separator is added only if an earlier item is already
										// in the text; for example, a count of 120 and a trim of
										// -3 give "120 / -3.0".
										cell_value += (m_ShowNrOfMeasurements.Checked) ? (" / "):("");
										cell_value += FuelTrim.ToString("N1");
									}

									// Show lambda sensor voltage in the view?
									if (m_ShowValuesSlot3.Checked)
									{
										double LambdaVoltage = m_Util.CalcLambdaVoltage(SampleCount, m_ModelRef.m_TableArray[(int)m_TableIdInternalLogingSlot2].m_TableData[i, j]); 

										cell_value += (m_ShowNrOfMeasurements.Checked || m_ShowValuesSlot1.Checked) ? (" / "):("");
										cell_value += LambdaVoltage.ToString("N1");
									}

									// Show knock input in the view?
									if (m_ShowValuesSlot2.Checked)
									{
										double KnockInput = m_Util.CalcMeanKnockInputDegrees(SampleCount, m_ModelRef.m_TableArray[(int)m_TableIdInternalLogingSlot3].m_TableData[i, j]);

										// The separator test lists every item that can come before
										// this one in this mode, so the text never begins with " /
										// ".
										cell_value += (m_ShowNrOfMeasurements.Checked || m_ShowValuesSlot1.Checked || m_ShowValuesSlot3.Checked) ? (" / "):("");
										cell_value += KnockInput.ToString("N1");
									}
									break;

								case Model.INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING:
									// Show Ignition advance.
									if (m_ShowValuesSlot1.Checked)
									{
										double IgnitionAdvance = m_Util.CalcMeanIgnitionAdvanceDegrees(SampleCount, m_ModelRef.m_TableArray[(int)m_TableIdInternalLogingSlot1].m_TableData[i, j]);

										cell_value += (m_ShowNrOfMeasurements.Checked ) ? (" / "):("");
										cell_value += IgnitionAdvance.ToString("N1");
									}

									// Show knock value.
									if (m_ShowValuesSlot2.Checked)
									{
										double KnockInput = m_Util.CalcMeanKnockInputDegrees(SampleCount, m_ModelRef.m_TableArray[(int)m_TableIdInternalLogingSlot2].m_TableData[i, j]);

										cell_value += (m_ShowNrOfMeasurements.Checked || m_ShowValuesSlot1.Checked) ? (" / "):("");
										cell_value += KnockInput.ToString("N1");
									}

									// Show egr voltage/afr.
									if (m_ShowValuesSlot3.Checked)
									{
										// The EGR value also depends on the model's four EGR range
										// values, and it is formatted with two decimals instead of
										// one.
										double EgrVoltageOrAfr = m_Util.CalcMeanEgrVoltageOrAfrValue(SampleCount, m_ModelRef.m_TableArray[(int)m_TableIdInternalLogingSlot3].m_TableData[i, j],
												m_ModelRef.m_EgrInLow, m_ModelRef.m_EgrInHigh, m_ModelRef.m_EgrOutLow, m_ModelRef.m_EgrOutHigh); 

										cell_value += (m_ShowNrOfMeasurements.Checked || m_ShowValuesSlot1.Checked || m_ShowValuesSlot2.Checked) ? (" / "):("");
										cell_value += EgrVoltageOrAfr.ToString("N2");
									}
									break;

								default:
									break;
							}

							// If no checkbox is checked, a cell with samples gets an empty string
							// rather than the placeholder.
							m_GridRef[i + m_GridRef.FixedRows, j + m_GridRef.FixedColumns].Value = cell_value;
						}

						// Set background color.
						int ThresholdValue = Model.MIN_SAMPLE_NR_FOR_FUEL_PROCESSING;
						// The lowest coloured tier starts at a mode-specific minimum sample count,
						// and the higher tiers are fixed.
						if (m_ModelRef.m_InternalLoggingMode == Model.INTERNAL_LOGGING_MODE.ILM_IGNITION_AND_KNOCK_LOGGING)
						{
							ThresholdValue = Model.MIN_SAMPLE_NR_FOR_KNOCK_PROCESSING;
						}

						// Colour is chosen by count alone, whatever text is shown: 200 or more
						// gives the darkest tier, 100 to 199 the middle tier, and from the
						// threshold up to 99 the lightest; for example, a count of 150 uses
						// m_ViewGridMore100.
						if (SampleCount >= 200)
							m_GridRef[i + m_GridRef.FixedRows, j + m_GridRef.FixedColumns].View = m_ViewGridMore200;
						else if (SampleCount >= 100)
							m_GridRef[i + m_GridRef.FixedRows, j + m_GridRef.FixedColumns].View = m_ViewGridMore100;
						else if (SampleCount >= ThresholdValue)
							m_GridRef[i + m_GridRef.FixedRows, j + m_GridRef.FixedColumns].View = m_ViewGridMore050;
						else
							m_GridRef[i + m_GridRef.FixedRows, j + m_GridRef.FixedColumns].View = m_CellView;

					}
				}
				
				// Auto resize grid.
				m_GridRef.AutoSizeCells();
			}
			catch (Exception exc)
			{
				// As in InitControls, failures are only shown, so cells after the failing one keep
				// their previous content.
				MessageBox.Show("ViewInternalLogging: SyncViewWithModel " + exc.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}			
		}
	}
}
