/*
 * Tests the startup state of both ears and the databases, and the licence handling in
 * form_register. The trial test clears the stored expiry and checks that check_license writes a
 * 30-day expiry and a licence made by encrypting the machine info, the expiry and "0". It also
 * checks that an expiry already stored is kept. The verify test uses a hidden key command to
 * compute a licence, saves it with the verify button, and then checks that an edited expiry date
 * is refused. Both licence tests change Properties.Settings.Default, which persists across tests.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Lanvotia;
using Xunit;

namespace Lanvotia.Tests
{
    [Collection("app")]
    public class StartRegisterTests
    {
        private readonly AppFixture app;

        public StartRegisterTests(AppFixture app)
        {
            this.app = app;
        }

        [Fact]
        public void start_makes_both_ears_from_the_library_and_the_databases()
        {
            // Index 0 must be bound to the left port and index 1 to the right.
            for (int earid = 0; earid < 2; earid++)
            {
                HA3000 ear = MyConfig.m_ear[earid];
                Assert.NotNull(ear.my_pm);
                Assert.Equal(earid == 0 ? SDLib.CommunicationPort.Left : SDLib.CommunicationPort.Right, ear.Ear);
                Assert.Equal(ear.my_pm.pd_desc, ear.disp_prod_name);
                // The memory count comes from the product the library returns.
                Assert.Equal(ear.my_pm.getProduct().Memories.Count, ear.total_audiomemories);
            }
            // Both database files are expected in the current working directory after startup.
            Assert.True(File.Exists(Path.Combine(Environment.CurrentDirectory, "fitting_v3.db")));
            Assert.True(File.Exists(Path.Combine(Environment.CurrentDirectory, "fitting_customers_v3.db")));
        }

        [Fact]
        public void trial_is_written_only_when_no_expiry_is_stored()
        {
            Properties.Settings settings = Properties.Settings.Default;
            // An empty expiry is what triggers writing a trial licence.
            settings.expiredate = "";
            new form_register().check_license();
            // The expected expiry is computed the same way the form stores it, as a short date 30
            // days from now.
            string expiredate = DateTime.Now.AddDays(30).ToShortDateString();
            Assert.Equal(expiredate, settings.expiredate);
            Assert.Equal(new Encrypthelper().EncryptString(Machineinfo.GetComputerInfo() + expiredate + "0"), settings.license);

            // With an expiry already stored, check_license leaves it untouched.
            settings.expiredate = "2030-01-01";
            new form_register().check_license();
            Assert.Equal("2030-01-01", settings.expiredate);
        }

        [Fact]
        public void verify_saves_a_computed_licence_and_refuses_a_changed_date()
        {
            app.ui(() =>
            {
                Properties.Settings settings = Properties.Settings.Default;
                form_register form = new form_register();
                form.Show();
                Assert.Equal(Machineinfo.GetComputerInfo(), AppFixture.find<TextBox>(form, "tb_machineid").Text);
                Assert.Equal(settings.expiredate, AppFixture.find<TextBox>(form, "tb_expiredate").Text);

                // Role index 1 is later expected in settings.role_id.
                AppFixture.find<ComboBox>(form, "cb_rolelist").SelectedIndex = 1;
                AppFixture.find<Button>(form, "button_verify").Focus();
                Message msg = new Message();
                object[] args = { msg, Keys.Control | Keys.Alt | Keys.U };
                // ProcessCmdKey is non-public, so it is called through reflection with Ctrl+Alt+U;
                // returning true means the key was handled, and it reveals button1.
                Assert.True((bool)typeof(form_register).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args));
                Assert.True(AppFixture.find<Button>(form, "button1").Visible);
                // button1 fills tb_license with the licence computed for the shown machine and
                // expiry.
                AppFixture.click(form, "button1");
                string license = AppFixture.find<TextBox>(form, "tb_license").Text;
                // run_closing_messagebox returns the shown message text, here "licence saved".
                Assert.Equal("许可证已经保存", AppFixture.run_closing_messagebox(() => AppFixture.click(form, "button_verify")));
                Assert.Equal(license, settings.license);
                Assert.Equal(1, settings.role_id);

                // Changing the expiry after the licence was computed makes verification fail with
                // "licence incorrect", and the new date is not saved.
                AppFixture.find<TextBox>(form, "tb_expiredate").Text = "2099-12-31";
                Assert.Equal("许可证不正确", AppFixture.run_closing_messagebox(() => AppFixture.click(form, "button_verify")));
                Assert.NotEqual("2099-12-31", settings.expiredate);
                form.Close();
            });
        }
    }
}
