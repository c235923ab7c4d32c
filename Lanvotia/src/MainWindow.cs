/*
 * The main fitting window for two hearing aids, index 0 for the left ear and 1 for the right. On
 * load it opens the fitting and customer stores and checks the license, closing at once if that
 * fails. It then creates and initialises an HA3000 for each ear and shows the library name and ear
 * details. Menu and control handlers act on the ear and memory held in MyConfig.current_earid and
 * MyConfig.current_memidx. Most of them end in refresh_paramctls, which fills the controls from
 * the ear. Control changes reach the ear through save_paramctl, and the refreshing_paramctls flag
 * keeps values filled in by code from being written back.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Lanvotia
{
    /// <summary>
    /// 主窗口: one menu entry or control per job.
    /// </summary>
    public partial class MainWindow : Form
    {
        /// <summary>
        /// Set in MainWindow_Load; null until the form has loaded.
        /// </summary>
        public static MainWindow pTopWindow = null;

        /// <summary>True while refresh_paramctls fills the controls, so its values are not written back.</summary>
        private bool refreshing_paramctls = false;

        public MainWindow()
        {
            InitializeComponent();
        }

        private void MainWindow_Load(object sender, EventArgs e)
        {
            pTopWindow = this;
            MyConfig.init_fittingdb();
            MyConfig.init_customerdb();
            // A failed license check closes the window before any ear object exists, and the
            // return keeps the remaining setup from running.
            if (!new form_register().check_license())
            {
                Close();
                return;
            }
            MyConfig.m_ear[0] = new HA3000();
            MyConfig.m_ear[1] = new HA3000();
            // Each ear object is told its own index, so both can share the same HA3000 type.
            MyConfig.m_ear[0].init_sys(0);
            MyConfig.m_ear[1].init_sys(1);
            update_statusbar(0, "产品库: " + Properties.Settings.Default.libname);
            refresh_top_earinfo(0);
            refresh_top_earinfo(1);
            // If this changes the selection, cb_memory_SelectedIndexChanged runs, which switches
            // the current ear's active memory and fills the parameter controls.
            cb_memory.SelectedIndex = MyConfig.current_memidx;
        }

        /// <summary>
        /// Writes one status bar panel; called from background tasks too, so the text is handed to
        /// the UI thread.
        /// </summary>
        public void update_statusbar(int index, string text)
        {
            // Calls from another thread are queued to the UI thread with BeginInvoke and return at
            // once. The queued call then passes this check and sets the text. Panel 0 takes the
            // library name and panel 2 the autofit progress.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => update_statusbar(index, text)));
                return;
            }
            statusStrip1.Items[index].Text = text;
        }

        /// <summary>
        /// Shows the ear's product name, serial and connection state.
        /// </summary>
        public void refresh_top_earinfo(int earid)
        {
            HA3000 ear = MyConfig.m_ear[earid];
            // Any earid other than 0 is shown on the right-ear label.
            Label label = earid == 0 ? label_left : label_right;
            label.Text = (earid == 0 ? "左耳: " : "右耳: ") + ear.disp_prod_name + "  序列号: " + ear.disp_serial + "  " + ear.disp_lastop;
        }

        /// <summary>
        /// Shows the current ear's and memory's values in the parameter controls and EQ tiles.
        /// </summary>
        public void refresh_paramctls()
        {
            int earid = MyConfig.current_earid;
            int memidx = MyConfig.current_memidx;
            // The flag is cleared in finally, so a refresh that throws does not leave later user
            // changes ignored.
            refreshing_paramctls = true;
            try
            {
                MyConfig.refresh_sliderctl(earid, memidx, "X_LIM_TargetGain_dB", slider_limgain);
                MyConfig.refresh_comboxctl(earid, memidx, "X_EQ_Enable", cb_eqenable);
                MyConfig.refresh_switchctl(earid, memidx, "X_WDRC_Enable", switch_wdrc);
            }
            finally
            {
                refreshing_paramctls = false;
            }
            HA3000 ear = MyConfig.m_ear[earid];
            // The loop has no bound; the channel count is found by asking for indexed names until
            // either one is missing. If indices 0 to 7 exist, it stops at i = 8 after eight tiles.
            // Existing tiles are reused in order and new tiles are added only past the current
            // count.
            for (int i = 0; ; i++)
            {
                SDLib.IParameter freq = ear.get_parameter_ha(memidx, "X_EQ_CrossoverFrequency[" + i + "]");
                SDLib.IParameter gain = ear.get_parameter_ha(memidx, "X_EQ_ChannelGain_dB[" + i + "]");
                if (freq == null || gain == null)
                    break;
                Eqdata eq = new Eqdata { str_freq = MyConfig.get_paramlabel(freq) + " " + freq.Units, str_gain = MyConfig.get_paramlabel(gain) + " " + gain.Units };
                if (i < flow_eq.Controls.Count)
                    ((EqUserControl)flow_eq.Controls[i]).set_eqdata(eq);
                else
                    flow_eq.Controls.Add(new EqUserControl(eq));
            }
        }

        /// <summary>
        /// Hands a user's change of a parameter control to the current ear and memory, then shows the
        /// parameters again so a rejected value springs back.
        /// </summary>
        private void save_paramctl(string param_name, int value)
        {
            // Value-changed events raised while refresh_paramctls fills the controls are dropped
            // here.
            if (refreshing_paramctls)
                return;
            MyConfig.m_ear[MyConfig.current_earid].save_prameter_ha(MyConfig.current_memidx, param_name, value);
            // This refresh sets the flag itself, so the change events it raises do not call
            // save_paramctl again.
            refresh_paramctls();
        }

        private void slider_limgain_ValueChanged(object sender, EventArgs e)
        {
            save_paramctl("X_LIM_TargetGain_dB", slider_limgain.Value);
        }

        private void cb_eqenable_SelectedIndexChanged(object sender, EventArgs e)
        {
            SDLib.IParameter the_param = MyConfig.m_ear[MyConfig.current_earid].get_parameter_ha(MyConfig.current_memidx, "X_EQ_Enable");
            if (the_param != null)
                save_paramctl("X_EQ_Enable", cb_eqenable.SelectedIndex + the_param.Min);
        }

        private void switch_wdrc_ValueChanged(object sender, EventArgs e)
        {
            // The switch state is saved as 1 or 0.
            save_paramctl("X_WDRC_Enable", switch_wdrc.Value ? 1 : 0);
        }

        private void detect_ear(int earid)
        {
            // The detected ear becomes the current ear, so later menu actions and refreshes use
            // it.
            MyConfig.current_earid = earid;
            MyConfig.m_ear[earid].detect_ha(earid);
            refresh_paramctls();
        }

        private void menu_detect_left_Click(object sender, EventArgs e)
        {
            detect_ear(0);
        }

        private void menu_detect_right_Click(object sender, EventArgs e)
        {
            detect_ear(1);
        }

        private void cb_memory_SelectedIndexChanged(object sender, EventArgs e)
        {
            // The memory choice is shared by both ears, but only the current ear is switched here.
            MyConfig.current_memidx = cb_memory.SelectedIndex;
            MyConfig.m_ear[MyConfig.current_earid].jh_switchactive(MyConfig.current_memidx);
            refresh_paramctls();
        }

        private async void menu_read_Click(object sender, EventArgs e)
        {
            HA3000 ear = MyConfig.m_ear[MyConfig.current_earid];
            ear.jh_readone(MyConfig.current_memidx);
            // When jh_readone leaves a task in last_task, the refresh waits for it so the controls
            // show the values just read. With no task, it refreshes at once.
            if (ear.last_task != null)
                await ear.last_task;
            refresh_paramctls();
        }

        private void menu_write_Click(object sender, EventArgs e)
        {
            MyConfig.m_ear[MyConfig.current_earid].jh_writeone(MyConfig.current_memidx);
        }

        private void menu_burnall_Click(object sender, EventArgs e)
        {
            MyConfig.m_ear[MyConfig.current_earid].jh_burnall();
        }

        private void menu_restore_Click(object sender, EventArgs e)
        {
            // The restored values reach the controls only through this refresh.
            MyConfig.m_ear[MyConfig.current_earid].restoreparam_from_cache(MyConfig.current_memidx);
            refresh_paramctls();
        }

        private void menu_audiogram_Click(object sender, EventArgs e)
        {
            new form_ag { earid = MyConfig.current_earid }.Show(this);
        }

        private void menu_burnscratch_Click(object sender, EventArgs e)
        {
            MyConfig.m_ear[MyConfig.current_earid].jh_burnscratch();
        }

        private void show_graph(int graphtype)
        {
            // Stored so that the redraw after autofit keeps the same graph. The handlers below use
            // 0 for output, 1 for gain and 2 for noise.
            MyConfig.current_graphtype = graphtype;
            MyConfig.createFrPanel(chart1, MyConfig.current_earid);
            chart1.Invalidate();
            refresh_paramctls();
        }

        private void menu_graph_output_Click(object sender, EventArgs e)
        {
            show_graph(0);
        }

        private void menu_graph_gain_Click(object sender, EventArgs e)
        {
            show_graph(1);
        }

        private void menu_graph_noise_Click(object sender, EventArgs e)
        {
            show_graph(2);
        }

        private async void menu_autofit_Click(object sender, EventArgs e)
        {
            HA3000 ear = MyConfig.m_ear[MyConfig.current_earid];
            // A Progress created on the UI thread posts each report back to that thread before
            // update_statusbar writes panel 2.
            IProgress<string> progress = new Progress<string>(s => update_statusbar(2, s));
            // The fit runs on a pool thread so the window stays responsive. After the await, the
            // code continues on the UI thread, where the graph can be redrawn.
            await Task.Run(() => ear.autofit_fig6_async(progress));
            show_graph(MyConfig.current_graphtype);
            update_statusbar(2, "自动适配完成");
        }

        private void menu_register_Click(object sender, EventArgs e)
        {
            using (form_register form = new form_register())
            {
                form.ShowDialog(this);
            }
        }
    }
}
