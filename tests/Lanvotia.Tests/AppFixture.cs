/*
 * Starts the application's MainWindow once on its own STA thread and shares it with every class in
 * the "app" collection. Parallel test runs are turned off for the assembly because the tests share
 * that window and static configuration. Tests move work onto the window's thread with ui(), which
 * rethrows on the test thread any exception the action raised. Static helpers find controls, click
 * buttons, close message boxes, pump messages and detect an ear. Dispose closes the window, waits
 * for the thread, and writes back the license, expiry and role settings saved before start.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Lanvotia;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanvotia.Tests
{
    /// <summary>
    /// Starts the main window once, as Program.Main does, on a UI thread of its own; tests run their
    /// UI steps on that thread through ui().
    /// </summary>
    public class AppFixture : IDisposable
    {
        public MainWindow window;
        private readonly Thread thread;
        /// <summary>
        /// Field initializers run before the constructor body, so these values are read before
        /// MainWindow starts and changes them.
        /// </summary>
        private readonly string old_expiredate = Properties.Settings.Default.expiredate;
        private readonly string old_license = Properties.Settings.Default.license;
        private readonly int old_role_id = Properties.Settings.Default.role_id;

        public AppFixture()
        {
            ManualResetEvent loaded = new ManualResetEvent(false);
            thread = new Thread(() =>
            {
                window = new MainWindow();
                window.Load += (s, e) => loaded.Set();
                Application.Run(window);
            });
            // A WinForms window's thread must be in a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks until Load fires, so the window handle exists before any test calls Invoke on
            // it.
            loaded.WaitOne();
        }

        public void Dispose()
        {
            ui(() => window.Close());
            // Closing the main window ends Application.Run, which lets the thread finish.
            thread.Join();
            // The per-user settings that start and the tests change are put back as they were found.
            Properties.Settings.Default.expiredate = old_expiredate;
            Properties.Settings.Default.license = old_license;
            Properties.Settings.Default.role_id = old_role_id;
            Properties.Settings.Default.Save();
        }

        public void ui(Action action)
        {
            Exception error = null;
            // Invoke blocks until the action has run on the UI thread; an exception is caught
            // there and rethrown here with the same message, so xunit reports it on the test
            // thread.
            window.Invoke(new Action(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
            }));
            if (error != null)
                throw new Exception(error.Message, error);
        }

        /// <summary>
        /// Runs the action, closing the message box it shows, and returns that box's text.
        /// </summary>
        public static string run_closing_messagebox(Action action)
        {
            string text = null;
            // A WinForms timer ticks on this thread's message loop, which a modal box keeps
            // pumping, so this helper has to run on the UI thread; it checks every 50 ms.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms)
                {
                    // The box is recognized by a private instance field named msgbox_text, and
                    // forms without that field are skipped.
                    FieldInfo field = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (field == null)
                        continue;
                    text = (string)field.GetValue(f);
                    timer.Stop();
                    f.Close();
                    break;
                }
            };
            timer.Start();
            action();
            timer.Stop();
            // Returns null if no such box was open while the action ran.
            return text;
        }

        public static T find<T>(Control parent, string name) where T : Control
        {
            // Searches all nested controls, and throws if no control has that name or the first
            // match is not a T.
            return (T)parent.Controls.Find(name, true)[0];
        }

        public static void click(Control form, string button)
        {
            find<Button>(form, button).PerformClick();
        }

        public void menu(string item)
        {
            // Each top-level item must be a ToolStripMenuItem, and every second-level entry with
            // the given name is clicked.
            foreach (ToolStripMenuItem top in window.MainMenuStrip.Items)
            {
                foreach (ToolStripItem entry in top.DropDownItems)
                {
                    if (entry.Name == item)
                        entry.PerformClick();
                }
            }
        }

        public string status(int index)
        {
            return find<StatusStrip>(window, "statusStrip1").Items[index].Text;
        }

        /// <summary>
        /// Pumps the message loop until the condition holds or five seconds pass.
        /// </summary>
        public static bool wait(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(5);
            // Keeps processing messages so that timers and invoked work can run; returns false if
            // the condition is still false after 5 seconds.
            while (!condition() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return condition();
        }

        internal static HA3000 detect(int earid)
        {
            // current_earid is set before detect_ha runs on that ear's HA3000.
            MyConfig.current_earid = earid;
            MyConfig.m_ear[earid].detect_ha(earid);
            return MyConfig.m_ear[earid];
        }
    }

    /// <summary>
    /// Binds the fixture to the "app" collection, so one window serves every class marked
    /// [Collection("app")].
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }
}
