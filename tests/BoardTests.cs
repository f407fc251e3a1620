/*
 * Drives MainForm through its board menu against a testboard, one fresh form and board per test.
 * Each test sets fields on the Script steps that ui.steps returns, then runs, compiles, resets or
 * debugs through the menus. Results are checked two ways. The first is the form's errmsg text
 * together with the static MainForm.runstate and debugmode. The second is the board's record of
 * what it was told, read with has and said. Because runstate and debugmode are static, Dispose
 * stops any run and waits for it to leave Running before the form and board go.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace GPSEQ.Tests
{
    /// <summary>
    /// Connect, run, stop and debug a sequence on the stand-in board.
    /// </summary>
    public class BoardTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own form and board.
        /// </summary>
        MainForm f = new MainForm();
        testboard b = new testboard();

        public BoardTests()
        {
            f.Show();
            // The port box is pointed at this board's path before any menu is used, so connect,
            // run and compile all reach it.
            f.portbox.Text = b.path;
        }

        public void Dispose()
        {
            // ToArray copies the list first, because closing a form removes it from OpenForms
            // while the loop walks it.
            foreach (Form d in Application.OpenForms.OfType<DebugPanel>().ToArray())
                d.Close();
            // The run is stopped and given up to the 3000 limit to leave Running before the form
            // and board are disposed.
            f.stop();
            ui.pump(() => f.errmsg.Text != "Running", 3000);
            f.Dispose();
            b.Dispose();
        }

        /// <summary>
        /// Turns on the step's output action: bits in mask take the matching bits of value and the
        /// rest keep their state, so 143 with mask 0x40 and value 0x40 gives 207.
        /// </summary>
        static void output(Script s, uint mask, uint value)
        {
            s.act_out = true;
            s.act_outmask = mask;
            s.act_outval = value;
        }

        /// <summary>
        /// runstate 0 straight after the menu shows the run has started before any board line is
        /// awaited.
        /// </summary>
        void run()
        {
            ui.menu(f, "boardmenu", "runmenu");
            Assert.Equal(0, MainForm.runstate);
        }

        [Fact]
        public void ConnectSaysTheVersionOrThatThePortWontOpen()
        {
            // The default board answers version 2, one started with --v1 answers version 1, and a
            // port that doesn't exist leaves a Can't open port message.
            ui.menu(f, "boardmenu", "connectmenu");
            Assert.Equal("Connected, version 2", f.errmsg.Text);
            using (testboard v1 = new testboard("--v1"))
            {
                f.portbox.Text = v1.path;
                ui.menu(f, "boardmenu", "connectmenu");
                Assert.Equal("Connected, version 1", f.errmsg.Text);
            }
            f.portbox.Text = "/nonexistent/port";
            ui.menu(f, "boardmenu", "connectmenu");
            Assert.StartsWith("Can't open port /nonexistent/port", f.errmsg.Text);
        }

        [Fact]
        public void ResetPutsTheBoardInProgramMode()
        {
            // The pump waits for the last line, counter reset, so that said is compared against
            // the whole reset trace.
            ui.menu(f, "boardmenu", "resetmenu");
            Assert.Equal("Board reset", f.errmsg.Text);
            Assert.True(ui.pump(() => b.has("counter reset")));
            Assert.Equal(new[] { "identify", "version 2", "reset, program mode", "counter reset" }, b.said());
        }

        [Fact]
        public void RunSetsOutputsWaitsForInputLoopsAndReturnsToBookmark()
        {
            // Start sets out 15 and a loop. Wait holds for input bit 0, sets pin 7 (15 | 0x80 =
            // 143), saves a bookmark and jumps to Sub. Sub sets pin 6 (143 | 0x40 = 207) and loops
            // to itself, so 207 appears twice. Ret returns after the bookmark to Back, which sets
            // 0x55 = 85 and jumps to Fin, which sets 0.
            Script[] s = ui.steps(f, "Start", "Wait", "Back", "Sub", "Ret", "Fin");
            output(s[0], 255, 15);
            s[0].act_loop = true;
            s[0].act_loopval = 0;
            s[0].act_loopval1 = 2;
            s[1].trig_always = false;
            s[1].trig_input = true;
            s[1].trig_inputmask = 1;
            s[1].trig_inputval = 1;
            output(s[1], 0x80, 0x80);
            s[1].next_step = s[1].next_save = true;
            s[1].next_stepval = "Sub";
            output(s[2], 255, 0x55);
            s[2].next_step = true;
            s[2].next_stepval = "Fin";
            output(s[3], 0x40, 0x40);
            s[3].next_step = s[3].next_loop = true;
            s[3].next_stepval = "Sub";
            s[4].next_last = true;
            output(s[5], 255, 0);

            run();
            // The board first reports inputs 0, so Wait holds and the run stays in state 0 until
            // the typed in 1 sets bit 0.
            Assert.True(ui.pump(() => b.has("read inputs 0")));
            Assert.Equal(0, MainForm.runstate);
            b.type("in 1");
            Assert.True(ui.pump(() => f.errmsg.Text == "Run ended"));
            // The read and set lines are left out of the compared trace.
            Assert.Equal(new[] { "identify", "version 2", "out 15", "pin 7 = 1, out 143", "pin 6 = 1, out 207",
                "pin 6 = 1, out 207", "out 85", "out 0" }, b.said("read", "set"));
            Assert.Equal(-1, MainForm.runstate);
        }

        [Fact]
        public void JumpToOrEnableOfMissingTagEndsTheRun()
        {
            // A jump to a missing tag ends the first run. In the second run the same missing tag
            // in an enable action reports as a failed step 1. Next never runs, so no out line
            // reaches the board.
            Script[] s = ui.steps(f, "Start", "Next");
            s[0].next_step = true;
            s[0].next_stepval = "Nowhere";
            output(s[1], 255, 1);
            run();
            Assert.True(ui.pump(() => f.errmsg.Text == "No step tagged Nowhere"));
            s[0].next_step = false;
            s[0].act_enable = true;
            s[0].act_enableval = "Nowhere";
            run();
            Assert.True(ui.pump(() => f.errmsg.Text.StartsWith("Step 1 failed: ")));
            Assert.Equal(-1, MainForm.runstate);
            Assert.False(b.has("out"));
        }

        [Fact]
        public void StopEndsAStepWaitingForAnExternalTrigger()
        {
            // Nothing sends the type 5 trigger go here, so the run waits at step 1 and the 300
            // pump shows it still Running; the server tests release the same trigger with go:+.
            Script[] s = ui.steps(f, "Start", "Next");
            s[0].trig_always = false;
            s[0].trig_ext = true;
            s[0].trig_exttype = 5;
            s[0].trig_extval = "go";
            output(s[1], 255, 1);
            run();
            ui.pump(() => false, 300);
            Assert.Equal("Running", f.errmsg.Text);
            ui.menu(f, "boardmenu", "stopmenu");
            Assert.True(ui.pump(() => f.errmsg.Text == "Run ended"));
            Assert.False(b.has("out"));
        }

        [Fact]
        public void CountTriggerFiresAtItsCount()
        {
            // With a count of 3, two counts bring the total to 2, and a further 700 pump brings no
            // output. One more count makes 3, so the step fires and writes out 1.
            Script[] s = ui.steps(f, "Start", "Count");
            s[1].trig_always = false;
            s[1].trig_count = true;
            s[1].trig_countval = 3;
            output(s[1], 255, 1);
            run();
            b.type("count 2");
            Assert.True(ui.pump(() => b.has("counter total 2")));
            ui.pump(() => false, 700);
            Assert.False(b.has("out"));
            b.type("count 1");
            Assert.True(ui.pump(() => f.errmsg.Text == "Run ended"));
            Assert.True(b.has("out 1"));
        }

        [Fact]
        public void DebuggerBreaksAtAStepAndRunsOneStepAClick()
        {
            // Steps A, B and C write out 1, 2 and 3, so the board trace shows how far the run got.
            Script[] s = ui.steps(f, "A", "B", "C");
            for (uint i = 0; i < 3; i++)
                output(s[i], 255, i + 1);
            // The panel opens with debugmode 0; the break at step 2 is set and dbgResume clicked
            // before the run starts.
            ui.menu(f, "boardmenu", "debugmenu");
            DebugPanel d = Application.OpenForms.OfType<DebugPanel>().Single();
            Assert.Equal(0, MainForm.debugmode);
            d.dbgBreak.Checked = true;
            d.dbgBreakPC.Value = 2;
            ui.click(d, "dbgResume");

            run();
            // The run halts before step 2: out 1 is seen but out 2 is not, even after a further
            // 300 pump.
            Assert.True(ui.pump(() => d.dbginfo.Text == "Step 2" && MainForm.debugmode == 0));
            ui.pump(() => false, 300);
            Assert.True(b.has("out 1"));
            Assert.False(b.has("out 2"));

            // dbgstep runs only step 2 and halts before step 3, leaving debugmode at 0.
            ui.click(d, "dbgstep");
            Assert.True(ui.pump(() => d.dbginfo.Text == "Step 3"));
            ui.pump(() => false, 300);
            Assert.True(b.has("out 2"));
            Assert.False(b.has("out 3"));
            Assert.Equal(0, MainForm.debugmode);

            ui.click(d, "dbgResume");
            Assert.True(ui.pump(() => f.errmsg.Text == "Run ended"));
            Assert.True(b.has("out 3"));
        }

        [Fact]
        public void CompileDownloadsTheImageWithItsFixups()
        {
            // The after trigger, the input trigger with its jump back and the state change give a
            // short image, and each word of it is checked below.
            Script[] s = ui.steps(f, "Start", "Test", "End");
            s[0].trig_always = false;
            s[0].trig_after = true;
            s[0].trig_afterval = 100;
            output(s[0], 255, 5);
            s[1].trig_always = s[1].trig_wait = false;
            s[1].trig_input = true;
            s[1].trig_inputmask = s[1].trig_inputval = 1;
            s[1].next_step = true;
            s[1].next_stepval = "Start";
            output(s[2], 255, 0);
            // state 8 is bit 0 of the high part; a jump table type is not compiled unless the action is on
            s[2].state_next = 8;
            s[2].act_exttype = 4;
            s[2].act_executeval = "";

            // errmsg gives the compiled size. The pump then waits for program word 22, the last of
            // the 23 words compared below, before the traces are read.
            ui.menu(f, "boardmenu", "compilemenu");
            Assert.Equal("Compiled 19 words", f.errmsg.Text);
            Assert.True(ui.pump(() => b.has("program word 22:")));
            // With the program and argument lines dropped only the reset lines remain, so
            // compiling puts the board into program mode before downloading.
            Assert.Equal(new[] { "identify", "version 2", "reset, program mode", "counter reset" }, b.said("program", "argument"));
            // steps, their starts, then after 100: out 5; input 1/1 or skip 2 words to End; go to step 1; out 0;
            // state 8
            Assert.Equal(new[] { 3, 0, 4, 9, 129, 100, 5, 130, 130 + (2 << 8), 1, 1, 133, 1, 4, 128,
                9, 255, 129, 80, 128, 'Y', 81, 128 },
                b.said("identify", "version", "reset", "counter", "argument").Select(l => int.Parse(l.Split(' ').Last())));
        }

        [Fact]
        public void CompileStopsAtAValueOutOfRangeOrAMissingTag()
        {
            // An after value of 0x4000 is refused before the board is touched: a message box names
            // the step and errmsg stays Ready.
            Script[] s = ui.steps(f, "Start");
            s[0].trig_after = true;
            s[0].trig_afterval = 0x4000;
            ui.msgbox();
            ui.menu(f, "boardmenu", "compilemenu");
            Assert.Equal("Trigger out of range for compiling in step 1", ui.msgs.Last());
            Assert.Equal("Ready", f.errmsg.Text);
            // A missing jump tag also stops the compile with no reset reaching the board, so the
            // checks come before the download.
            s[0].trig_after = false;
            s[0].next_step = true;
            s[0].next_stepval = "Nowhere";
            ui.menu(f, "boardmenu", "compilemenu");
            Assert.StartsWith("Step 1 failed: ", f.errmsg.Text);
            Assert.False(b.has("reset"));
        }
    }
}
