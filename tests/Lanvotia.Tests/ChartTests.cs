/*
 * Tests the prescription and chart code: Fig6 targets at fixed hearing levels, the
 * frequency-response chart drawn by MyConfig.createFrPanel in output, gain and noise views,
 * parameter saving that undoes a failed change, and the auto-fit menu entry. detect_with_audiogram
 * gives ear 1 a four-point audiogram, and distance_at_65 measures how far its 65 dB curve lies
 * from the mid target. MyConfig holds the graph type statically, so each test sets it before
 * drawing and the gain test sets it back to 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Lanvotia;
using Xunit;

namespace Lanvotia.Tests
{
    [Collection("app")]
    public class ChartTests
    {
        private readonly AppFixture app;

        public ChartTests(AppFixture app)
        {
            this.app = app;
        }

        private static HA3000 detect_with_audiogram()
        {
            HA3000 ear = AppFixture.detect(1);
            MyConfig.current_memidx = 0;
            ear.init_ag_arr();
            // Thresholds go in slots 2, 6, 8 and 10, the slots distance_at_65 pairs with 250,
            // 1000, 2000 and 4000 Hz; every other slot stays -99.
            ear.arr_ag_acs[2] = 30;
            ear.arr_ag_acs[6] = 40;
            ear.arr_ag_acs[8] = 50;
            ear.arr_ag_acs[10] = 60;
            return ear;
        }

        [Fact]
        public void fig6_prescribes_each_level_by_its_branches()
        {
            Fig6 fig6 = new Fig6();
            // Worked values: the unset -99 gives 0 in every target; 30, 50 and 70 dB HL give 10,
            // 30, 45 in the low target and 6, 18, 33 in the mid target, while the high target is 0
            // at 30 and 0.1·10^1.4 ≈ 2.51 at 50.
            int[] acs = { -99, 30, 50, 70, -99, -99, -99, -99, -99, -99, -99, -99, -99 };
            fig6.calc_target_array(acs);
            Assert.Equal(new[] { 0, 10, 30, 45.0 }, fig6.low_target.Take(4));
            Assert.Equal(new[] { 0, 6, 18, 33.0 }, fig6.mid_target.Take(4).Select(v => Math.Round(v, 6)));
            Assert.Equal(0, fig6.high_target[1]);
            Assert.Equal(0.1 * Math.Pow(10, 1.4), fig6.high_target[2], 6);
        }

        [Fact]
        public void output_view_draws_curves_targets_and_the_ucl_without_unset_points()
        {
            app.ui(() =>
            {
                HA3000 ear = detect_with_audiogram();
                ear.arr_ag_ucls[6] = 100;
                ear.arr_ag_ucls[10] = 105;
                Chart chart = AppFixture.find<Chart>(app.window, "chart1");
                MyConfig.current_graphtype = 0;
                MyConfig.createFrPanel(chart, 1);

                // Series 1 holds 64 points.
                Assert.Equal(64, chart.Series[1].Points.Count);
                // Point 6 of the target series sits at x 3.0, and its value 0.6 × (40 − 20) + 65 =
                // 77 is the mid target for 40 dB HL added to the 65 dB input.
                DataPoint target = chart.Series[5].Points[6];
                Assert.Equal(3.0, target.XValue);
                Assert.Equal(0.6 * (40 - 20) + 65, target.YValues[0], 2);
                Assert.Equal("UCL", chart.Series[7].Name);
                // Only slots 6 and 10 have a UCL, drawn at x 3 and 5; unset slots get no point.
                Assert.Equal(new[] { 3.0, 5.0 }, chart.Series[7].Points.Select(p => p.XValue));
            });
        }

        [Fact]
        public void gain_view_subtracts_the_input_level_and_noise_stays_at_or_below_zero()
        {
            app.ui(() =>
            {
                HA3000 ear = detect_with_audiogram();
                ear.arr_ag_ucls[6] = 100;
                Chart chart = AppFixture.find<Chart>(app.window, "chart1");
                MyConfig.current_graphtype = 0;
                MyConfig.createFrPanel(chart, 1);
                double[] output = chart.Series[2].Points.Select(p => p.YValues[0]).ToArray();
                MyConfig.current_graphtype = 1;
                MyConfig.createFrPanel(chart, 1);
                // In the gain view, series 2 is the output view's values minus 80.
                Assert.Equal(output.Select(v => v - 80), chart.Series[2].Points.Select(p => p.YValues[0]));
                // The gain view draws no UCL points.
                Assert.Empty(chart.Series[7].Points);
                MyConfig.current_graphtype = 2;
                MyConfig.createFrPanel(chart, 1);
                Assert.Equal(64, chart.Series[0].Points.Count);
                // The noise view (type 2) has 64 points, none of them above 0.
                Assert.All(chart.Series[0].Points, p => Assert.True(p.YValues[0] <= 0));
                MyConfig.current_graphtype = 1;
                MyConfig.createFrPanel(chart, 1);
                Assert.Equal(120, chart.ChartAreas["ChartArea1"].AxisY.Maximum);
                // Reset because the graph type is static and other tests draw with type 0.
                MyConfig.current_graphtype = 0;
            });
        }

        [Fact]
        public void save_prameter_ha_restores_the_old_value_when_the_graph_fails()
        {
            app.ui(() =>
            {
                HA3000 ear = AppFixture.detect(1);
                string name = "X_WDRC_CrossoverFrequency[5]";
                int old = ear.get_parameter_ha(0, name).Value;
                // Crossover 0 is refused: the call returns -1 and status panel 2 shows the error
                // text.
                Assert.Equal(-1, ear.save_prameter_ha(0, name, 0));
                Assert.StartsWith("修改参数不正确", app.status(2));
                // The earlier value is back in place after the failed save.
                Assert.Equal(old, ear.get_parameter_ha(0, name).Value);
            });
        }

        private static double distance_at_65(HA3000 ear)
        {
            ear.calc_target_array_fig6();
            int[] indexes = { 2, 6, 8, 10 };
            int[] freqs = { 250, 1000, 2000, 4000 };
            double distance = 0;
            for (int i = 0; i < 4; i++)
            {
                // Adds up, over 250, 1000, 2000 and 4000 Hz, the absolute gap between the 65 dB
                // output and the matching slot's mid target plus 65.
                distance += Math.Abs(ear.calc_graph_output(0, 65, freqs[i]) - (ear.mid_target[indexes[i]] + 65));
            }
            return distance;
        }

        [Fact]
        public void autofit_entry_reports_its_steps_and_brings_the_65_db_curve_nearer_its_target()
        {
            app.ui(() =>
            {
                HA3000 ear = detect_with_audiogram();
                double before = distance_at_65(ear);
                List<string> steps = new List<string>();
                ToolStripItem panel = AppFixture.find<StatusStrip>(app.window, "statusStrip1").Items[2];
                panel.TextChanged += (s, e) => steps.Add(panel.Text);
                // wait keeps processing messages until the status shows the done text or 5 seconds
                // pass.
                app.menu("menu_autofit");
                Assert.True(AppFixture.wait(() => panel.Text == "自动适配完成"));
                // The handler logs every text change, and only the step texts are compared, in
                // order.
                Assert.Equal(new[] { "步骤1...", "步骤2...", "步骤3...", "步骤4..." }, steps.Where(s => s.StartsWith("步骤")));
                // The failure message carries both distances.
                Assert.True(distance_at_65(ear) < before, "before " + before + ", after " + distance_at_65(ear));
            });
        }
    }
}
