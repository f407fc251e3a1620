using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests share the program's static state (the main window, the document).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GPSEQ.Tests
{
    /// <summary>
    /// Drives the program's windows in a test: pumps events, and answers
    /// the forms that a call opens (message boxes, the step editor) from a timer.
    /// </summary>
    static class ui
    {
        /// <summary>
        /// Texts of the message boxes closed by msgbox()
        /// </summary>
        public static List<string> msgs = new List<string>();

        /// <summary>
        /// Pump events until done() holds or the time runs out.
        /// </summary>
        public static bool pump(Func<bool> done, int ms = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(ms);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return done();
        }

        /// <summary>
        /// Hand the next open form of the named class to act.
        /// </summary>
        public static void onform(string name, Action<Form> act)
        {
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 50;
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    if (f.GetType().Name == name && f.Visible)
                    {
                        t.Stop();
                        act(f);
                        return;
                    }
            };
            t.Start();
        }

        /// <summary>
        /// Close the next message box, noting its text.
        /// </summary>
        public static void msgbox()
        {
            onform("MessageBoxForm", f =>
            {
                msgs.Add((string) f.GetType().GetField("msgbox_text",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(f));
                f.Close();
            });
        }

        public static T find<T>(Control parent, string name) where T : Control
        {
            return (T) parent.Controls.Find(name, true)[0];
        }

        public static void click(Control parent, string name)
        {
            find<Button>(parent, name).PerformClick();
        }

        public static void menu(Form f, string top, string item)
        {
            ((ToolStripMenuItem) f.MainMenuStrip.Items[top]).DropDownItems[item].PerformClick();
        }
    }
}
