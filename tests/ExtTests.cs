/*
 * Calls Script.Execute directly, with null, to test external triggers and actions outside a board
 * run. The constructor sets the static MainForm.runstate to 0, as during a run, and Dispose puts
 * -1 back. A Document gets state 4 named busy as its current state, and the step is enabled and
 * tagged Log, so the state name and tag can appear in what the actions write.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace GPSEQ.Tests
{
    /// <summary>
    /// External triggers and actions, through Script.Execute as a run calls it.
    /// </summary>
    public class ExtTests : IDisposable
    {
        Document doc = new Document();
        Script s = new Script();
        string file = Path.GetTempFileName();

        public ExtTests()
        {
            MainForm.runstate = 0;
            s.enabled = true;
            s.tag = "Log";
            s.next_complete = false;
            doc.statenames[4] = "busy";
            doc.currentstate = 1 << 4;
        }

        public void Dispose()
        {
            MainForm.runstate = -1;
            File.Delete(file);
        }

        /// <summary>
        /// Whether the step's external trigger fires
        /// </summary>
        bool fires(int type, string cmd)
        {
            // Clearing always and wait leaves the external trigger to decide. Execute returns the
            // tag of the next step, so Yes means it fired.
            s.trig_always = s.trig_wait = false;
            s.trig_ext = true;
            s.trig_exttype = type;
            s.trig_extval = cmd;
            s.next_step = true;
            s.next_stepval = "Yes";
            return s.Execute(null) == "Yes";
        }

        static string line(StreamReader rd)
        {
            Task<string> t = rd.ReadLineAsync();
            Assert.True(t.Wait(10000));
            return t.Result;
        }

        [Fact]
        public void ProgramTriggerFiresOnExitCodeZeroOnly()
        {
            // Type 0 runs a program: true exits with 0 and fires, false exits with 1 and doesn't.
            Assert.True(fires(0, "true"));
            Assert.False(fires(0, "false"));
        }

        [Fact]
        public void DllEntryDecidesTheTrigger()
        {
            // Type 2 calls atoi from libc on &, which is filled from scriptvalue: "0" gives 0 and
            // fires, "7" gives 7 and doesn't.
            doc.scriptvalue = "0";
            Assert.True(fires(2, "libc.so.6#atoi#&"));
            doc.scriptvalue = "7";
            Assert.False(fires(2, "libc.so.6#atoi#&"));
        }

        [Fact]
        public void FileActionsWriteTheValueTagAndState()
        {
            doc.scriptvalue = "42";
            s.act_execute = true;
            s.act_executeval = file;
            s.act_exttype = 5;
            // Two type 5 calls and one type 6 call leave two lines, each ending in value, tag and
            // state name.
            s.Execute(null);
            s.Execute(null);
            s.act_exttype = 6;
            s.Execute(null);
            string[] lines = File.ReadAllLines(file);
            Assert.Equal(2, lines.Length);
            Assert.All(lines, l => Assert.EndsWith(",42,Log,busy", l));
        }

        [Fact]
        public void ProgramActionExpandsTheValueAndStateOnce()
        {
            doc.scriptvalue = "x&y";
            s.act_execute = s.act_executewait = true;
            s.act_exttype = 0;
            // & becomes the value and $ the state name, while && and $$ give a single & and $. The
            // & inside x&y is not expanded again; Task.Run with a 10000 limit keeps a hung command
            // from stalling the test.
            s.act_executeval = "sh -c \"echo '& $ && $$' > " + file + "\"";
            Assert.True(Task.Run(() => s.Execute(null)).Wait(10000));
            Assert.Equal("x&y busy & $", File.ReadAllText(file).Trim());
        }

        [Fact]
        public void WindowMessageReachesAnotherProgram()
        {
            // The helper is started with the window name and read through its output: first ready,
            // then the message it received. Kill in finally ends it even when an assert fails.
            ProcessStartInfo si = new ProcessStartInfo("python3",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../xwin.py") + " gpseq-test-window");
            si.UseShellExecute = false;
            si.RedirectStandardOutput = true;
            using (Process w = Process.Start(si))
            {
                try
                {
                    Assert.Equal("ready", line(w.StandardOutput));
                    doc.ivalue = 7;
                    s.act_execute = true;
                    s.act_exttype = 3;
                    // The window name, message name and 42 come from executeval, and doc.ivalue 7
                    // arrives as the last number.
                    s.act_executeval = "gpseq-test-window#GPSEQ_TEST#42";
                    s.Execute(null);
                    Assert.Equal("ClientMessage GPSEQ_TEST 42 7", line(w.StandardOutput));
                }
                finally
                {
                    w.Kill();
                }
            }
        }
    }
}
