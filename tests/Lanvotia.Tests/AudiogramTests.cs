/*
 * Tests the audiogram workflow on the shared window. The pure-tone form plays tones on the
 * right-ear device and saves each level into the ear's air-conduction array and the audiogram
 * grid. Other tests cover the dB HL to amplitude conversion, JSON round trips of the three
 * audiogram arrays, and audiogram and serial written to the aid and read back at detection. Steps
 * that touch forms run through app.ui on the UI thread.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using DevComponents.DotNetBar.Controls;
using Lanvotia;
using SDLib;
using Xunit;

namespace Lanvotia.Tests
{
    [Collection("app")]
    public class AudiogramTests
    {
        private readonly AppFixture app;

        public AudiogramTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void pure_tone_plays_and_saves_into_the_audiogram_by_frequency()
        {
            app.ui(() =>
            {
                HA3000 ear = AppFixture.detect(1);
                ear.init_ag_arr();
                form_ag ag = new form_ag { earid = 1 };
                ag.Show();
                form_puretone test = new form_puretone { earid = 1 };
                test.Show();
                ComboBox freq = AppFixture.find<ComboBox>(test, "cb_freq");
                Slider dbhl = AppFixture.find<Slider>(test, "slider1");
                Device device = Device.On(CommunicationPort.Right);

                // Combo index 3 is 1000 Hz; 60 dB HL plays at amplitude -25, so the 1000 Hz
                // reference is -85.
                freq.SelectedIndex = 3;
                dbhl.Value = 60;
                AppFixture.click(test, "btn_playtone");
                Assert.True(AppFixture.wait(() => device.TonePlaying));
                Assert.Equal(1000, device.ToneFrequency);
                Assert.Equal(-25, device.ToneAmplitude);
                AppFixture.click(test, "btn_save");
                // Saving stores the level in audiogram slot 6 and shows it as text in grid column
                // 6.
                Assert.Equal(60, ear.arr_ag_acs[6]);
                Assert.Equal("60", AppFixture.find<DataGridView>(ag, "grid_ag").Rows[0].Cells[6].Value);

                // Combo index i maps to audiogram slot indexes[i], and each pass saves 5 × i dB.
                int[] indexes = { 2, 4, 5, 6, 7, 8, 10, 11, 12 };
                for (int i = 0; i < 9; i++)
                {
                    freq.SelectedIndex = i;
                    dbhl.Value = 5 * i;
                    AppFixture.click(test, "btn_save");
                    Assert.Equal(5 * i, ear.arr_ag_acs[indexes[i]]);
                }
                // Slot 0 has no combo entry, so it keeps the unset value -99 from init_ag_arr.
                Assert.Equal(-99, ear.arr_ag_acs[0]);

                test.Close();
                // Closing the tone form takes the device out of Modeling.
                Assert.False(device.Modeling);
                ag.Close();
                // Closing the audiogram form clears its static instance.
                Assert.Null(form_ag.pAgform);
            });
        }

        [Fact]
        public void dbhl2amp_adds_the_reference_and_refuses_an_unknown_frequency()
        {
            app.ui(() =>
            {
                // dbhl2amp is private, so it is reached through reflection.
                MethodInfo dbhl2amp = typeof(form_puretone).GetMethod("dbhl2amp", BindingFlags.NonPublic | BindingFlags.Instance);
                form_puretone test = new form_puretone();
                // 49 dB HL at 8000 Hz gives -11, so the reference for that frequency is -60.
                Assert.Equal(-11.0, dbhl2amp.Invoke(test, new object[] { 8000.0, 49.0 }));
                object result = null;
                // 3000 Hz has no reference, so a message box appears (the helper closes it) and -1
                // is returned.
                string text = AppFixture.run_closing_messagebox(() => result = dbhl2amp.Invoke(test, new object[] { 3000.0, 20.0 }));
                Assert.Equal("没有指定该频率的基准dbv", text);
                Assert.Equal(-1.0, result);
            });
        }

        [Fact]
        public void audiogram_json_round_trips_and_leaves_unset_values_unset()
        {
            HA3000 ear = new HA3000();
            ear.arr_ag_acs[2] = 30;
            ear.arr_ag_bcs[6] = 15;
            ear.arr_ag_ucls[12] = 100;
            HA3000 other = new HA3000();
            // This 50 must be overwritten by the parse, so entries unset in the source replace old
            // values rather than keeping them.
            other.arr_ag_acs[0] = 50;
            other.parse_json_ag(ear.encode_json_ag());
            Assert.Equal(ear.arr_ag_acs, other.arr_ag_acs);
            Assert.Equal(ear.arr_ag_bcs, other.arr_ag_bcs);
            Assert.Equal(ear.arr_ag_ucls, other.arr_ag_ucls);
        }

        [Fact]
        public void burnt_audiogram_and_serial_come_back_at_the_next_detect()
        {
            app.ui(() =>
            {
                HA3000 ear = AppFixture.detect(0);
                ear.disp_serial = "SN-0001";
                ear.init_ag_arr();
                ear.arr_ag_acs[6] = 60;
                ear.arr_ag_bcs[6] = -5;
                ear.arr_ag_ucls[12] = 110;
                // Writes serial and audiogram to the aid; the local copies are then cleared so the
                // next detect has to read them back.
                ear.jh_burnscratch();

                ear.disp_serial = "";
                ear.init_ag_arr();
                AppFixture.detect(0);
                Assert.Equal("SN-0001", ear.disp_serial);
                Assert.Equal(60, ear.arr_ag_acs[6]);
                Assert.Equal(-5, ear.arr_ag_bcs[6]);
                Assert.Equal(110, ear.arr_ag_ucls[12]);
                // Slots that were never set come back as -99.
                Assert.Equal(-99, ear.arr_ag_acs[0]);
            });
        }
    }
}
