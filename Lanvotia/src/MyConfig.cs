/*
 * Keeps shared state for two HA3000 devices held in m_ear and indexed by an ear id, and uses it to
 * show device settings in the UI. The refresh_* helpers fetch one named parameter for a given ear
 * and memory slot and push it into a slider, combo box or switch. Labels for those controls come
 * from get_paramlabel and get_cntext. createFrPanel draws one of three chart views, chosen by
 * current_graphtype, for the ear's current_memidx. All three views use series 0 to 2 for the
 * measured 50, 65 and 80 dB curves, series 4 to 6 for the matching targets and series 7 for UCL,
 * and arr_Curve_enabled decides which of them are visible. The chart must already hold at least
 * eight series, and the m_ear slot must be filled before a view is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;


using System.Diagnostics;

using DevComponents.DotNetBar;
using DevComponents.DotNetBar.Controls;

using SDLib;

using System.Data.SQLite;

namespace Lanvotia
{
    /// <summary>
    /// All members are static, so every form that uses these fields reads and writes the same
    /// process-wide state.
    /// </summary>
    class MyConfig
    {
        /// <summary>
        /// Two device slots, indexed by earid 0 or 1. The refresh_* helpers do nothing while a slot
        /// is null, but createFrPanel and the panel builders dereference the slot directly, so it
        /// must be filled before any chart is drawn.
        /// </summary>
        public static HA3000[] m_ear = new HA3000[2];
        public static int current_userid=0;
        public static int current_earid = 1;
        public static int current_agid = 0;
        /// <summary>
        /// Memory index used by createFrPanel and the panel builders when they load graphs and
        /// write parameters. The refresh_* helpers take their memory index as an argument instead.
        /// </summary>
        public static int current_memidx = 0;
        /// <summary>
        /// Selects the chart view in createFrPanel: 1 draws gain, 2 draws noise, and any other
        /// value draws the frequency response.
        /// </summary>
        public static int current_graphtype = 0;
        /// <summary>
        /// Entry i (0 to 2) shows or hides measured series i and its target series i+4 together.
        /// With these defaults, only the 65 dB pair is visible.
        /// </summary>
        public static bool[] arr_Curve_enabled =new bool[] { false, true, false,true };

        public static void init_progbox(int box_id)
        {
        }

        /// <summary>
        /// Builds the display text for a parameter's current Value according to its Type. Other
        /// types return an empty string. For example, a signed list {-6,-3,0,3} with Value 2 yields
        /// "0".
        /// </summary>
        public static string get_paramlabel(IParameter param)
        {

            ParameterType partype = param.Type;

            int param_val = param.Value;

            
            // For these types Value is the number itself, so 7 becomes "7".
            if (partype == (ParameterType.AnnotListInteger) || partype == (ParameterType.SmallInteger))
            {
                return string.Format("{0:G}", param_val);
            }
            else if (partype == ParameterType.AnnotListSignedInteger)
            {
                // For this type Value is an index into ListValues, and the walk stops at that
                // index. If Value is past the end of the list, entry_value stays 0 and the label
                // is "0".
                IIndexedList value_list = param.ListValues;
                int i = 0;
                double entry_value = 0;
                foreach (object list_entry in value_list)
                {
                    if (i == param_val)
                    {
                        // Entries pass through Convert.ToInt32, so the label is always a whole
                        // number even though it is held in a double.
                        entry_value = Convert.ToInt32(list_entry);
                        break;
                    }
                    i++;
                }

                return string.Format("{0:G}", entry_value);
            }
            else if (partype == ParameterType.IndexedText)
            {
                // Copies the text entries in order and returns the one at position Value. A
                // position past the last copied entry is still null in the buffer, so null is
                // returned.
                string[] items = new String[255];
                IIndexedTextList value_list = param.TextListValues;

                int entry_idx = 0;
                foreach (object list_entry in value_list)
                {

                    items[entry_idx] = Convert.ToString(list_entry);
                    entry_idx++;
                }
                return items[param_val];
            }
            else return "";

        }

        /// <summary>
        /// Opens a connection to the fitting database and closes it at once. Any failure to open
        /// throws out to the caller; no data is read.
        /// </summary>
        public static void init_fittingdb()
        {
            // The path is built from the process's current working directory at call time, so the
            // same relative file is found only while that directory is unchanged.
            string connstr = "Data Source =" + Environment.CurrentDirectory + "/fitting_v3.db";
            SQLiteConnection conn = new SQLiteConnection(connstr);
            conn.Open();
            conn.Close();
        }

        /// <summary>
        /// Same open-and-close check as init_fittingdb, but for the customer database file in the
        /// working directory.
        /// </summary>
        public static void init_customerdb()
        {
            string connstr = "Data Source =" + Environment.CurrentDirectory + "/fitting_customers_v3.db";
            SQLiteConnection conn = new SQLiteConnection(connstr);
            conn.Open();
            conn.Close();
        }

        /// <summary>
        /// Shows one parameter on a slider. The caption is the formatted label plus units, for
        /// example "6 dB". The slider's range and position are the parameter's Min, Max and Value.
        /// It does nothing if the ear slot is empty or the parameter is not found.
        /// </summary>
        public static void refresh_sliderctl(int earid,int memidx, string param_name,Slider sliderctl)
        {
            HA3000 ear=m_ear[earid];
            if (ear == null) return;
            IParameter the_param = ear.get_parameter_ha(memidx, param_name);
    
            
            if (the_param != null)
            {
                string fillstr = get_paramlabel(the_param);
                sliderctl.Text = fillstr + " " + the_param.Units;

                // The range is set before Value so the new value is applied against the
                // parameter's own bounds, not the control's earlier ones.
                sliderctl.Minimum = the_param.Min;
                sliderctl.Maximum = the_param.Max;
                sliderctl.Value = the_param.Value;  
            }
        }

        /// <summary>
        /// Translates known English option labels to their Chinese display text and passes any
        /// other string through unchanged. For example, "Enabled" becomes "是" and "Foo" stays
        /// "Foo". The dictionary is rebuilt on every call.
        /// </summary>
        public static string get_cntext(string entxt)
        {
            Dictionary<string, string> _cntext = new Dictionary<string, string>();
            Console.WriteLine(entxt);
            _cntext.Add("Disabled", "否");
            _cntext.Add("Enabled", "是");

            _cntext.Add("Single-Mic", "单麦克风");
            _cntext.Add("Front-Mic OMNI", "前向麦克风");
            _cntext.Add("Rear-Mic OMNI", "后向麦克风");
            _cntext.Add("Two-Mic OMNI", "双向麦克风");
            _cntext.Add("Static Directional", "方向性麦克风");
            _cntext.Add("Wideband ADM", "整体自适应方向性麦克风");

            if (_cntext.ContainsKey(entxt))
                return _cntext[entxt];
            return entxt;

        }

        /// <summary>
        /// Shows one list-style parameter in a combo box. Items are added only when the box is
        /// empty, so later calls just move the selection. A box reused for a different parameter
        /// therefore keeps its first item list.
        /// </summary>
        public static void refresh_comboxctl(int earid,int memidx,string param_name,ComboBox comctl)
        {

            HA3000 ear = m_ear[earid];
            if (ear == null) return;

            IParameter the_param = ear.get_parameter_ha(memidx,param_name);
            

            if (the_param != null)
            {
                // Writes the parameter name and raw Value to the trace listeners on each refresh.
                Trace.WriteLine("L138:" + the_param.Name+" :"+the_param.Value.ToString());
                string fillstr = get_paramlabel(the_param);

                ParameterType partype = the_param.Type;
                string param_units = the_param.Units;
                int min_i = the_param.Min;
                int max_i = the_param.Max;
                
                if (comctl.Items.Count == 0)
                {
                    comctl.Items.Clear();

                    // Text lists: only entries whose position lies within Min..Max become items,
                    // each translated through get_cntext. Item 0 therefore corresponds to list
                    // position Min.
                    if (partype == ParameterType.IndexedText)
                    {
                        string[] items = new String[255];
                        IIndexedTextList value_list = the_param.TextListValues;

                        int entry_idx = 0;
                        foreach (object list_entry in value_list)
                        {
                            // This filter is what makes item index equal Value − Min. For example,
                            // with Min 2 and Max 5, positions 2 to 5 become items 0 to 3.
                            if ((entry_idx >= min_i) && (entry_idx <= max_i))
                            {
                                comctl.Items.Add(get_cntext(Convert.ToString(list_entry)));
                            }
                            entry_idx++;
                        }

                    }


                    // Signed numeric lists use the same Min..Max filter. Each item shows the entry
                    // value and units, for example "-3 dB".
                    if (partype == ParameterType.AnnotListSignedInteger)
                    {
                        int entry_idx = 0;
                        double entry_value = 0;

                        IIndexedList value_list = the_param.ListValues;
                        foreach (object list_entry in value_list)
                        {
                            entry_value = Convert.ToDouble(list_entry);
                            if ((entry_idx >= min_i) && (entry_idx <= max_i))
                                comctl.Items.Add(entry_value.ToString()+" "+param_units);
                            entry_idx++;
                        }

                    }
                    // Maps the parameter index back to an item index. With Min 2 and Value 4, item
                    // 2 is selected. ComboBox throws if Value − Min falls outside the item range.
                    comctl.SelectedIndex = the_param.Value - min_i; 
                   
                }
                else
                    comctl.SelectedIndex = the_param.Value - min_i; 
                
 
            }
        }

        /// <summary>
        /// Shows one parameter on an on/off switch and does nothing if the ear slot is empty or the
        /// parameter is missing.
        /// </summary>
        public static void refresh_switchctl(int earid, int memidx, string param_name, SwitchButton switchctl)
        {

            HA3000 ear = m_ear[earid];
            if (ear == null) return;

            IParameter the_param = ear.get_parameter_ha(memidx, param_name);
            if (the_param != null)
            {
                Trace.WriteLine("L138:" + the_param.Name + " :" + the_param.Value.ToString());
                string fillstr = get_paramlabel(the_param);

                ParameterType partype = the_param.Type;
                string param_units = the_param.Units;
                int min_i = the_param.Min;
                int max_i = the_param.Max;

                // Any positive Value turns the switch on; zero or a negative value turns it off.
                switchctl.Value = the_param.Value > 0;

            }
        }

        /// <summary>
        /// Entry point for drawing a chart. Before choosing a view, it writes 1 to X_EQ_Enable and
        /// X_WDRC_Enable in the current memory of the given ear, so every view is drawn with both
        /// set.
        /// </summary>
        public static void createFrPanel(Chart the_chart, int earid)
        {
            m_ear[earid].save_prameter_ha(current_memidx, "X_EQ_Enable", 1);
            m_ear[earid].save_prameter_ha(current_memidx, "X_WDRC_Enable", 1);

            // Only graph types 1 and 2 are routed to other builders; every other value falls
            // through to the frequency-response view below.
            if (current_graphtype == 1)
            {
                createGainPanel(the_chart, earid);
            }
            else if (current_graphtype == 2)
            {
                createNoisePanel(the_chart, earid);
            }
            else
            {
                // Target and UCL curves are drawn with 13 points, one per entry of the
                // 13-frequency scale.
                int the_size = 13;
                int[] input_levels = { 50, 65, 80 };
                HA3000 the_ear = m_ear[earid];

                

                // Loaded before arr_frgraphs is read. Its first three strings are then drawn as
                // the 50, 65 and 80 dB measured curves.
                the_ear.load_frgraph(current_memidx);

                string[] arr_gs = the_ear.arr_frgraphs;


                string[] arr_freqs = new String[] { "125", "187", "250", "375", "500", "750", "1k", "1.5k", "2k", "3k", "4k", "6k", "8k" };
                string[] ag_freqs = the_ear.arr_ag_freqs;


                int[] ag_indexes = { 0, 2, 4, 5, 6, 7, 8, 10, 11, 12 };


                int[] ags = the_ear.arr_ag_acs;
                int[] aggs = the_ear.arr_ag_bcs;
                int[] ucls = the_ear.arr_ag_ucls;


                the_chart.Legends[0].Enabled = false;

                // Two X axes share one plot. The hidden secondary axis is log base 2 from 1 to 64,
                // which is six doublings, so it spans the same width as the primary axis from 0 to
                // 6. Field k of a measured curve sits at log2(k+1); for example, field 7 (x = 8)
                // lines up with primary position 3.
                the_chart.ChartAreas["ChartArea1"].AxisX2.IsMarginVisible = true;
                the_chart.ChartAreas["ChartArea1"].AxisX2.Title = "频率-增益";
                the_chart.ChartAreas["ChartArea1"].AxisX2.Minimum = 1;
                the_chart.ChartAreas["ChartArea1"].AxisX2.Maximum = 64;
                the_chart.ChartAreas["ChartArea1"].AxisX2.LogarithmBase = 2;
                the_chart.ChartAreas["ChartArea1"].AxisX2.IsLogarithmic = true;
                the_chart.ChartAreas["ChartArea1"].AxisX2.LabelStyle.Enabled = false;
                the_chart.ChartAreas["ChartArea1"].AxisX2.Enabled = AxisEnabled.False;
                the_chart.ChartAreas["ChartArea1"].AxisX2.MajorGrid.LineWidth = 1;
                the_chart.ChartAreas["ChartArea1"].AxisX2.MajorGrid.LineColor = Color.LightGray;
                the_chart.ChartAreas["ChartArea1"].AxisX2.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
                the_chart.ChartAreas["ChartArea1"].AxisX2.Interval = 1;

                // The primary axis is linear from 0 to 6 and carries the targets and UCL at x =
                // k*0.5, so its 13 points run 0, 0.5, …, 6.
                the_chart.ChartAreas["ChartArea1"].AxisX.IsMarginVisible = false;
                the_chart.ChartAreas["ChartArea1"].AxisX.Title = "";
                the_chart.ChartAreas["ChartArea1"].AxisX.Minimum = 0;
                the_chart.ChartAreas["ChartArea1"].AxisX.Maximum = 6;
                the_chart.ChartAreas["ChartArea1"].AxisX.MajorGrid.LineWidth = 1;
                the_chart.ChartAreas["ChartArea1"].AxisX.MajorGrid.LineColor = Color.LightGray;
                the_chart.ChartAreas["ChartArea1"].AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dot;


                the_chart.ChartAreas["ChartArea1"].AxisY.Title = "dB";
                // This view and the gain chart fix the Y maximum at 120; the noise chart sets it
                // to 0.
                the_chart.ChartAreas["ChartArea1"].AxisY.Maximum = 120;
                the_chart.ChartAreas["ChartArea1"].AxisY.Interval = 10;
                the_chart.ChartAreas["ChartArea1"].AxisY.MajorGrid.LineWidth = 1;
                the_chart.ChartAreas["ChartArea1"].AxisY.MajorGrid.LineColor = Color.LightGray;
                the_chart.ChartAreas["ChartArea1"].AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;

                the_chart.ChartAreas["ChartArea1"].AxisX.CustomLabels.Clear();
                // Seven labels sit at primary positions 0 to 6, each spanning ±0.5. They take
                // every second entry of arr_ag_freqs (0, 2, …, 12), so that array needs at least
                // 13 entries, and every other target point gets a label.
                for (int i = 0; i < 7; i++)
                {
                    CustomLabel temp_label = new CustomLabel { Text = ag_freqs[i * 2], FromPosition = i - 0.5, ToPosition = i + 0.5 };
                    the_chart.ChartAreas["ChartArea1"].AxisX.CustomLabels.Add(temp_label);
                }


                Color[] curve_colors = { Color.DarkBlue, Color.LightSeaGreen, Color.Red };
                
                string[] curve_names = new string[] {"50 dB实际曲线","65 dB实际曲线","80 dB实际曲线"};
                // Slots 0 to 2 are restyled and refilled as solid measured curves on the secondary
                // axis. Any points from the previous view are cleared first.
                for (int j = 0; j < 3;j++ )
                {
                    the_chart.Series[j].ChartType = SeriesChartType.Spline;
                    the_chart.Series[j].Points.Clear();
                    the_chart.Series[j].XAxisType = AxisType.Secondary;
                    the_chart.Series[j].Name = curve_names[j];
                    the_chart.Series[j].ToolTip = curve_names[j];
                    the_chart.Series[j].BorderDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Solid;
                    the_chart.Series[j].BorderWidth = 1;
                    the_chart.Series[j].Color = curve_colors[j];

                    string curve_str = arr_gs[j];
                    string[] curve_fields = curve_str.Split(new Char[] {'|'});
                    int field_count = curve_fields.Length;
                    for (int k = 0; k < field_count; k++)
                    {
                        double resx = k + 1;
                        double resy = Convert.ToDouble(curve_fields[k]);
                        DataPoint item = new DataPoint(resx, resy);
                        the_chart.Series[j].Points.Add(item);
                    }
                }

                // The targets are computed by calc_target_array_fig6 and read from arr_target,
                // which must provide at least 13 fields per curve. Only the first 13 are plotted.
                string[] target_names = new string[] { "50 dB目标曲线", "65 dB目标曲线", "80 dB目标曲线" };

                //target data from target panel
                the_ear.calc_target_array_fig6();

                // Slots 4 to 6 get the dashed targets in the same colours as their measured
                // curves. XAxisType is not set here, so these series keep whichever axis they
                // already use.
                for (int j = 0; j < 3; j++)
                {
                    the_chart.Series[j+4].ChartType = SeriesChartType.Spline;
                    the_chart.Series[j+4].Points.Clear();
                    the_chart.Series[j+4].Name = target_names[j];
                    the_chart.Series[j+4].ToolTip = target_names[j];
                    the_chart.Series[j + 4].BorderDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Dash;
                    
                    the_chart.Series[j+4].Color = curve_colors[j];

                    string curve_str = the_ear.arr_target[j];
                    string[] curve_fields = curve_str.Split(new Char[] { '|' });
                    for (int k = 0; k < the_size; k++)
                    {
                        double resy = Convert.ToDouble(curve_fields[k]);
                        // Target fields are treated as gains, so the input level is added to plot
                        // output. For example, a 20 on the 50 dB curve is drawn at 70.
                        resy += input_levels[j];
                        double resx = Math.Round((k * 0.5), 1);
                        DataPoint item = new DataPoint(resx, resy);
                        the_chart.Series[j + 4].Points.Add(item);
                    }

                    
                }
              
                    
               
                // The same flag drives both members of each measured/target pair, so they are
                // always shown or hidden together.
                for (int i = 0; i < 3; i++)
                {
                    the_chart.Series[i].Enabled = arr_Curve_enabled[i];
                    the_chart.Series[i + 4].Enabled = arr_Curve_enabled[i];

                }
                 
                // A fresh UCL series is built on each draw and then swapped into slot 7, so no
                // styling from the series it replaces is kept.
                Series series4 = new Series();
                series4.ChartType = SeriesChartType.Line;
                series4.Points.Clear();
                series4.Name = "UCL";

               
                for (int i = 0; i < the_size; i++)
                {

                    int item = ucls[i];
                    // Values of -99 or lower are skipped as "no data", leaving a gap in the line
                    // instead of a point.
                    if (item <= -99)
                        continue;
                    double resx = Math.Round((i * 0.5), 1);
                    series4.Points.Add(new DataPoint(resx, item));
                }
                // Assigning by index replaces the series object in slot 7. Series 3 is not touched
                // by any of the three views.
                the_chart.Series[7] = series4;
              

                

            }
        }

  
        /// <summary>
        /// Same layout as the frequency-response view but plots gain, meaning output minus input
        /// level, and empties the UCL series in slot 7.
        /// </summary>
        public static void createGainPanel(Chart the_chart, int earid)
        {
            int the_size = 13;
            int[] input_levels = { 50, 65, 80 };
            HA3000 the_ear = m_ear[earid];



            // Uses the same frequency-response data as the default view; the difference is that
            // the measured curves are converted to gain below.
            the_ear.load_frgraph(current_memidx);

            string[] arr_gs = the_ear.arr_frgraphs;


            string[] arr_freqs = new String[] { "125", "187", "250", "375", "500", "750", "1k", "1.5k", "2k", "3k", "4k", "6k", "8k" };
            string[] ag_freqs = the_ear.arr_ag_freqs;


            int[] ag_indexes = { 0, 2, 4, 5, 6, 7, 8, 10, 11, 12 };


            int[] ags = the_ear.arr_ag_acs;
            int[] aggs = the_ear.arr_ag_bcs;
            int[] ucls = the_ear.arr_ag_ucls;


            the_chart.Legends[0].Enabled = false;

            the_chart.ChartAreas["ChartArea1"].AxisX2.IsMarginVisible = true;
            the_chart.ChartAreas["ChartArea1"].AxisX2.Title = "频率-增益";
            the_chart.ChartAreas["ChartArea1"].AxisX2.Minimum = 1;
            the_chart.ChartAreas["ChartArea1"].AxisX2.Maximum = 64;
            the_chart.ChartAreas["ChartArea1"].AxisX2.LogarithmBase = 2;
            the_chart.ChartAreas["ChartArea1"].AxisX2.IsLogarithmic = true;
            the_chart.ChartAreas["ChartArea1"].AxisX2.LabelStyle.Enabled = false;
            the_chart.ChartAreas["ChartArea1"].AxisX2.Enabled = AxisEnabled.False;
            the_chart.ChartAreas["ChartArea1"].AxisX2.MajorGrid.LineWidth = 1;
            the_chart.ChartAreas["ChartArea1"].AxisX2.MajorGrid.LineColor = Color.LightGray;
            the_chart.ChartAreas["ChartArea1"].AxisX2.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
            the_chart.ChartAreas["ChartArea1"].AxisX2.Interval = 1;

            the_chart.ChartAreas["ChartArea1"].AxisX.IsMarginVisible = false;
            the_chart.ChartAreas["ChartArea1"].AxisX.Title = "";
            the_chart.ChartAreas["ChartArea1"].AxisX.Minimum = 0;
            the_chart.ChartAreas["ChartArea1"].AxisX.Maximum = 6;
            the_chart.ChartAreas["ChartArea1"].AxisX.MajorGrid.LineWidth = 1;
            the_chart.ChartAreas["ChartArea1"].AxisX.MajorGrid.LineColor = Color.LightGray;
            the_chart.ChartAreas["ChartArea1"].AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dot;


            the_chart.ChartAreas["ChartArea1"].AxisY.Title = "dB";
            the_chart.ChartAreas["ChartArea1"].AxisY.Maximum = 120;
            the_chart.ChartAreas["ChartArea1"].AxisY.Interval = 10;
            the_chart.ChartAreas["ChartArea1"].AxisY.MajorGrid.LineWidth = 1;
            the_chart.ChartAreas["ChartArea1"].AxisY.MajorGrid.LineColor = Color.LightGray;
            the_chart.ChartAreas["ChartArea1"].AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;

            the_chart.ChartAreas["ChartArea1"].AxisX.CustomLabels.Clear();
            for (int i = 0; i < 7; i++)
            {
                CustomLabel temp_label = new CustomLabel { Text = ag_freqs[i * 2], FromPosition = i - 0.5, ToPosition = i + 0.5 };
                the_chart.ChartAreas["ChartArea1"].AxisX.CustomLabels.Add(temp_label);
            }


            Color[] curve_colors = { Color.DarkBlue, Color.LightSeaGreen, Color.Red };

            string[] curve_names = new string[] { "50 dB实际曲线", "65 dB实际曲线", "80 dB实际曲线" };
            // Measured curves are restyled exactly as in the frequency-response view, but each
            // point is shifted by its input level.
            for (int j = 0; j < 3; j++)
            {
                the_chart.Series[j].ChartType = SeriesChartType.Spline;
                the_chart.Series[j].Points.Clear();
                the_chart.Series[j].XAxisType = AxisType.Secondary;
                the_chart.Series[j].Name = curve_names[j];
                the_chart.Series[j].ToolTip = curve_names[j];
                the_chart.Series[j].BorderDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Solid;
                the_chart.Series[j].BorderWidth = 1;
                the_chart.Series[j].Color = curve_colors[j];

                string curve_str = arr_gs[j];
                string[] curve_fields = curve_str.Split(new Char[] { '|' });
                int field_count = curve_fields.Length;
                for (int k = 0; k < field_count; k++)
                {
                    double resx = k + 1;
                    double resy = Convert.ToDouble(curve_fields[k]);

                    // Output minus input level gives gain. For example, 85 on the 65 dB curve
                    // becomes 20.
                    resy -= input_levels[j];

                    DataPoint item = new DataPoint(resx, resy);
                    the_chart.Series[j].Points.Add(item);
                }
            }

            string[] target_names = new string[] { "50 dB目标曲线", "65 dB目标曲线", "80 dB目标曲线" };

            //target data from target panel
            the_ear.calc_target_array_fig6();

            for (int j = 0; j < 3; j++)
            {
                the_chart.Series[j + 4].ChartType = SeriesChartType.Spline;
                the_chart.Series[j + 4].Points.Clear();

                the_chart.Series[j + 4].Name = target_names[j];
                the_chart.Series[j + 4].ToolTip = target_names[j];
                the_chart.Series[j + 4].BorderDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Dash;

                the_chart.Series[j + 4].Color = curve_colors[j];

                // Unlike the frequency-response view, target fields are plotted as-is, because
                // they are already gains.
                string curve_str = the_ear.arr_target[j];
                string[] curve_fields = curve_str.Split(new Char[] { '|' });
                for (int k = 0; k < the_size; k++)
                {
                    double resy = Convert.ToDouble(curve_fields[k]);
                    double resx = Math.Round((k * 0.5), 1);
                    DataPoint item = new DataPoint(resx, resy);
                    the_chart.Series[j + 4].Points.Add(item);
                }


            }

            // Pairs measured series i with target i+4 through the same visibility flag.
            for (int i = 0; i < 3; i++)
            {
                the_chart.Series[i].Enabled = arr_Curve_enabled[i];
                the_chart.Series[i + 4].Enabled = arr_Curve_enabled[i];

            }
            // Empties the UCL series left by the frequency-response view so that output limits do
            // not show on the gain scale.
            the_chart.Series[7].Points.Clear();

        }

        /// <summary>
        /// Noise view: measured curves only. The target and UCL slots are cleared but not filled, and
        /// the X axis range is left as a previous chart set it.
        /// </summary>
        public static void createNoisePanel(Chart the_chart,int earid)
        {
            int[] input_levels = { 50, 65, 80 };
            HA3000 the_ear = m_ear[earid];

            // Reads the noise curves for the current memory instead of the frequency-response
            // data, then uses arr_noisegraphs in place of arr_frgraphs.
            the_ear.load_noisegraph(current_memidx);


            string[] arr_gs = the_ear.arr_noisegraphs;


            string[] arr_freqs = new String[] { "125", "187", "250", "375", "500", "750", "1k", "1.5k", "2k", "3k", "4k", "6k", "8k" };
            string[] ag_freqs = the_ear.arr_ag_freqs;
            int[] ag_indexes = { 0, 2, 4, 5, 6, 7, 8, 10, 11, 12 };

            int[] ags = the_ear.arr_ag_acs;
            int[] aggs = the_ear.arr_ag_bcs;
            int[] ucls = the_ear.arr_ag_ucls;


            the_chart.Legends[0].Enabled = false;

            the_chart.ChartAreas["ChartArea1"].AxisX2.IsMarginVisible = true;
            the_chart.ChartAreas["ChartArea1"].AxisX2.Title = "频率-增益";
            the_chart.ChartAreas["ChartArea1"].AxisX2.Minimum = 1;
            the_chart.ChartAreas["ChartArea1"].AxisX2.Maximum = 64;
            the_chart.ChartAreas["ChartArea1"].AxisX2.LogarithmBase = 2;
            the_chart.ChartAreas["ChartArea1"].AxisX2.IsLogarithmic = true;
            the_chart.ChartAreas["ChartArea1"].AxisX2.LabelStyle.Enabled = false;
            the_chart.ChartAreas["ChartArea1"].AxisX2.Enabled = AxisEnabled.False;
            the_chart.ChartAreas["ChartArea1"].AxisX2.MajorGrid.LineWidth = 1;
            the_chart.ChartAreas["ChartArea1"].AxisX2.MajorGrid.LineColor = Color.LightGray;
            the_chart.ChartAreas["ChartArea1"].AxisX2.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
            the_chart.ChartAreas["ChartArea1"].AxisX2.Interval = 1;


            the_chart.ChartAreas["ChartArea1"].AxisY.Title = "dB";
            // A maximum of 0 keeps only values at or below 0 dB inside the plotted range. The
            // minimum is not set here.
            the_chart.ChartAreas["ChartArea1"].AxisY.Maximum = 0;
            the_chart.ChartAreas["ChartArea1"].AxisY.Interval = 10;
            the_chart.ChartAreas["ChartArea1"].AxisY.MajorGrid.LineWidth = 1;
            the_chart.ChartAreas["ChartArea1"].AxisY.MajorGrid.LineColor = Color.LightGray;
            the_chart.ChartAreas["ChartArea1"].AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;

            the_chart.ChartAreas["ChartArea1"].AxisX.CustomLabels.Clear();
            for (int i = 0; i < 7; i++)
            {
                CustomLabel temp_label = new CustomLabel { Text = ag_freqs[i * 2], FromPosition = i - 0.5, ToPosition = i + 0.5 };
                the_chart.ChartAreas["ChartArea1"].AxisX.CustomLabels.Add(temp_label);
            }


            

            Color[] curve_colors = { Color.DarkBlue, Color.LightSeaGreen, Color.Red };

            // These shorter curve names replace the measured-curve names used by the other two
            // views.
            string[] curve_names = new string[] { "50 dB", "65 dB", "80 dB" };
            for (int j = 0; j < 3; j++)
            {
                the_chart.Series[j].ChartType = SeriesChartType.Spline;
                the_chart.Series[j].Points.Clear();
                the_chart.Series[j].XAxisType = AxisType.Secondary;
                the_chart.Series[j].Name = curve_names[j];
                the_chart.Series[j].ToolTip = curve_names[j];
                the_chart.Series[j].BorderDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Solid;
                the_chart.Series[j].BorderWidth = 1;
                the_chart.Series[j].Color = curve_colors[j];

                // Noise fields are plotted raw, with no input-level offset, on the secondary axis
                // at x = k+1.
                string curve_str = arr_gs[j];
                string[] curve_fields = curve_str.Split(new Char[] { '|' });
                int field_count = curve_fields.Length;
                for (int k = 0; k < field_count; k++)
                {
                    double resx = k + 1;
                    double resy = Convert.ToDouble(curve_fields[k]);
                    DataPoint item = new DataPoint(resx, resy);
                    the_chart.Series[j].Points.Add(item);
                }
            }

            // Target slots are only emptied; their names and dash style stay as the previous view
            // left them.
            for (int j = 0; j < 3; j++)
            {
                the_chart.Series[j + 4].ChartType = SeriesChartType.Spline;
                the_chart.Series[j + 4].Points.Clear();
                

            }

            // Target slots still follow the flags but hold no points, so only the measured curves
            // can be seen.
            for (int i = 0; i < 3; i++)
            {
                the_chart.Series[i].Enabled = arr_Curve_enabled[i];
                the_chart.Series[i + 4].Enabled = arr_Curve_enabled[i];

            }
            // Clears UCL points from any earlier frequency-response draw so that no limit line
            // remains in this view.
            the_chart.Series[7].Points.Clear();

        }
    }
}
