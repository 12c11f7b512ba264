/*
 * Turns logged power-run tables into power, torque and sensor curves on a ZedGraph pane, and adds
 * the measured runs to the model's fuel correction cells. SyncViewWithModel drives the whole path:
 * it clears all lists and cell totals and computes weather factors. RunPipeline then, for every
 * run, decodes the table bytes, builds a rising rpm envelope, bins it into 100 rpm steps with a
 * power estimate, and for measured runs accumulates fuel cells. CreateCurves allocates point lists
 * and line items in fixed blocks that FillCurves finds purely by position, so the two must stay in
 * step. InitStrings must run before InitControls and SyncViewWithModel, which read m_Str.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using ZedGraph;

namespace PeldaRo
{
    /// <summary>
    /// Keeps the controls handed to the constructor plus per-sync lists that SyncViewWithModel
    /// rebuilds from the model each time.
    /// </summary>
    class ViewPowerMeasurement
    {
        /// <summary>
        /// Created only by InitStrings; the button text, curve labels and pre-run text all read it,
        /// so those calls need InitStrings first.
        /// </summary>
        private Strings m_Str;

        private Util m_Util = new Util();
        private ZedGraphControl m_PowerMeasureGraph;
        private TextBox m_PreRunConditions;
        private TextBox m_PreRunRefConditions;
        private GraphPane m_PowerMeasurePane;
        private Button m_LoadPowerMeasurementButton;
        private Button m_ProcessEgrInputdataButton;

        /// <summary>
        /// Entry k holds gear and temperatures of measured run k; ConvertTableToPowerSampleList
        /// appends it and MapValuesToRpm and GetPreRunText read it back by the same k.
        /// </summary>
        private List<PreRunCondtionSample> m_PreRunConditionsArr = new List<PreRunCondtionSample>();
        /// <summary>
        /// Same layout for the reference runs.
        /// </summary>
        private List<PreRunCondtionSample> m_RefPreRunConditionsArr = new List<PreRunCondtionSample>();

        public Model m_Model;
        /// <summary>
        /// Point lists in blocks: CL_LAST per measured run, then seven mean lists, then the same
        /// for the reference runs; FillCurves finds a list only by its position here.
        /// </summary>
        private List<PointPairList> m_PointPairListArr = new List<PointPairList>();
        /// <summary>
        /// Line items grown in step with m_PointPairListArr, one per point list, so both have the
        /// same Count after each CreateCurves call.
        /// </summary>
        private List<LineItem> m_LineItemArr = new List<LineItem>();
        /// <summary>
        /// One list per measured run, each holding one RpmMappedSample per rpm bin in the same
        /// order, so index n is the same bin in every run.
        /// </summary>
        private List<List<RpmMappedSample>> m_EmbeddedPowerMeasurementContainer = new List<List<RpmMappedSample>>();
        private List<List<RpmMappedSample>> m_ReferencePowerMeasurementContainer = new List<List<RpmMappedSample>>();

        /// <summary>
        /// Peak of the mean power curve and its rpm, then the torque pair, all written by
        /// FillCurves and printed by GetPreRunText.
        /// </summary>
        private double m_MaxMeanPowerPk = 0;
        private double m_MaxMeanPowerRpm = 0;
        private double m_MaxMeanTorqueNm = 0;
        private double m_MaxMeanTorqueRpm = 0;

        /// <summary>
        /// Same peaks for the reference mean curves.
        /// </summary>
        private double m_MaxMeanPowerPkRef = 0;
        private double m_MaxMeanPowerRpmRef = 0;
        private double m_MaxMeanTorqueNmRef = 0;
        private double m_MaxMeanTorqueRpmRef = 0;

        /// <summary>
        /// Offset of each curve inside one run's block of point lists; CL_LAST is the block size.
        /// Values 0 to 6 also index the array GetCurveValues returns and the sums in FillCurves.
        /// </summary>
        private enum CURVE_LINES
        {
            CL_POWER = 0,
            CL_TORQUE = 1,
            CL_EGR_INP = 2,
            CL_IGNITION = 3,
            CL_LAMBDA = 4,
            CL_KNOCK = 5,
            CL_MAP = 6,
            CL_POWER_ZERO_REF = 7,
            CL_TORQUE_ZERO_REF = 8,
            CL_LAST = 9
        };


        /// <summary>
        /// Stores the model and controls and caches the graph's GraphPane, which all curve calls go
        /// through; nothing is drawn until InitControls and SyncViewWithModel run.
        /// </summary>
        public ViewPowerMeasurement(ref Model aModel, 
                                    ref ZedGraphControl aZgPowerGraph, 
                                    ref TextBox aTbPreRunConditions,
                                    ref TextBox aTbPreRunRefValues,
                                    ref Button aBtLoadPowerMeasurements,
                                    ref Button aBtProcessEgrInputdata)
        {
            m_Model = aModel;
            m_PowerMeasureGraph = aZgPowerGraph;
            m_PowerMeasurePane = aZgPowerGraph.GraphPane;
            m_PreRunConditions = aTbPreRunConditions;
            m_PreRunRefConditions = aTbPreRunRefValues;
            m_LoadPowerMeasurementButton = aBtLoadPowerMeasurements;
            m_ProcessEgrInputdataButton = aBtProcessEgrInputdata;

            // Hooked once here; the handler zooms to the curve nearest the double-click.
            m_PowerMeasureGraph.DoubleClick += new System.EventHandler(this.PowerGraph_DoubleClick);
        }

        /// <summary>
        /// Sets display options on the control and its pane; an exception is shown in a message box
        /// instead of being thrown, so InitControls carries on.
        /// </summary>
        private void InitGraphControll()
        {
            try
            {
                // Enable the tooltips
                m_PowerMeasureGraph.IsShowPointValues = true;
                // Tooltips show point values with one decimal.
                m_PowerMeasureGraph.PointValueFormat = "F1";

                m_PowerMeasureGraph.IsShowHScrollBar = true;
                m_PowerMeasureGraph.IsShowVScrollBar = true;
                m_PowerMeasureGraph.IsAutoScrollRange = true;
                m_PowerMeasureGraph.IsEnableSelection = true;
                m_PowerMeasureGraph.IsScrollY2 = true; // it's ok to use scroll Y2 axis, because there is no Y2 in use for this graph

                // Set the titles and axis labels
                m_PowerMeasurePane.IsFontsScaled = false;                
                m_PowerMeasurePane.Title.Text = "";                        
                m_PowerMeasurePane.Title.IsVisible = false;                        
                m_PowerMeasurePane.XAxis.Title.IsVisible = false;
                m_PowerMeasurePane.XAxis.IsVisible = true;
                m_PowerMeasurePane.YAxis.Title.IsVisible = false;
                m_PowerMeasurePane.YAxis.MinSpace = 0;
                m_PowerMeasurePane.Y2Axis.IsVisible = true;
                m_PowerMeasurePane.Y2Axis.Title.IsVisible = false;

                // Alpha 25 makes the vertical grid lines faint, and DashOff 0 draws them solid.
                m_PowerMeasurePane.XAxis.MajorGrid.Color = Color.FromArgb( 25, 40, 40, 40 );
                m_PowerMeasurePane.XAxis.MajorGrid.DashOff = 0;
                m_PowerMeasurePane.XAxis.MajorGrid.IsZeroLine = true;

                // Show the y axis grid
                m_PowerMeasurePane.YAxis.MajorGrid.IsVisible = true;
                m_PowerMeasurePane.YAxis.MajorGrid.Color = Color.FromArgb(25, 40, 40, 40);
                m_PowerMeasurePane.YAxis.MajorGrid.DashOff = 0;

                // Fill the axis background with with white
                m_PowerMeasurePane.Chart.Fill = new Fill( Color.White, Color.FromArgb(200,200,255 ), -45.0f );

                m_PowerMeasurePane.Legend.IsVisible = true;
                m_PowerMeasurePane.Legend.Position = LegendPos.TopCenter;
                // Legend entries are listed in reverse order of adding, so later-added curves come
                // first.
                m_PowerMeasurePane.Legend.IsReverse = true;

                // Y starts at 0 and X at 1000, the lowest rpm bin RunPipeline maps; the
                // double-click zoom later replaces these limits.
                m_PowerMeasureGraph.MasterPane.PaneList[0].YAxis.Scale.Min = 0;
                m_PowerMeasureGraph.MasterPane.PaneList[0].XAxis.Scale.Min = 1000;
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewPowerMeasurement: InitGraphControll " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }


        /// <summary>
        /// Zooms the X axis and both Y axes to the bounding box of the curve nearest a
        /// double-click.
        /// </summary>
        private void PowerGraph_DoubleClick(object sender, System.EventArgs e)
        {
            try
            {
                //Cast the provided argument into a MouseEventArgs object
	            System.Windows.Forms.MouseEventArgs me = (System.Windows.Forms.MouseEventArgs)e;

	            //Determine the location within the GraphPane, convert from PixelPoints to floats
	            PointF mousePt = new PointF( me.X, me.Y);


	            //Variable to house the object that was double-clicked
	            object nearestObject;

	            //Variable to determine the index of the object that was double-clicked
	            int index;

	            //Get the nearest object to where we double-clicked
	            using (Graphics lGraphics = m_PowerMeasureGraph.CreateGraphics())
	                m_PowerMeasureGraph.GraphPane.FindNearestObject(mousePt, lGraphics, out nearestObject, out index );
                
	            //If we found something, zoom to it
	            if (nearestObject != null)
                {
                    // Starting bounds for the min/max scan; the points of the curve narrow them to
                    // its extent.
                    double curveXMin = 10000;
                    double curveXMax = 0;
                    double curveYMin = 10000;
                    double curveYMax = 0;

                    // This cast throws InvalidCastException when the nearest object is not a
                    // LineItem, such as a legend or axis; the empty catch below makes such a click
                    // do nothing.
                    for (int i = 0; i < ((LineItem)nearestObject).Points.Count; i++)
                    {
                        if (curveXMin > ((LineItem)nearestObject).Points[i].X)
                            curveXMin = ((LineItem)nearestObject).Points[i].X;
                        if (curveXMax < ((LineItem)nearestObject).Points[i].X)
                            curveXMax = ((LineItem)nearestObject).Points[i].X;
                        if (curveYMin > ((LineItem)nearestObject).Points[i].Y)
                            curveYMin = ((LineItem)nearestObject).Points[i].Y;
                        if (curveYMax < ((LineItem)nearestObject).Points[i].Y)
                            curveYMax = ((LineItem)nearestObject).Points[i].Y;

                    }

                    // Pads the extent by 250 on X and 10 on Y: a curve over 2000 to 6000 rpm and
                    // 20 to 110 zooms to 1750 to 6250 and 10 to 120.
                    m_PowerMeasureGraph.MasterPane.PaneList[0].XAxis.Scale.Min = curveXMin - 250;
                    m_PowerMeasureGraph.MasterPane.PaneList[0].XAxis.Scale.Max = curveXMax + 250;
                    m_PowerMeasureGraph.MasterPane.PaneList[0].YAxis.Scale.Min = curveYMin - 10;
                    m_PowerMeasureGraph.MasterPane.PaneList[0].YAxis.Scale.Max = curveYMax + 10;
                    // Y2 gets the same range as Y so both sides match after the zoom.
                    m_PowerMeasureGraph.MasterPane.PaneList[0].Y2Axis.Scale.Min = curveYMin - 10;
                    m_PowerMeasureGraph.MasterPane.PaneList[0].Y2Axis.Scale.Max = curveYMax + 10;

	                //Refresh the GraphPane
                    m_PowerMeasureGraph.AxisChange();
                    // AxisChange on the line above applies the new scales to the layout before
                    // this repaint.
                    m_PowerMeasureGraph.Invalidate();
                }
            }
            catch (InvalidCastException)
            {
            }
            catch (Exception exc)
            {
                MessageBox.Show("ViewPowerMeasurement: PowerGraph_DoubleClick " + exc.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Resets the view to its empty state: graph options set, pre-run texts blank and both
        /// buttons disabled until SyncViewWithModel finds measured runs.
        /// </summary>
        public void InitControls()
        {
            InitGraphControll();
            m_PreRunConditions.Text = "";
            m_PreRunRefConditions.Text = ""; 
            m_LoadPowerMeasurementButton.Enabled = false;
            m_ProcessEgrInputdataButton.Text = m_Str.ButtonPowerMeasurementProcess;
            m_ProcessEgrInputdataButton.Enabled = false;
        }

        /// <summary>
        /// Empties every per-sync list and the pane's curves and zeroes the totals in each fuel
        /// correction cell. SyncViewWithModel calls it first because FillFuelCorrArr only adds to
        /// those totals and CreateCurves indexes its lists from zero; without it each sync would
        /// add onto the last one's totals and curve blocks.
        /// </summary>
        public void ClearContainters()
        {
            m_PreRunConditionsArr.Clear();
            m_RefPreRunConditionsArr.Clear();
            m_PowerMeasurePane.CurveList.Clear();
            m_PointPairListArr.Clear();
            m_LineItemArr.Clear();
            m_EmbeddedPowerMeasurementContainer.Clear();
            m_ReferencePowerMeasurementContainer.Clear();
            // Walks the whole NR_OF_ROWS by NR_OF_COLS grid, the same bounds FillFuelCorrArr
            // checks before adding.
            for (int i = 0; i < Model.FUEL_COR_CLASS.NR_OF_ROWS; i++)
            {
                for (int j = 0; j < Model.FUEL_COR_CLASS.NR_OF_COLS; j++)
                {
                    m_Model.m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalCounts = 0;
                    m_Model.m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalEgrIn = 0;
                    m_Model.m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalEgrIn = 0;
                    m_Model.m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalMap = 0;
                    m_Model.m_FuelCorClass.m_FuelCorrArr[i, j].m_TotalRpm = 0;
                }
            }
        }


        /// <summary>
        /// Adds point lists and line items for one container: a block of CL_LAST per run, then,
        /// when the container has runs, seven mean curves. Per-run slots are found by the absolute
        /// index t + k*CL_LAST, counted from the start of both lists, not from where this call
        /// began.
        /// </summary>
        private void CreateCurves(ref List<List<RpmMappedSample>> aPowerMeasurementContainer, bool aRefGraph)
        {
            for (int k = 0; k < aPowerMeasurementContainer.Count; k++)
            {
                for (int i = 0; i < (int)CURVE_LINES.CL_LAST; i++)
                {

                    // Nine new point lists per run, one for each CURVE_LINES value below CL_LAST.
                    m_PointPairListArr.Add(new PointPairList());
                }
	                
                // Appending a placeholder grows the list by one; the next line stores the curve
                // AddCurve put on the pane at slot t + k*CL_LAST.
                m_LineItemArr.Add(new LineItem("Power"));
                m_LineItemArr[((int)CURVE_LINES.CL_POWER) + k*(int)CURVE_LINES.CL_LAST] = m_PowerMeasurePane.AddCurve("Power", m_PointPairListArr[((int)CURVE_LINES.CL_POWER) + k*(int)CURVE_LINES.CL_LAST], Color.Gray, SymbolType.None);
                // Per-run power and torque are gray and kept out of the legend; the mean curves
                // carry the labels.
                m_LineItemArr[((int)CURVE_LINES.CL_POWER) + k*(int)CURVE_LINES.CL_LAST].Label.IsVisible = false;

                m_LineItemArr.Add(new LineItem("Torque"));
                m_LineItemArr[((int)CURVE_LINES.CL_TORQUE) + k * (int)CURVE_LINES.CL_LAST] = m_PowerMeasurePane.AddCurve("Torque", m_PointPairListArr[((int)CURVE_LINES.CL_TORQUE) + k*(int)CURVE_LINES.CL_LAST], Color.Gray, SymbolType.None);
                m_LineItemArr[((int)CURVE_LINES.CL_TORQUE) + k * (int)CURVE_LINES.CL_LAST].Label.IsVisible = false;

                m_LineItemArr.Add(new LineItem("EgrInput"));
                m_LineItemArr[((int)CURVE_LINES.CL_EGR_INP) + k * (int)CURVE_LINES.CL_LAST] = m_PowerMeasurePane.AddCurve("EgrInput", m_PointPairListArr[((int)CURVE_LINES.CL_EGR_INP) + k*(int)CURVE_LINES.CL_LAST], Color.Red, SymbolType.None);
                // Only the first measured run shows legend entries, so each quantity is listed
                // once however many runs there are.
                m_LineItemArr[((int)CURVE_LINES.CL_EGR_INP) + k * (int)CURVE_LINES.CL_LAST].Label.IsVisible = (k==0) && !aRefGraph;
                m_LineItemArr[((int)CURVE_LINES.CL_EGR_INP) + k * (int)CURVE_LINES.CL_LAST].Label.Text = "EGR input";

                m_LineItemArr.Add(new LineItem("Ignition"));
                m_LineItemArr[((int)CURVE_LINES.CL_IGNITION) + k * (int)CURVE_LINES.CL_LAST] = m_PowerMeasurePane.AddCurve("Ignition", m_PointPairListArr[((int)CURVE_LINES.CL_IGNITION) + k * (int)CURVE_LINES.CL_LAST], Color.Blue, SymbolType.None);
                m_LineItemArr[((int)CURVE_LINES.CL_IGNITION) + k * (int)CURVE_LINES.CL_LAST].Label.IsVisible = (k == 0 && !aRefGraph);
                m_LineItemArr[((int)CURVE_LINES.CL_IGNITION) + k * (int)CURVE_LINES.CL_LAST].Label.Text = m_Str.PmGraphLabelIgnition;

                m_LineItemArr.Add(new LineItem("Lambda"));
                m_LineItemArr[((int)CURVE_LINES.CL_LAMBDA) + k * (int)CURVE_LINES.CL_LAST] = m_PowerMeasurePane.AddCurve("Lambda", m_PointPairListArr[((int)CURVE_LINES.CL_LAMBDA) + k * (int)CURVE_LINES.CL_LAST], Color.Green, SymbolType.None);
                m_LineItemArr[((int)CURVE_LINES.CL_LAMBDA) + k * (int)CURVE_LINES.CL_LAST].Label.IsVisible = (k == 0 && !aRefGraph);
                m_LineItemArr[((int)CURVE_LINES.CL_LAMBDA) + k * (int)CURVE_LINES.CL_LAST].Label.Text = m_Str.PmGraphLabelLamda;

                m_LineItemArr.Add(new LineItem("Knock"));
                m_LineItemArr[((int)CURVE_LINES.CL_KNOCK) + k * (int)CURVE_LINES.CL_LAST] = m_PowerMeasurePane.AddCurve("Knock", m_PointPairListArr[((int)CURVE_LINES.CL_KNOCK) + k * (int)CURVE_LINES.CL_LAST], Color.Purple, SymbolType.None);
                m_LineItemArr[((int)CURVE_LINES.CL_KNOCK) + k * (int)CURVE_LINES.CL_LAST].Label.Text = m_Str.PmGraphLabelKnock;
                m_LineItemArr[((int)CURVE_LINES.CL_KNOCK) + k * (int)CURVE_LINES.CL_LAST].Label.IsVisible = (k == 0 && !aRefGraph);

                m_LineItemArr.Add(new LineItem("Map"));
                m_LineItemArr[((int)CURVE_LINES.CL_MAP) + k * (int)CURVE_LINES.CL_LAST] = m_PowerMeasurePane.AddCurve("Map", m_PointPairListArr[((int)CURVE_LINES.CL_MAP) + k * (int)CURVE_LINES.CL_LAST], Color.YellowGreen, SymbolType.None);
                m_LineItemArr[((int)CURVE_LINES.CL_MAP) + k * (int)CURVE_LINES.CL_LAST].Label.IsVisible = (k == 0 && !aRefGraph);
                m_LineItemArr[((int)CURVE_LINES.CL_MAP) + k * (int)CURVE_LINES.CL_LAST].Label.Text = m_Str.PmGraphLabelMap;

                m_LineItemArr.Add(new LineItem("Power"));
                // The two zero-reference curves get point lists and line items but no legend
                // entry.
                m_LineItemArr[((int)CURVE_LINES.CL_POWER_ZERO_REF) + k * (int)CURVE_LINES.CL_LAST] = m_PowerMeasurePane.AddCurve("Power", m_PointPairListArr[((int)CURVE_LINES.CL_POWER_ZERO_REF) + k*(int)CURVE_LINES.CL_LAST], Color.Red, SymbolType.None);
                m_LineItemArr[((int)CURVE_LINES.CL_POWER_ZERO_REF) + k * (int)CURVE_LINES.CL_LAST].Label.IsVisible = false;

                m_LineItemArr.Add(new LineItem("Torque"));
                m_LineItemArr[((int)CURVE_LINES.CL_TORQUE_ZERO_REF) + k * (int)CURVE_LINES.CL_LAST] = m_PowerMeasurePane.AddCurve("Torque", m_PointPairListArr[((int)CURVE_LINES.CL_TORQUE_ZERO_REF) + k*(int)CURVE_LINES.CL_LAST], Color.Green, SymbolType.None);
                m_LineItemArr[((int)CURVE_LINES.CL_TORQUE_ZERO_REF) + k * (int)CURVE_LINES.CL_LAST].Label.IsVisible = false;
            }

            // The seven mean curves are added only when the container has runs; FillCurves returns
            // early for an empty container, so it never looks for them.
            if (aPowerMeasurementContainer.Count > 0)
            {
                // Reference means are all black with torque and power at width 1; measured means
                // keep per-quantity colors with torque and power at width 2.
                Color ColBlackOrGreen = aRefGraph ? Color.Black : Color.Green;
                float fLineWidth = aRefGraph ? 1.0f : 2.0f;

                m_LineItemArr.Add(new LineItem("Torque"));
                m_PointPairListArr.Add(new PointPairList());
                // Because both lists grow together, Count - 1 of the line items is also the index
                // of the point list just added.
                m_LineItemArr[m_LineItemArr.Count - 1] = m_PowerMeasurePane.AddCurve("Torque", m_PointPairListArr[m_LineItemArr.Count - 1], ColBlackOrGreen, SymbolType.None);
                m_LineItemArr[m_LineItemArr.Count - 1].Line.Width = fLineWidth;
                // The reference torque label names the reference while its power label is hidden
                // below, so the reference shows one legend entry.
                m_LineItemArr[m_LineItemArr.Count - 1].Label.Text = aRefGraph ? m_Str.PmReference : m_Str.PmGraphLabelTorque;

                Color ColBlackOrRed = aRefGraph ? Color.Black : Color.Red;
                m_LineItemArr.Add(new LineItem("Power"));
                m_PointPairListArr.Add(new PointPairList());
                m_LineItemArr[m_LineItemArr.Count - 1] = m_PowerMeasurePane.AddCurve("Power", m_PointPairListArr[m_LineItemArr.Count - 1], ColBlackOrRed, SymbolType.None);
                m_LineItemArr[m_LineItemArr.Count - 1].Label.IsVisible = !aRefGraph;
				m_LineItemArr[m_LineItemArr.Count-1].Line.Width = fLineWidth;
                m_LineItemArr[m_LineItemArr.Count - 1].Label.Text = m_Str.PmGraphLabelPower;

                Color ColBlackOrRed2 = aRefGraph ? Color.Black : Color.Red;
                m_LineItemArr.Add(new LineItem("RefEgr"));
                m_PointPairListArr.Add(new PointPairList());
                m_LineItemArr[m_LineItemArr.Count - 1] = m_PowerMeasurePane.AddCurve("RefEgr", m_PointPairListArr[m_LineItemArr.Count - 1], ColBlackOrRed2, SymbolType.None);
                // The EGR to MAP mean curves are thin and unlabeled.
                m_LineItemArr[m_LineItemArr.Count - 1].Label.IsVisible = false;
                m_LineItemArr[m_LineItemArr.Count - 1].Line.Width = 1.0f;

                Color ColBlackOrBlue = aRefGraph ? Color.Black : Color.Blue;
                m_LineItemArr.Add(new LineItem("RefIgn"));
                m_PointPairListArr.Add(new PointPairList());
                m_LineItemArr[m_LineItemArr.Count - 1] = m_PowerMeasurePane.AddCurve("RefIgn", m_PointPairListArr[m_LineItemArr.Count - 1], ColBlackOrBlue, SymbolType.None);
                m_LineItemArr[m_LineItemArr.Count - 1].Label.IsVisible = false;
                m_LineItemArr[m_LineItemArr.Count - 1].Line.Width = 1.0f;

                Color ColBlackOrGreen2 = aRefGraph ? Color.Black : Color.Green;
                m_LineItemArr.Add(new LineItem("RefLambda"));
                m_PointPairListArr.Add(new PointPairList());
                m_LineItemArr[m_LineItemArr.Count - 1] = m_PowerMeasurePane.AddCurve("RefLambda", m_PointPairListArr[m_LineItemArr.Count - 1], ColBlackOrGreen2, SymbolType.None);
                m_LineItemArr[m_LineItemArr.Count - 1].Label.IsVisible = false;
                m_LineItemArr[m_LineItemArr.Count - 1].Line.Width = 1.0f;

                Color ColBlackOrPurple = aRefGraph ? Color.Black : Color.Purple;
                m_LineItemArr.Add(new LineItem("RefKnock"));
                m_PointPairListArr.Add(new PointPairList());
                m_LineItemArr[m_LineItemArr.Count - 1] = m_PowerMeasurePane.AddCurve("RefKnock", m_PointPairListArr[m_LineItemArr.Count - 1], ColBlackOrPurple, SymbolType.None);
                m_LineItemArr[m_LineItemArr.Count - 1].Label.IsVisible = false;
                m_LineItemArr[m_LineItemArr.Count - 1].Line.Width = 1.0f;

                Color ColBlackOrYellowGreen = aRefGraph ? Color.Black : Color.YellowGreen;
                m_LineItemArr.Add(new LineItem("RefMap"));
                m_PointPairListArr.Add(new PointPairList());
                m_LineItemArr[m_LineItemArr.Count - 1] = m_PowerMeasurePane.AddCurve("RefMap", m_PointPairListArr[m_LineItemArr.Count - 1], ColBlackOrYellowGreen, SymbolType.None);
                m_LineItemArr[m_LineItemArr.Count - 1].Label.IsVisible = false;
                m_LineItemArr[m_LineItemArr.Count - 1].Line.Width = 1.0f;
            }

        }
      
      
        /// <summary>
        /// Decodes run aPowerRunIdx: the first three cells become a new pre-run entry, the rest are
        /// read as 7-byte records into PowerSamples, and EGR is then shifted by the model's delay.
        /// The entry is appended but then written through aPowerRunIdx, so the list must hold
        /// exactly aPowerRunIdx entries on entry, as RunPipeline's cleared list and ascending k
        /// give.
        /// </summary>
        private void ConvertTableToPowerSampleList(ref List<DataTable> aPowerSampleTableList, int aPowerRunIdx, ref List<PowerSample> aPowerSampleArr, ref List<PreRunCondtionSample>  aPreRunConditionsArr)
        {
            // Counts cells across the whole table in row-major order, never reset per row, so only
            // the first three cells of the table are pre-run values.
            int iCol = 0;
            List<byte> lByteLst = new List<byte>();

            PreRunCondtionSample preRun = new PreRunCondtionSample();
            aPreRunConditionsArr.Add(preRun);

            for (int i = 0; i < aPowerSampleTableList[aPowerRunIdx].m_NrRows; i++)
                {
                    for (int j = 0; j < aPowerSampleTableList[aPowerRunIdx].m_NrCols; j++)
                    {
                        byte item = (byte)(aPowerSampleTableList[aPowerRunIdx].m_TableData[i, j]);
                        iCol++;
                        if (iCol > 3)
                        {
                            lByteLst.Add(item);
                        }
                        else
                        {
                            if (iCol == 1)
                            {
                                // Cell 1 is the selected gear, which later picks the gear
                                // constants in MapValuesToRpm.
                                aPreRunConditionsArr[(aPowerRunIdx)].m_SelectedGear = (byte)aPowerSampleTableList[aPowerRunIdx].m_TableData[i, j];
                            }
                            else if (iCol == 2)
                            {
                                // Cell 2 is turned into intake air temperature by Util according
                                // to the model's sensor type.
                                aPreRunConditionsArr[(aPowerRunIdx)].m_InletAirTemp = m_Util.ConvertAirIntakeTemp((byte)aPowerSampleTableList[aPowerRunIdx].m_TableData[i, j], m_Model.GetIATSensorType());
                            }
                            else if (iCol == 3)
                            {
                                // Cell 3 is stored less 40, so a byte of 130 gives 90.
                                aPreRunConditionsArr[(aPowerRunIdx)].m_CoolantAirTemp = ((byte)aPowerSampleTableList[aPowerRunIdx].m_TableData[i, j]) - 40;
                            }
                        }
                    }
                }

                // manche Bytes aus der Datei ignorieren wir, außerdem ignorieren wir die letzte Zeile - denn sie ist möglicherweise nocht nicht vollständig geschrieben
                for (int i = 0; i < lByteLst.Count - 7; i += 7)
                {
                    // Each record from offset i holds rpm high and low bytes, EGR, ignition,
                    // lambda, knock and MAP. The Count - 7 bound leaves out the last record even
                    // when complete: with 21 bytes, and with 20, only offsets 0 and 7 are read.
                    PowerSample newSample = new PowerSample();
                    // m_Idx is the record's byte offset, a multiple of 7, not a sample count.
                    newSample.m_Idx = i;
                    // Raw rpm is big-endian over two bytes, for example 18 and 52 give 18 * 256 +
                    // 52 = 4660 before Util converts it.
                    newSample.m_Rpm = m_Util.ConvertToRpm(lByteLst[i] * 256 + lByteLst[i + 1]);
                    newSample.m_EgrFeedback = lByteLst[i + 2];
                    newSample.m_Ignition = lByteLst[i + 3];
                    newSample.m_Lambda = lByteLst[i + 4];
                    newSample.m_Knock = lByteLst[i + 5];
                    // MAP conversion depends on whether the model reports its 300 kPa fix as
                    // active.
                    newSample.m_Map = m_Util.ConvertByte2MapValue(lByteLst[i + 6], m_Model.Is300kPaFixActive());
                    // Zero-rpm records are dropped, so list positions no longer match record
                    // positions and later time stamps count only kept samples.
                    if (newSample.m_Rpm > 0)
                        aPowerSampleArr.Add(newSample);
                }


                // Shifts EGR earlier by j samples, j being the model's delay times 0.064 rounded:
                // a delay of 250 gives 16, so sample 0 takes sample 16's EGR. Walking forward
                // reads entries not yet overwritten, so values move by exactly j; the last j
                // samples keep their own, and j of 0 changes nothing.
                for (int j = (int)Math.Round(m_Model.m_EgrInDelay * 0.064), i = 0; i < aPowerSampleArr.Count; i++)
                {
                    if (i + j < aPowerSampleArr.Count)
                    {
                        aPowerSampleArr[i].m_EgrFeedback = aPowerSampleArr[(i + j)].m_EgrFeedback;
                    }
                }
        }

        /// <summary>
        /// Builds a rising rpm envelope: for each start i from 11 to Count - 21 it sums 20 samples
        /// forward, and only when that sum beats every earlier one does sample i get rpm and
        /// ignition means and a time stamp. All other samples keep RpmMean and time stamp at 0, and
        /// with fewer than 32 samples none is set.
        /// </summary>
        private void CalculateMeanValues(int aPowerRunIdx, ref List<PowerSample> aPowerSampleArr)
        {
            // since rpm increases over time, find maximum per range ..

            double lMaxRpm = 0;

            for (int i = 0; i < (aPowerSampleArr.Count - 20); i++)
            {
                double lSumRpm = 0;
                double lSumIgnition = 0;

                int iMeanCnt = 0;
                // For i of 10 or less both sums stay 0, which never beats the starting maximum, so
                // an iMeanCnt of 0 is never used as a divisor.
                if ((i > 10) && (i < aPowerSampleArr.Count-10))
                {
                    // mean valaues for 20 samples ( = 20/64 Sec)
                    for  (int k = 0; k  < 20; k ++)
                    {
                        iMeanCnt++;
                        lSumRpm = lSumRpm + aPowerSampleArr[i + k].m_Rpm;
                        lSumIgnition = lSumIgnition + aPowerSampleArr[i + k].m_Ignition;
                    }
                }

                // Comparing sums ranks windows the same as comparing means, since every counted
                // window has 20 samples.
                if (lSumRpm > lMaxRpm)
                {
                    lMaxRpm = lSumRpm;
                    aPowerSampleArr[i].m_RpmMean = lSumRpm / iMeanCnt;
                    aPowerSampleArr[i].m_IgnitionMean = lSumIgnition / iMeanCnt;
                    // Assumes 64 samples per second: i = 128 gives 2.0 s.
                    aPowerSampleArr[i].m_TimeStamp_sec = i / 64.0;
                }
            }
        }

        /// <summary>
        /// For each rpm bin, averages the rpm rise and timing of envelope samples near it,
        /// estimates power from kinetic energy change plus drag, and appends one RpmMappedSample
        /// per bin, all zero when the bin has no data. The fixed one-per-bin count keeps bin n
        /// aligned across runs for FillCurves. Needs CalculateMeanValues to have run and the
        /// pre-run entry for aPowerRunIdx to exist.
        /// </summary>
        private void MapValuesToRpm(int aPowerRunIdx, ref List<PowerSample> aPowerSampleArr, ref List<RpmMappedSample> aResultRpmList, ref List<PreRunCondtionSample> aPreRunConditionsArr,
                                     int aMinRpm, int aMaxRpm, int aDeltaRpm, double aCarWeightExclRot_Kg, double aTireCircumference, double aWeatherCorrection, double aAirDensity)
        {
            // With RunPipeline's 1000, 7000 and 100 this gives 60 bins, 1000 to 6900.
            for (int iRpm = aMinRpm; iRpm < aMaxRpm; iRpm += aDeltaRpm)
            {
                double lMaxRpm = 0;
                double lSumTimeStamp = 0;
                double lSumIgnition = 0;
                double lSumKnock = 0;
                double lSumRpm = 0;
                double lSumDeltaTime = 0;
                int lSumCnt = 0;

                RpmMappedSample newSample = new RpmMappedSample();
                // Stops 10 before the end because each match looks 10 samples ahead.
                for (int i = 0; i < (aPowerSampleArr.Count - 10); i++)
                {
                    // Raw peak rpm of the run, used below to drop bins within 150 of it.
                    if (lMaxRpm < aPowerSampleArr[i].m_Rpm)
                    {
                        lMaxRpm = aPowerSampleArr[i].m_Rpm;
                    }

                    // Only envelope samples can match: samples left at RpmMean 0 lie outside plus
                    // or minus 150 of any bin from 1000 up.
                    if ((iRpm >= (aPowerSampleArr[i].m_RpmMean - 150)) && (iRpm <= (aPowerSampleArr[i].m_RpmMean + 150)))
                    {
                        double LastTime_minus_FirstTime = aPowerSampleArr[i + 10].m_TimeStamp_sec - aPowerSampleArr[i].m_TimeStamp_sec;
                        double RpmMean_minus_LastRpmMean = aPowerSampleArr[i + 10].m_RpmMean - aPowerSampleArr[i].m_RpmMean;
                        // Needs a higher mean rpm 10 samples later; if that later sample is off
                        // the envelope its mean is 0 and the pair is dropped.
                        if (RpmMean_minus_LastRpmMean > 0)
                        {
                            lSumCnt++;
                            lSumDeltaTime += LastTime_minus_FirstTime;
                            lSumRpm += RpmMean_minus_LastRpmMean;
                            lSumIgnition += aPowerSampleArr[i].m_Ignition;
                            lSumKnock += aPowerSampleArr[i].m_Knock;
                            lSumTimeStamp += aPowerSampleArr[i].m_TimeStamp_sec;
                        }
                    }
                }

                // Bins without a rising pair, or within 150 of the raw peak, keep an all-zero
                // sample, which later code treats as empty through its zero rpm.
                if ((lSumRpm > 0) && (lSumCnt > 0) && (iRpm <= (lMaxRpm - 150)))
                {
                    // Stretches the bin rpm around 2750 by 5.5 percent: 4000 becomes 4068.75 and
                    // 2000 becomes 1958.75; curves, lookups and fuel cells all use this mapped
                    // rpm.
                    newSample.m_RpmMappedRpm = iRpm + (iRpm - 2750)*0.055;
                    newSample.m_RpmMappedRpmDelta = lSumRpm / lSumCnt;
                    newSample.m_RpmMappedIgnition = lSumIgnition / lSumCnt;
                    newSample.m_RpmMappedKnock = lSumKnock / lSumCnt;
                    newSample.m_RpmMappedTimeStamp_sec = lSumTimeStamp / lSumCnt;
                    newSample.m_RpmMappedTimeStampDelta_sec = lSumDeltaTime / lSumCnt;

                    double Fz = 0;
                    double msFz = 0;
                    double C0 = 0;
                    double C1 = 0;
                    double C2 = 0;
                    double transmissionRatio = 0;

                    // Gear constants; any gear value outside 1 to 5 gets the gear 2 set through
                    // default.
                    switch (aPreRunConditionsArr[aPowerRunIdx].m_SelectedGear)
                    {
                        case 1:
                        {
                            transmissionRatio = 3.577;
                            Fz = 0.0;
                            msFz = 1.35;
                            C0 = 1.0;
                            C1 = 1.2;
                            C2 = 15;
                        }
                        break;
                        case 2:
                        default:
                        {
                            transmissionRatio = 2.02;
                            Fz = 0.0;
                            msFz = 1.16;
                            C0 = 1.0;
                            C1 = 2.0;
                            C2 = 25;
                        }
                        break;
                        case 3:
                        {
                            transmissionRatio = 1.348;
                            Fz = 0.0;
                            msFz = 1.08;
                            C0 = 1.0;
                            C1 = 1.0;
                            C2 = 25;
                        }
                        break;
                        case 4:
                        {
                            transmissionRatio = 0.977;
                            Fz = 0.0;
                            msFz = 1.04;
                            C0 = 1.0;
                            C1 = 1.0;
                            C2 = 25;
                        }
                        break;
                        case 5:
                        {
                            transmissionRatio = 0.809;
                            Fz = 0.0;
                            msFz = 0.85;
                            C0 = 1.0;
                            C1 = 1.4;
                            C2 = 25;
                        }
                        break;
                    }
		
		            // here for back axle-ratio 3,95  
		            // Geschwindigkeit =  RAD/Umdrehung / Getriebeübersetzung (Gangabhängig) / Hinterachsgetriebe-Übersetzung 

		            // jetzt: Umfang in m

                    double geschwindigkeitVor_m_sec = (((newSample.m_RpmMappedRpm) / transmissionRatio) / (3.95*60.0)/1000.0) * aTireCircumference;  // 1/1000*Umfang*60 sec
                    // Speed before (line above) and after the average rpm rise: rpm over gear
                    // ratio, over 3.95 times 60, over 1000, times the circumference. For 4000 rpm
                    // in gear 3 (1.348) and a circumference of 1900 this is about 23.8.
                    double geschwindigkeitNachher_m_sec = (((newSample.m_RpmMappedRpm + newSample.m_RpmMappedRpmDelta) / transmissionRatio) / (3.95*60.0)/1000.0) * aTireCircumference;  // 1/1000*Umfang*60 sec
                            
                    // 2. Gesammte kinetische Energie: Fahrzeug + Rotierende Massen
                    double aCarEnergieVor = 0.5* (aCarWeightExclRot_Kg - 100.0) * (geschwindigkeitVor_m_sec*geschwindigkeitVor_m_sec);
                    // Both energies use the car weight less 100.
                    double aCarEnergieNachher = 0.5* (aCarWeightExclRot_Kg - 100.0) * (geschwindigkeitNachher_m_sec*geschwindigkeitNachher_m_sec);
                    // Energy change over the mean time of a 10-sample step, scaled by the gear's
                    // msFz.
                    double TransCarKinetikJoule = (aCarEnergieNachher - aCarEnergieVor) / newSample.m_RpmMappedTimeStampDelta_sec * msFz;

                    // The rotating-mass term divides rpm by 2 pi and by 60, squares it, multiplies
                    // by 50 and scales the change by C0.
                    double omegaVor = ((newSample.m_RpmMappedRpm) / (2.0 * Math.PI)) / 60.0;
                    double omegaNachher = ((newSample.m_RpmMappedRpm + newSample.m_RpmMappedRpmDelta) / (2.0 * Math.PI)) / 60.0;
                    
                    // 3. Rotierende Massen: 50 kgm2
                    double bRotVor = 50.0 * (omegaVor * omegaVor);
                    double bRotNachher = 50.0 * (omegaNachher * omegaNachher);
                    double TransRotMassenKinetikJoule = (bRotNachher - bRotVor) / newSample.m_RpmMappedTimeStampDelta_sec * C0;

                    // 4. Luftwiderstand: Luftdichte [kg /m3] * Querschnittsfläche [m2] * (geschw.[m/sec])^3 / 2 * cw-Wert
                    double AirResistance = aAirDensity * 0.631 * geschwindigkeitVor_m_sec * geschwindigkeitVor_m_sec * geschwindigkeitVor_m_sec * C1 / 2.0;

                    // 5. Reifenrollwiderstand (gechwindigkeit in m /sec) / Sekunde * Reibung
                    double Reifenwiderstand = aCarWeightExclRot_Kg * 0.02 * geschwindigkeitVor_m_sec * C2;

                    // The four terms are summed, divided by 735.5, multiplied by 1.12 and the
                    // weather factor from SyncViewWithModel, plus Fz, which every gear sets to 0;
                    // air drag grows with speed cubed and rolling drag with speed.
                    newSample.m_RpmMappedPowerPK = ((TransCarKinetikJoule + TransRotMassenKinetikJoule + AirResistance + Reifenwiderstand) / 735.5) * 1.12 * aWeatherCorrection + Fz;
                }
                // Added whether filled or not, so every run yields the same number of entries.
                aResultRpmList.Add(newSample);
            }

            // Fills lambda, MAP and EGR for the bins just built from raw samples rather than the
            // envelope.
            MapNonSmoothedValuesToRpm( ref aPowerSampleArr, ref aResultRpmList);
        }




        /// <summary>
        /// For each filled bin, copies lambda, MAP and EGR from the first sample in log order whose
        /// raw rpm exceeds the bin's mapped rpm; with no such sample all three stay 0.
        /// </summary>
        private void MapNonSmoothedValuesToRpm(ref List<PowerSample> aPowerSampleArr, ref List<RpmMappedSample> aResultRpmList)
        {

            // no smoothing needed
		for(int iRpm = 0; iRpm < aResultRpmList.Count; ++iRpm)
		{
			// Empty bins keep zero rpm and are skipped.
			if(aResultRpmList[iRpm].m_RpmMappedRpm > 0)
			{
				// Werte von lamda/egr/map beim ersten Sample oberhalb dieser Drehzahl hernehmen

				for (int i=0; i<aPowerSampleArr.Count;++i)
				{
					// The EGR taken here is already shifted by the delay applied during decoding.
					if(aResultRpmList[iRpm].m_RpmMappedRpm < aPowerSampleArr[i].m_Rpm)
					{
						aResultRpmList[iRpm].m_RpmMappedLambda = aPowerSampleArr[i].m_Lambda ;
						aResultRpmList[iRpm].m_RpmMappedMap = aPowerSampleArr[i].m_Map ;
						aResultRpmList[iRpm].m_RpmMappedEgr = aPowerSampleArr[i].m_EgrFeedback ;
						break;
					}
				}
			}
		}
	}

    /// <summary>
    /// Adds one run's bins to the model's fuel correction grid: column from mapped rpm in 200 rpm
    /// steps above 600, row from MAP via the model's range factor. Bins off the grid, within 200 of
    /// the highest bin with MAP, or not later than aSkipFirstFewSec after the first qualifying bin
    /// are left out. Totals only grow, so ClearContainters must zero them first.
    /// </summary>
    private void FillFuelCorrArr(ref List<RpmMappedSample> aResultRpmList, double aSkipFirstFewSec)
    {
            Model.FM_MAIN_FUEL_MODE ltbFuelMain = m_Model.GetMainFuelMode();
            // Divisor for the MAP row index.
            double lfMapRangeFactor = m_Model.GetMapRangeFactor();

            double dRpm_X_Range = 200.0;
            // Time of the first bin reaching the skip test, found in the loop below; 0 until then.
            double fSkipFirstFewSec = 0;
            double fSkipLastRpm = 200;
            double max_rpm = 0;

            // max_rpm ends up as the highest mapped rpm among bins with a MAP value. Bins above
            // max_rpm - 200 are skipped later.
            for (int i = 0; i < aResultRpmList.Count; i++)
            {
                if (aResultRpmList[i].m_RpmMappedMap > 0)
                    if (aResultRpmList[i].m_RpmMappedRpm > max_rpm)
                        max_rpm = aResultRpmList[i].m_RpmMappedRpm; // Max-Wert finden
            }


            for (int i = 0; i < aResultRpmList.Count; i++)
            {

                // Convert.ToInt32 rounds half to even: 4068.75 gives 3468.75 / 200 = 17.34, so
                // column 17.
                int x = Convert.ToInt32((aResultRpmList[i].m_RpmMappedRpm - 600) / dRpm_X_Range);
                // MAP 80 with a range factor of 10 gives (80 - 10) / 10, row 7.
                int y = Convert.ToInt32((aResultRpmList[i].m_RpmMappedMap - 10) / lfMapRangeFactor);

                if ((x >= 0) && (x < Model.FUEL_COR_CLASS.NR_OF_COLS) && (y >= 0) && (y < Model.FUEL_COR_CLASS.NR_OF_ROWS))
                {
                    // Bereich am Anfang Ende abschneiden..
                    if (aResultRpmList[i].m_RpmMappedRpm < max_rpm - fSkipLastRpm)
                    {
                        // The first in-grid bin below the top cut whose time stamp rounds above
                        // zero sets the start; bins come in rising rpm, so it is the lowest such
                        // bin.
                        if ((Math.Round(fSkipFirstFewSec, 3) == 0) && (Math.Round(aResultRpmList[i].m_RpmMappedTimeStamp_sec, 3) > 0))
                            fSkipFirstFewSec = aResultRpmList[i].m_RpmMappedTimeStamp_sec;

                        // With a skip of 0.5 and a start of 1.2 s only bins averaging after 1.7 s
                        // count; the start bin itself never does.
                        if (aResultRpmList[i].m_RpmMappedTimeStamp_sec > fSkipFirstFewSec + aSkipFirstFewSec)
                        {
                            // A count plus running sums of converted EGR, MAP and rpm; dividing a
                            // sum by m_TotalCounts gives the cell's average.
                            m_Model.m_FuelCorClass.m_FuelCorrArr[y, x].m_TotalCounts++;
                            // EGR is converted with the model's input and output limits before
                            // adding.
                            m_Model.m_FuelCorClass.m_FuelCorrArr[y, x].m_TotalEgrIn += m_Util.ConvertEgrInput(aResultRpmList[i].m_RpmMappedEgr,
                                                                                                             m_Model.m_EgrInLow,
                                                                                                             m_Model.m_EgrInHigh,
                                                                                                             m_Model.m_EgrOutLow,
                                                                                                             m_Model.m_EgrOutHigh);
                            m_Model.m_FuelCorClass.m_FuelCorrArr[y, x].m_TotalMap += aResultRpmList[i].m_RpmMappedMap;
                            m_Model.m_FuelCorClass.m_FuelCorrArr[y, x].m_TotalRpm += aResultRpmList[i].m_RpmMappedRpm;
                        }
                    }
                }
            }
    }

        /// <summary>
        /// Hands the measured runs to the model; only when that returns true are the button
        /// disabled, the labelled cells written to the ECU and the main form notified, in that
        /// order.
        /// </summary>
        public void ProcessEgrInputData()
        {
            if (m_Model.ProcessInternLoggedPowerMeasurment())
            {
                m_ProcessEgrInputdataButton.Enabled = false;
                m_Model.CC_WriteLabelledCellsToEcu();
                m_Model.m_CtrlMainForm.ModelHasChanged_AUM_NOTABS();
            }
            
        }

        /// <summary>
        /// Must run before InitControls or SyncViewWithModel, both of which read m_Str.
        /// </summary>
        public void InitStrings()
        {
            m_Str = new Strings();
        }

        /// <summary>
        /// Runs the pipeline for every power run and every reference run, draws their curves,
        /// fills the pre-run conditions and fills the fuel correction cells the runs passed.
        /// </summary>
        public void SyncViewWithModel()
        {
            // An exception in any step below ends the sync with a message box, leaving whatever
            // was filled so far.
            try
            {
                // Must come first: the later steps append to lists and add to fuel cell totals.
                ClearContainters();

                // Weather correction from ambient temperature, pressure, humidity and altitude;
                // the factor and air density are stored on the model and passed to the pipeline.
                Util.WeatherCorrResult lWeather = m_Util.WeatherCorrection(m_Model.m_AmbientTemp, m_Model.m_BaroPress, m_Model.m_Humidity, m_Model.m_Altitude);
                m_Model.m_DynoCorr = lWeather.DynoCorrectionFactor;
                m_Model.m_AirDensity = lWeather.AirDensity;
                // Same for the reference conditions, reusing lWeather.
                lWeather = m_Util.WeatherCorrection(m_Model.m_AmbientTempRef, m_Model.m_BaroPressureRef, m_Model.m_HumidityRef, m_Model.m_AltitudeRef);
                m_Model.m_DynoCorrRef = lWeather.DynoCorrectionFactor;
                m_Model.m_AirDensityRef = lWeather.AirDensity;

                // Measured runs pass true and so feed the fuel cells; the reference runs below
                // pass false.
                RunPipeline(m_Model.m_PowerTableArray, m_PreRunConditionsArr, m_EmbeddedPowerMeasurementContainer, true,
                            m_Model.m_PowerMeasurementWeight, m_Model.m_TireCircumference, m_Model.m_DynoCorr, m_Model.m_AirDensity);
                RunPipeline(m_Model.m_ReferencePowerTableArray, m_RefPreRunConditionsArr, m_ReferencePowerMeasurementContainer, false,
                            m_Model.m_PowerMeasurementWeightRef, m_Model.m_TireCircumferenceRef, m_Model.m_DynoCorrRef, m_Model.m_AirDensityRef);

                // The per-run curves draw from the first point lists, so only the measured runs
                // fill them; the reference is drawn by its mean curves.
                CreateCurves(ref m_EmbeddedPowerMeasurementContainer, false);
                FillCurves(m_EmbeddedPowerMeasurementContainer, 0, true, out m_MaxMeanPowerPk, out m_MaxMeanPowerRpm, out m_MaxMeanTorqueNm, out m_MaxMeanTorqueRpm);
                // Reference point lists start after all measured lists, including their mean lists
                // when measured runs exist.
                int lFirstRefList = m_PointPairListArr.Count;
                CreateCurves(ref m_ReferencePowerMeasurementContainer, true);
                // Passing false leaves the reference per-run lists unfilled; only its mean lists
                // get points.
                FillCurves(m_ReferencePowerMeasurementContainer, lFirstRefList, false, out m_MaxMeanPowerPkRef, out m_MaxMeanPowerRpmRef, out m_MaxMeanTorqueNmRef, out m_MaxMeanTorqueRpmRef);

                // Each text lists every run's gear and temperatures, then the peaks FillCurves
                // found.
                m_PreRunConditions.Text = GetPreRunText(m_PreRunConditionsArr, m_MaxMeanPowerPk, m_MaxMeanPowerRpm, m_MaxMeanTorqueNm, m_MaxMeanTorqueRpm);
                m_PreRunRefConditions.Text = GetPreRunText(m_RefPreRunConditionsArr, m_MaxMeanPowerPkRef, m_MaxMeanPowerRpmRef, m_MaxMeanTorqueNmRef, m_MaxMeanTorqueRpmRef);

                // Loading needs measured runs; processing also needs the model not to have
                // processed them yet.
                m_LoadPowerMeasurementButton.Enabled = (m_Model.m_PowerTableArray.Count > 0);
                m_ProcessEgrInputdataButton.Enabled = (m_Model.m_PowerTableArray.Count > 0) && !m_Model.GetEgrMeasurementsProcessed();

                // Rescales once all curves are filled, then repaints.
                m_PowerMeasureGraph.AxisChange();
                m_PowerMeasureGraph.Invalidate();
            }
            catch (Exception e)
            {
                MessageBox.Show("ViewPowerMeasurement: SyncViewWithModel " + e.Message, "Exception", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Runs the pipeline for every power run of aPowerTables into aContainer; the measured
        /// runs (aFillFuelCorr) also fill the fuel correction cells they passed.
        /// </summary>
        private void RunPipeline(List<DataTable> aPowerTables, List<PreRunCondtionSample> aPreRunConditionsArr, List<List<RpmMappedSample>> aContainer,
                                 bool aFillFuelCorr, double aWeight, double aTireCircumference, double aDynoCorr, double anAirDensity)
        {
            // Bins from 1000 up to 6900 rpm in steps of 100, 60 per run.
            const int MIN_RPM = 1000;
            const int MAX_RPM = 7000;
            const int DELTA_RPM = 100;
            // Seconds skipped after the first qualifying bin in FillFuelCorrArr.
            const double SKIP_FIRST_SEC = 0.5;

            // Run k's pre-run entry and rpm list land at index k, as later lookups by k expect.
            for (int k = 0; k < aPowerTables.Count; k++)
            {
                List<PowerSample> lSamples = new List<PowerSample>();
                List<RpmMappedSample> lRpmList = new List<RpmMappedSample>();
                // Order matters: decoding appends the pre-run entry MapValuesToRpm reads, and
                // CalculateMeanValues sets the RpmMean and time stamps MapValuesToRpm matches on.
                ConvertTableToPowerSampleList(ref aPowerTables, k, ref lSamples, ref aPreRunConditionsArr);
                CalculateMeanValues(k, ref lSamples);
                MapValuesToRpm(k, ref lSamples, ref lRpmList, ref aPreRunConditionsArr, MIN_RPM, MAX_RPM, DELTA_RPM,
                               aWeight, aTireCircumference, aDynoCorr, anAirDensity);
                if (aFillFuelCorr)
                    FillFuelCorrArr(ref lRpmList, SKIP_FIRST_SEC);
                aContainer.Add(lRpmList);
            }
        }

        /// <summary>
        /// Fills the curves CreateCurves made for aContainer, whose point lists start at
        /// aFirstList: each run's own curves when aPerRun, then the mean over the runs per rpm bin.
        /// </summary>
        private void FillCurves(List<List<RpmMappedSample>> aContainer, int aFirstList, bool aPerRun,
                                out double aMaxPowerPk, out double aMaxPowerRpm, out double aMaxTorqueNm, out double aMaxTorqueRpm)
        {
            aMaxPowerPk = 0;
            aMaxPowerRpm = 0;
            aMaxTorqueNm = 0;
            aMaxTorqueRpm = 0;
            // With no runs CreateCurves added no lists for this container, so nothing is indexed
            // and the peaks stay 0.
            if (aContainer.Count == 0) return;

            // Mean lists follow the per-run blocks: two runs starting at 0 put them at 18.
            int lMeanList = aFirstList + aContainer.Count * (int)CURVE_LINES.CL_LAST;
            // Bin count from run 0; every run has the same count because MapValuesToRpm adds one
            // entry per bin.
            for (int n = 0; n < aContainer[0].Count; n++)
            {
                // One sum per value from power to MAP, the seven GetCurveValues returns.
                double[] lSum = new double[(int)CURVE_LINES.CL_MAP + 1];
                double lSumRpm = 0;
                int lCount = 0;

                for (int k = 0; k < aContainer.Count; k++)
                {
                    RpmMappedSample s = aContainer[k][n];
                    // Empty bins add nothing, so the mean divides only by runs with data there:
                    // power 100 and 110 gives 105, or 100 if the second run is empty.
                    if (s.m_RpmMappedRpm <= 0) continue;

                    double[] lValues = GetCurveValues(s.m_RpmMappedRpm, s.m_RpmMappedPowerPK, s.m_RpmMappedEgr, s.m_RpmMappedIgnition, s.m_RpmMappedLambda, s.m_RpmMappedKnock, s.m_RpmMappedMap);
                    for (int t = 0; t < lValues.Length; t++)
                    {
                        if (aPerRun)
                            m_PointPairListArr[aFirstList + k * (int)CURVE_LINES.CL_LAST + t].Add(s.m_RpmMappedRpm, lValues[t]);
                        lSum[t] += lValues[t];
                    }
                    lSumRpm += s.m_RpmMappedRpm;
                    lCount++;
                }
                // A bin empty in every run gets no mean point.
                if (lCount == 0) continue;

                // Mapped rpm depends only on the bin, so this mean equals each run's rpm for the
                // bin.
                double lRpm = lSumRpm / lCount;
                double lPower = lSum[(int)CURVE_LINES.CL_POWER] / lCount;
                double lTorque = lSum[(int)CURVE_LINES.CL_TORQUE] / lCount;
                // The mean curves come in the order torque, power, EGR, ignition, lambda, knock, MAP.
                m_PointPairListArr[lMeanList].Add(lRpm, lTorque);
                m_PointPairListArr[lMeanList + 1].Add(lRpm, lPower);
                for (int t = (int)CURVE_LINES.CL_EGR_INP; t <= (int)CURVE_LINES.CL_MAP; t++)
                    m_PointPairListArr[lMeanList + t].Add(lRpm, lSum[t] / lCount);

                // Strict greater keeps the lowest rpm among equal peaks; peaks of 0 or below leave
                // the outputs at 0.
                if (lPower > aMaxPowerPk) { aMaxPowerPk = lPower; aMaxPowerRpm = lRpm; }
                if (lTorque > aMaxTorqueNm) { aMaxTorqueNm = lTorque; aMaxTorqueRpm = lRpm; }
            }
        }

        /// <summary>
        /// The values one rpm bin shows, indexed by CURVE_LINES from power to MAP.
        /// </summary>
        private double[] GetCurveValues(double aRpm, double aPowerPk, double anEgr, double anIgnition, double aLambda, double aKnock, double aMap)
        {
            // Ignition, lambda and knock arrive as averages of byte readings and are rounded back
            // to a byte before conversion; Math.Round rounds half to even, so 12.5 gives 12.
            // Torque comes from power and rpm through Util.
            return new double[] { aPowerPk,
                                  m_Util.ConvertPowerToTorque(aPowerPk, aRpm),
                                  m_Util.ConvertEgrInput(anEgr, m_Model.m_EgrInLow, m_Model.m_EgrInHigh, m_Model.m_EgrOutLow, m_Model.m_EgrOutHigh),
                                  m_Util.ConvertByte2ObdIgnitionDegrees((byte)Math.Round(anIgnition)),
                                  m_Util.ConvertByte2ObdLambdaVoltage((byte)Math.Round(aLambda)),
                                  m_Util.ConvertByte2KnockRetardDegrees((byte)Math.Round(aKnock)),
                                  aMap };
        }

        private string GetPreRunText(List<PreRunCondtionSample> aPreRunConditionsArr, double aMaxPowerPk, double aMaxPowerRpm, double aMaxTorqueNm, double aMaxTorqueRpm)
        {
            // Stays empty when there are no runs, since the summary is only added when some exist.
            string lText = "";
            for (int k = 0; k < aPreRunConditionsArr.Count; k++)
            {
                // Runs are numbered from 1; temperatures are printed without decimals.
                lText += (k + 1) + ": " + m_Str.SelecterGear + " " + aPreRunConditionsArr[k].m_SelectedGear + ", " +
                         m_Str.IntakeTemp + " " + aPreRunConditionsArr[k].m_InletAirTemp.ToString("F0") + " C, " +
                         m_Str.CoolantTemp + " " + aPreRunConditionsArr[k].m_CoolantAirTemp.ToString("F0") + " C" + Environment.NewLine;
            }
            if (aPreRunConditionsArr.Count > 0)
            {
                // Peak power to one decimal at a whole rpm, then peak torque likewise, with no
                // trailing newline.
                lText += m_Str.PmGraphLabelPower + " " + aMaxPowerPk.ToString("F1") + " @ " + aMaxPowerRpm.ToString("F0") + Environment.NewLine +
                         m_Str.PmGraphLabelTorque + " " + aMaxTorqueNm.ToString("F1") + " @ " + aMaxTorqueRpm.ToString("F0");
            }
            return lText;
        }

        /// <summary>
        /// Conditions read from a run's first three table cells.
        /// </summary>
        class PreRunCondtionSample
        {
            public int m_SelectedGear; // between 1-5
            public double m_InletAirTemp; // ° Celsius		
            public double m_CoolantAirTemp; // °Celsius
        }

        /// <summary>
        /// One decoded 7-byte record; the mean and time stamp fields are set only on envelope
        /// samples by CalculateMeanValues.
        /// </summary>
        class PowerSample
        {
            /// <summary>
            /// Byte offset of the record in the decoded byte list.
            /// </summary>
            public double m_Idx;
            public double m_Rpm;
            /// <summary>
            /// 0 marks a sample off the envelope, which MapValuesToRpm relies on.
            /// </summary>
            public double m_RpmMean = 0;
            /// <summary>
            /// Already shifted by the EGR delay after decoding.
            /// </summary>
            public double m_EgrFeedback;
            public double m_Ignition;
            public double m_IgnitionMean = 0;
            public double m_Lambda;
            public double m_Knock;
            public double m_Map;
            public double m_TimeStamp_sec;

        }

        /// <summary>
        /// One rpm bin of one run; every field is 0 when the bin had no data, and m_RpmMappedRpm
        /// above 0 marks a filled bin.
        /// </summary>
        class RpmMappedSample
        {
            public double m_RpmMappedRpm;
            /// <summary>
            /// Average rise of mean rpm over 10 samples.
            /// </summary>
            public double m_RpmMappedRpmDelta;
            public double m_RpmMappedEgr;
            public double m_RpmMappedIgnition;
            public double m_RpmMappedKnock;
            public double m_RpmMappedMap;
            public double m_RpmMappedLambda;
            public double m_RpmMappedTimeStamp_sec;
            /// <summary>
            /// Average time of the same 10-sample steps, the divisor of the energy terms.
            /// </summary>
            public double m_RpmMappedTimeStampDelta_sec;
            public double m_RpmMappedPowerPK;
        }



    }
}
