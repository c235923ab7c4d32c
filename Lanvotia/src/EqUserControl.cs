/*
 * Shows one equalizer band's frequency on the button and its gain in the read-only text box, and
 * toggles a darker "selected" background when either is clicked.
 */
using System;
using System.Windows.Forms;

namespace Lanvotia
{
    public partial class EqUserControl : UserControl
    {
        public Eqdata M_eqdata
        {
            get
            {
                return _eqdata;
            }
            // Both controls are updated before the field is stored, so the display matches what
            // the getter returns.
            set
            {
                label_freq.Text = value.str_freq;
                txt_eqgain.Text = value.str_gain;
                this._eqdata = value;
            }
        }
        private Eqdata _eqdata = new Eqdata();
        /// <summary>
        /// 0 means unselected; the click handler treats any other value as selected and resets it
        /// to 0.
        /// </summary>
        public int selected_flag = 0;

        public EqUserControl()
        {
            InitializeComponent();
        }

        public EqUserControl(Eqdata eq)
        {
            InitializeComponent();
            this.M_eqdata = eq;
            this.label_freq.Text = eq.str_freq;
            this.txt_eqgain.Text = eq.str_gain;
        }

        public void set_eqdata(Eqdata eq)
        {
            this.M_eqdata = eq;
            this.label_freq.Text = eq.str_freq;
            this.txt_eqgain.Text = eq.str_gain;
        }

        /// <summary>
        /// The designer wires both the button and the text box to this handler.
        /// </summary>
        private void label_freq_Click(object sender, EventArgs e)
        {
            if (selected_flag == 0)
            {
                selected_flag = 1;
                this.BackColor = System.Drawing.SystemColors.ControlDark;
            }
            else
            {
                selected_flag = 0;
                this.BackColor = System.Drawing.SystemColors.Control;
            }
        }
    }
}
