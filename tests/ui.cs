using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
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

        /// <summary>
        /// A sequence of enabled steps with these tags, listed in the main window
        /// </summary>
        public static Script[] steps(MainForm f, params string[] tags)
        {
            Document.thedoc.steps.Clear();
            foreach (string t in tags)
            {
                Script s = new Script();
                s.enabled = true;
                s.tag = t;
                s.stepnum = (uint) Document.thedoc.steps.Count + 1;
                Document.thedoc.steps.Add(s);
            }
            click(f, "reseqbtn");
            return Document.thedoc.steps.Cast<Script>().ToArray();
        }

        public static void menu(Form f, string top, string item)
        {
            ((ToolStripMenuItem) f.MainMenuStrip.Items[top]).DropDownItems[item].PerformClick();
        }
    }

    /// <summary>
    /// The stand-in board (stubs/board.py) on a pseudo-terminal, and the lines it prints.
    /// </summary>
    class testboard : IDisposable
    {
        public static string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        public string path = Path.Combine(Path.GetTempPath(), "gpseq-board-" + Guid.NewGuid().ToString("N"));
        public List<string> lines = new List<string>();
        Process p = new Process();

        public testboard(string flags = "")
        {
            p.StartInfo = new ProcessStartInfo("python3", stubs + "/board.py " + flags + " " + path);
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            p.Start();
            p.BeginOutputReadLine();
            Assert.True(ui.pump(() => has("board on")));
        }

        /// <summary>
        /// The lines printed after the first, less those that start with a skip
        /// </summary>
        public string[] said(params string[] skip)
        {
            lock (lines)
                return lines.Skip(1).Where(l => !skip.Any(x => l.StartsWith(x))).ToArray();
        }

        public bool has(string start)
        {
            lock (lines)
                return lines.Any(l => l.StartsWith(start));
        }

        public void type(string line)
        {
            p.StandardInput.WriteLine(line);
            p.StandardInput.Flush();
        }

        public void Dispose()
        {
            p.Kill();
            File.Delete(path);
        }
    }
}
