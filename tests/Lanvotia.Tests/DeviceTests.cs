/*
 * Tests that drive the main window on its UI thread through the shared "app" fixture and check
 * that hearing-aid parameters, the controls that show them and the status bar agree. Each test
 * first gets an HA3000 ear, either through the detect menu entry or through AppFixture.detect,
 * then reads or writes parameters by memory index and name. State in MyConfig and the simulated
 * Device is shared across the collection, so a test that changes the active memory or device
 * presence puts it back in a finally block. Device operations such as burn, write and read run as
 * tasks, and each is awaited through last_task before the next step.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevComponents.DotNetBar.Controls;
using Lanvotia;
using SDLib;
using Xunit;

namespace Lanvotia.Tests
{
    /// <summary>
    /// Joining the "app" collection shares one fixture, so the window and the MyConfig ears persist
    /// from test to test.
    /// </summary>
    [Collection("app")]
    public class DeviceTests
    {
        private readonly AppFixture app;

        public DeviceTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void detect_entry_connects_the_right_ear_and_shows_its_values()
        {
            app.ui(() =>
            {
                app.menu("menu_detect_right");
                // Index 1 is the right ear, matching the port check in StartRegisterTests.
                HA3000 ear = MyConfig.m_ear[1];
                Assert.Equal(OP_STATE.OP_INIT, ear.m_LastOp);
                // The label shows the serial number followed by the connected state.
                Assert.Contains("序列号: E7160-Right-0001  已连接", AppFixture.find<Label>(app.window, "label_right").Text);

                IParameter gain = ear.get_parameter_ha(0, "X_LIM_TargetGain_dB");
                Slider slider = AppFixture.find<Slider>(app.window, "slider_limgain");
                Assert.Equal(MyConfig.get_paramlabel(gain) + " dB", slider.Text);
                // The slider holds the raw parameter value, while its text shows the formatted
                // label plus the unit.
                Assert.Equal(gain.Value, slider.Value);
                ComboBox eq_enable = AppFixture.find<ComboBox>(app.window, "cb_eqenable");
                // The EQ enable box offers exactly two entries, "no" then "yes".
                Assert.Equal(new object[] { "否", "是" }, eq_enable.Items.Cast<object>().ToArray());
                // The switch is on whenever the stored value is above zero.
                Assert.Equal(ear.get_parameter_ha(0, "X_WDRC_Enable").Value > 0, AppFixture.find<SwitchButton>(app.window, "switch_wdrc").Value);

                FlowLayoutPanel tiles = AppFixture.find<FlowLayoutPanel>(app.window, "flow_eq");
                // The fourth tile in the flow panel belongs to crossover frequency [3], so tile
                // position and array index line up.
                Button band = AppFixture.find<Button>(tiles.Controls[3], "label_freq");
                Assert.Equal(MyConfig.get_paramlabel(ear.get_parameter_ha(0, "X_EQ_CrossoverFrequency[3]")) + " Hz", band.Text);
                EqUserControl tile = (EqUserControl)tiles.Controls[3];
                // Each click toggles selected_flag, from 0 to 1 and then back to 0.
                band.PerformClick();
                Assert.Equal(1, tile.selected_flag);
                band.PerformClick();
                Assert.Equal(0, tile.selected_flag);
            });
        }

        [Fact]
        public void parameter_controls_write_the_current_memory_but_a_refresh_writes_nothing()
        {
            app.ui(() =>
            {
                app.menu("menu_detect_right");
                HA3000 ear = MyConfig.m_ear[1];
                IParameter gain = ear.get_parameter_ha(0, "X_LIM_TargetGain_dB");
                int old = gain.Value;
                Slider slider = AppFixture.find<Slider>(app.window, "slider_limgain");
                // Moving the slider writes the parameter straight away, refreshes the label text
                // and reports the change in status field 2.
                slider.Value = old - 1;
                Assert.Equal(old - 1, gain.Value);
                Assert.Equal(MyConfig.get_paramlabel(gain) + " dB", slider.Text);
                Assert.Equal("修改参数:X_LIM_TargetGain_dB", app.status(2));

                // Setting the parameter directly and then calling refresh_paramctls moves the
                // slider back to the old value; the status text is still the one left by the
                // slider change.
                gain.Value = old;
                app.window.refresh_paramctls();
                Assert.Equal(old, slider.Value);
                Assert.Equal("修改参数:X_LIM_TargetGain_dB", app.status(2));
            });
        }

        [Fact]
        public void detect_without_a_device_stays_closed_and_plays_no_tone()
        {
            app.ui(() =>
            {
                // Marking the left device absent makes detection fail; the finally block restores
                // presence so later tests in the shared collection can still detect it.
                Device.On(CommunicationPort.Left).Present = false;
                try
                {
                    HA3000 ear = AppFixture.detect(0);
                    Assert.Equal(OP_STATE.OP_CLOSE, ear.m_LastOp);
                    // The displayed last operation reads "not connected".
                    Assert.Equal("未连接", ear.disp_lastop);
                    // A tone request on a closed ear must not reach the device.
                    ear.jh_playtone(1000, -25, 1);
                    Assert.False(Device.On(CommunicationPort.Left).TonePlaying);
                }
                finally
                {
                    Device.On(CommunicationPort.Left).Present = true;
                }
            });
        }

        [Fact]
        public void burnt_memory_reads_back_and_restores_from_the_cache()
        {
            app.ui(() =>
            {
                HA3000 ear = AppFixture.detect(1);
                string name = "X_EQ_ChannelGain_dB[3]";
                // The config's current memory and the device's active memory are both switched to
                // 1, and both are reset to 0 in finally.
                MyConfig.current_memidx = 1;
                ear.jh_switchactive(1);
                try
                {
                    // A target value that differs from the current one makes the burn observable:
                    // a stored 10 gives 11, and anything else gives 10.
                    int burnt = ear.get_parameter_ha(1, name).Value == 10 ? 11 : 10;
                    // save_prameter_ha returns 1 when the value actually changed.
                    Assert.Equal(1, ear.save_prameter_ha(1, name, burnt));
                    ear.jh_burnone(1);
                    ear.last_task.Wait();
                    // Writing 0 over the burnt value means the read-back below can only pass if it
                    // returns the burnt 11 or 10 rather than this 0.
                    ear.save_prameter_ha(1, name, 0);
                    ear.jh_writeone(1);
                    ear.last_task.Wait();
                    ear.jh_readone(1);
                    ear.last_task.Wait();
                    Assert.Equal(burnt, ear.get_parameter_ha(1, name).Value);
                    // The cached memory entry in arr_mems holds the burnt value as well, and
                    // restoreparam_from_cache draws on that cache.
                    Assert.Equal(burnt, ear.arr_mems[1].arr_parameters.First(p => p != null && p.name == name).param_value);

                    ear.save_prameter_ha(1, name, 0);
                    ear.restoreparam_from_cache(1);
                    Assert.Equal(burnt, ear.get_parameter_ha(1, name).Value);
                }
                finally
                {
                    MyConfig.current_memidx = 0;
                    ear.jh_switchactive(0);
                }
            });
        }

        [Fact]
        public void save_prameter_ha_rejects_out_of_range_keeps_unchanged_and_sets_changed()
        {
            app.ui(() =>
            {
                HA3000 ear = AppFixture.detect(1);
                string name = "X_LIM_TargetGain_dB";
                IParameter param = ear.get_parameter_ha(0, name);
                int old = param.Value;

                // A value above Max is rejected with -1 and an "out of range" status message, and
                // the stored value is left as it was.
                Assert.Equal(-1, ear.save_prameter_ha(0, name, param.Max + 1));
                Assert.StartsWith("参数超出范围", app.status(2));
                Assert.Equal(old, param.Value);
                // Saving an unchanged value returns 0, and saving a different value returns 1.
                Assert.Equal(0, ear.save_prameter_ha(0, name, old));
                Assert.Equal(1, ear.save_prameter_ha(0, name, old - 1));
                Assert.Equal(old - 1, ear.get_parameter_ha(0, name).Value);
                // Puts the original gain back for later tests.
                ear.save_prameter_ha(0, name, old);
            });
        }

        [Fact]
        public void get_paramlabel_gives_the_integer_the_list_value_and_the_text()
        {
            app.ui(() =>
            {
                HA3000 ear = MyConfig.m_ear[1];
                // An integer parameter, read here with memory index -2, is labelled with its plain
                // number.
                IParameter steps = ear.get_parameter_ha(-2, "X_SYS_VolumeSteps");
                Assert.Equal(steps.Value.ToString(), MyConfig.get_paramlabel(steps));

                IParameter gain = ear.get_parameter_ha(0, "X_LIM_TargetGain_dB");
                // A list parameter is labelled with the list entry at index Value, converted to an
                // integer.
                Assert.Equal(Convert.ToInt32(gain.ListValues.Cast<object>().ElementAt(gain.Value)).ToString(), MyConfig.get_paramlabel(gain));

                IParameter enable = ear.get_parameter_ha(0, "X_WDRC_Enable");
                // An enable flag is labelled with its text entry, "Enabled" for 1 and "Disabled"
                // otherwise.
                Assert.Equal(enable.Value == 1 ? "Enabled" : "Disabled", MyConfig.get_paramlabel(enable));
            });
        }

        [Fact]
        public void refresh_comboxctl_lists_min_to_max_and_selects_value_less_min()
        {
            app.ui(() =>
            {
                IParameter mic = MyConfig.m_ear[1].get_parameter_ha(0, "X_MIC_Mode");
                // Min above zero makes the offset between value and combo index visible; for
                // example, Min 1, Max 3 and Value 2 give three items with index 1 selected.
                Assert.True(mic.Min > 0);
                ComboBox combo = new ComboBox();
                MyConfig.refresh_comboxctl(1, 0, "X_MIC_Mode", combo);
                Assert.Equal(mic.Max - mic.Min + 1, combo.Items.Count);
                // The first item is the translated text of the Min entry.
                Assert.Equal(MyConfig.get_cntext(mic.TextListValues.Cast<object>().ElementAt(mic.Min).ToString()), combo.Items[0]);
                Assert.Equal(mic.Value - mic.Min, combo.SelectedIndex);
            });
        }

        [Fact]
        public void parse_memenv_string_fills_eight_notes()
        {
            // Runs without app.ui, because it touches no controls.
            HA3000 ear = MyConfig.m_ear[1];
            // Notes are separated by '|', and the slots after the given notes are filled with
            // empty strings up to eight.
            ear.parse_memenv_string("安静|嘈杂");
            Assert.Equal(new[] { "安静", "嘈杂", "", "", "", "", "", "" }, ear.arr_mems_note);
        }
    }
}
