/*
 * Plays calibrated pure tones through the ear selected by earid and hands the chosen level back to
 * the audiogram form. Load fills the frequency and duration lists and the lookup arrays that run
 * parallel to them. It then calls initModeling on the ear, and FormClosing calls exitModeling on
 * the same ear. Changing the frequency resets the slider range from that frequency's reference
 * value. Play and Save both read the current combo indexes and the slider value.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace Lanvotia
{
    public partial class form_puretone : Form
    {

        /// <summary>
        /// Index into MyConfig.m_ear, used by load, play, save and close; it must be set before the
        /// form loads.
        /// </summary>
        public int earid = 0;

        /// <summary>
        /// One reference value per entry of the frequency list, in the same order (250 Hz first,
        /// 8000 Hz last); none is zero, which dbhl2amp relies on.
        /// </summary>
        int[] arr_ag_dbv = new int[] {-71,-66,-82,-85,-82,-85,-81,-70,-60};

        double[] arr_dfreq;
        int[] arr_seconds;

        public form_puretone()
        {
            InitializeComponent();
        }
        int dbhl_min;
        int dbhl_max;
        int dbhl_init;

        private void form_puretone_Load(object sender, EventArgs e)
        {

            // The designer's duration items are replaced so that their order matches arr_seconds
            // below.
            cb_duration.Items.Clear();
            cb_duration.Items.Add("30 秒");
            cb_duration.Items.Add("60 秒");
            cb_duration.Items.Add("90 秒");
            cb_duration.Items.Add("120 秒");
            cb_duration.SelectedIndex = 0;

            arr_seconds = new int[] { 30, 60, 90, 120 };

            cb_freq.Items.Clear();
            string[] freqs = { "250 Hz" ,"500 Hz" ,"750 Hz" , "1000 Hz", "1500 Hz" ,"2000 Hz", "4000 Hz", "6000 Hz", "8000 Hz" };
            for (int i = 0; i < 9; i++)
            {
                cb_freq.Items.Add(freqs[i]);
            }
            // Setting the index raises cb_freq_SelectedIndexChanged, which sets the slider range
            // for 250 Hz.
            cb_freq.SelectedIndex = 0;
            arr_dfreq = new double[] { 250, 500, 750, 1000, 1500, 2000, 4000, 6000, 8000 };

            var ear = MyConfig.m_ear[earid];
            ear.initModeling();

        }

        private void slider1_ValueChanged(object sender, EventArgs e)
        {
            slider1.Text = slider1.Value.ToString();
        }

        private void btn_save_Click(object sender, EventArgs e)
        {
            // 将测试结果保存到数据结构
            int id_freq = cb_freq.SelectedIndex;

            int k = 0;
            // Converts the frequency index to the column number save_playresult expects, e.g. 1000
            // Hz (index 3) gives 6; with no selection k stays 0.
            if (id_freq == 0) k = 2;
            if (id_freq == 1) k = 4;
            if (id_freq == 2) k = 5;
            if (id_freq == 3) k = 6;
            if (id_freq == 4) k = 7;
            if (id_freq == 5) k = 8;
            if (id_freq == 6) k = 10;
            if (id_freq == 7) k = 11;
            if (id_freq == 8) k = 12;

            int dbhl = slider1.Value;

            var fm = form_ag.pAgform;
            // If the audiogram form is not open, the result is silently not saved.
            if (fm != null)
            {
                fm.save_playresult(earid, k, dbhl);
            }
        }

        private void cb_freq_SelectedIndexChanged(object sender, EventArgs e)
        {
       
            int id_freq = cb_freq.SelectedIndex;
            // 设置滑动条的范围

            int amp_max = 0;
            int amp_min = -140;
        
            int dbv_min = arr_ag_dbv[id_freq];
            // Example for 1000 Hz: dbv_min is -85, so the maximum is 0 - (-85) = 85.
            int slider_max = amp_max - dbv_min;
            int slider_min = amp_min - dbv_min;

            // The value computed from amp_min is replaced by a fixed floor of -10.
            slider_min = -10;

            // For 1000 Hz this is max(-27 + 85, -10) = 58, so the slider starts at 58.
            int slider_init = Math.Max(-27 - dbv_min, slider_min);
        

            slider1.Value = slider_init;
            slider1.Minimum = slider_min;
            slider1.Maximum = slider_max;
            

        }

        private void form_puretone_FormClosing(object sender, FormClosingEventArgs e)
        {

            var ear = MyConfig.m_ear[earid];
            ear.exitModeling();

        }

        private void btn_playtone_Click(object sender, EventArgs e)
        {

            var ear = MyConfig.m_ear[earid];
            // Index-to-value lookups; they assume both combo boxes have a selection.
            int seconds = arr_seconds[cb_duration.SelectedIndex];

            double dfreq = arr_dfreq[cb_freq.SelectedIndex];
            double dbhl = slider1.Value;
            // For 1000 Hz at 20 dBHL this is -85 + 20 = -65.
            double dbamp = dbhl2amp(dfreq, dbhl);
            ear.jh_playtone(dfreq, dbamp, seconds);

        }

        /// <summary>
        /// Adds the frequency's reference value to the hearing level.
        /// </summary>
        private double dbhl2amp(double dfreq, double dbhl)
        {
            int refdbhl = 0;

            int ifreq = Convert.ToInt32(dfreq);

            if (ifreq == 250) refdbhl = arr_ag_dbv[0];
            if (ifreq == 500) refdbhl = arr_ag_dbv[1];
            if (ifreq == 750) refdbhl = arr_ag_dbv[2];
            if (ifreq == 1000) refdbhl = arr_ag_dbv[3];
            if (ifreq == 1500) refdbhl = arr_ag_dbv[4];
            if (ifreq == 2000) refdbhl = arr_ag_dbv[5];
            if (ifreq == 4000) refdbhl = arr_ag_dbv[6];
            if (ifreq == 6000) refdbhl = arr_ag_dbv[7];
            if (ifreq == 8000) refdbhl = arr_ag_dbv[8];

            // Zero marks a frequency that matched none of the table entries.
            if (refdbhl == 0)
            {
                MessageBox.Show("没有指定该频率的基准dbv");
                // The caller passes this -1 to jh_playtone without checking it.
                return -1;
            }
            return refdbhl + dbhl;

        }
    }
}
