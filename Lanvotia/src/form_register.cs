/*
 * Stores and checks a license string. The string is the encrypted concatenation of machine id,
 * expiry date text and role index. Load shows the stored values. Verify recomputes the string from
 * the visible fields and saves them to settings only when it equals the entered license. A hidden
 * Ctrl+Alt+U item on the verify button makes the machine id editable and reveals a button that
 * writes the computed license into the license box.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Lanvotia
{
    public partial class form_register : Form
    {
        public form_register()
        {
            InitializeComponent();
            tb_machineid.ReadOnly = true;
            button1.Visible = false;


        }

        private void button_verify_Click(object sender, EventArgs e)
        {

            string mid = tb_machineid.Text;
            string expiredate = tb_expiredate.Text;
            int roleid = cb_rolelist.SelectedIndex;
            // With no role selected, SelectedIndex is -1, so "-1" is appended.
            string mystring = mid + expiredate + roleid.ToString();
            // 验证许可证
            Encrypthelper encode = new Encrypthelper();
            string new_str = encode.EncryptString(mystring);
            // Any change to machine id, date text or role produces a different string, so all
            // three must match the values the license was made from.
            if (new_str == tb_license.Text)
            {
                Properties.Settings.Default.expiredate = expiredate;
                Properties.Settings.Default.role_id = roleid;
                Properties.Settings.Default.license = new_str;
                Properties.Settings.Default.Save();
                MessageBox.Show("许可证已经保存");

            }
            else
            {
                MessageBox.Show("许可证不正确");
            }
            
        }

        private void form_register_Load(object sender, EventArgs e)
        {
            string mid = Machineinfo.GetComputerInfo();
            tb_license.Text = Properties.Settings.Default.license;
            // Assumes role_id is a valid index into the three roles.
            cb_rolelist.SelectedIndex = Properties.Settings.Default.role_id;
            tb_expiredate.Text = Properties.Settings.Default.expiredate;
            tb_machineid.Text = mid;


        }
        public bool check_license()
        {
            string storedate =  Properties.Settings.Default.expiredate;
            // Only when no expiry date is stored, it writes a 30-day trial license for role 0 and
            // this machine.
            if (storedate == "")
            {
                string machine_id = Machineinfo.GetComputerInfo();
                System.DateTime dt = System.DateTime.Now;
                dt = dt.AddDays(30);
                // The date text is culture-formatted, and verification concatenates it exactly as
                // stored.
                string expiredate = dt.ToShortDateString();
                Properties.Settings.Default.expiredate = expiredate;
                int roleid = 0;
                Encrypthelper encode = new Encrypthelper();
                string new_str = encode.EncryptString(machine_id + expiredate + roleid.ToString());
                Properties.Settings.Default.license = new_str;
                Properties.Settings.Default.Save();
            }

            MainWindow.pTopWindow.update_statusbar(1, "");
            // Returns true in every case; the stored date is not compared with today.
            return true;
           
        }

        /// <summary>
        /// Mono's controls do not hand shortcut keys to their ContextMenuStrip, so the verify
        /// button's hidden menu item gets its shortcut here.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Returning true marks the key as handled so base processing does not see it.
            if (button_verify.Focused && keyData == CALC.ShortcutKeys)
            {
                CALC.PerformClick();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void CALC_Click(object sender, EventArgs e)
        {
            // Lets the machine id be typed in so a license can be computed for another machine.
            tb_machineid.ReadOnly = false;
            button1.Visible = true;

        }

        private void button1_Click(object sender, EventArgs e)
        {
            string mid = tb_machineid.Text;
            string expiredate = tb_expiredate.Text;
            int roleid = cb_rolelist.SelectedIndex;
            string mystring = mid + expiredate + roleid.ToString();
            // 计算许可证
            Encrypthelper encode = new Encrypthelper();
            // Uses the same string as button_verify_Click, so verifying with unchanged fields then
            // succeeds.
            string ff = encode.EncryptString(mystring);
            tb_license.Text = ff;

        }
    }
}
