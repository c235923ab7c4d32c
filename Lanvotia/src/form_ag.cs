using System;
using System.Windows.Forms;

namespace Lanvotia
{
    /// <summary>
    /// 听力图: AC, BC and UCL of one ear at the 13 audiogram frequencies.
    /// </summary>
    public partial class form_ag : Form
    {
        /// <summary>
        /// The audiogram form that is open, or null.
        /// </summary>
        public static form_ag pAgform = null;

        public int earid = 0;

        public form_ag()
        {
            InitializeComponent();
        }

        private void form_ag_Load(object sender, EventArgs e)
        {
            pAgform = this;
            HA3000 ear = MyConfig.m_ear[earid];
            this.Text = (earid == 0 ? "左耳" : "右耳") + "听力图";
            grid_ag.Columns.Clear();
            foreach (string freq in ear.arr_ag_freqs)
            {
                grid_ag.Columns.Add(freq, freq);
            }
            grid_ag.Rows.Add(3);
            grid_ag.Rows[0].HeaderCell.Value = "AC";
            grid_ag.Rows[1].HeaderCell.Value = "BC";
            grid_ag.Rows[2].HeaderCell.Value = "UCL";
            refresh_ag();
        }

        /// <summary>
        /// Fills the grid from the ear's rows; -99 and below are shown empty.
        /// </summary>
        public void refresh_ag()
        {
            HA3000 ear = MyConfig.m_ear[earid];
            int[][] rows = { ear.arr_ag_acs, ear.arr_ag_bcs, ear.arr_ag_ucls };
            for (int r = 0; r < 3; r++)
            {
                for (int k = 0; k < 13; k++)
                {
                    grid_ag.Rows[r].Cells[k].Value = rows[r][k] <= -99 ? "" : rows[r][k].ToString();
                }
            }
        }

        /// <summary>
        /// Stores a pure-tone result (dB HL) at audiogram index k of the ear's AC row and shows it.
        /// </summary>
        public void save_playresult(int earid, int k, int dbhl)
        {
            MyConfig.m_ear[earid].arr_ag_acs[k] = dbhl;
            refresh_ag();
        }

        private void btn_puretone_Click(object sender, EventArgs e)
        {
            using (form_puretone form = new form_puretone { earid = earid })
            {
                form.ShowDialog(this);
            }
        }

        private void form_ag_FormClosed(object sender, FormClosedEventArgs e)
        {
            pAgform = null;
        }
    }
}
