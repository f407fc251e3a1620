/*
 * Exercises MainForm's step list buttons, its step editor, the bitpick control, and saving,
 * opening and printing, each on a fresh form. Steps are read back through the static
 * Document.thedoc and checked by their stepnum order and tags. Saved and printed output goes to a
 * temp file, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace GPSEQ.Tests
{
    /// <summary>
    /// The main window's editing, the step editor and the files.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        MainForm f = new MainForm();
        string file = Path.GetTempFileName();

        public MainFormTests()
        {
            f.Show();
        }

        public void Dispose()
        {
            f.Dispose();
            File.Delete(file);
        }

        uint[] numbers()
        {
            // Step numbers in list order, used to check the renumbering after each edit.
            return Document.thedoc.steps.Cast<Script>().Select(s => s.stepnum).ToArray();
        }

        [Fact]
        public void EditingKeepsNumbersAndIndexRefusesDuplicateTags()
        {
            // A new form holds one step, 1 tagged Start; insbtn puts the new step in front, so
            // Start becomes step 2.
            Assert.Equal(" 1\tStart:\tFirst step automatically placed", f.steplist.Items[0]);
            ui.click(f, "insbtn");
            Assert.Equal(new uint[] { 1, 2 }, numbers());
            Assert.Equal("Start", Document.thedoc.getStep(2).tag);
            Assert.True(Document.thedoc.dirty);

            f.steplist.SelectedIndex = 1;
            // dirty is cleared so that the check after dupbtn shows that duplicating sets it.
            Document.thedoc.dirty = false;
            // Duplicating the selected step 2 copies its tag, so step 3 is also Start and index
            // fails with a duplicate message.
            ui.click(f, "dupbtn");
            Assert.Equal(new uint[] { 1, 2, 3 }, numbers());
            Assert.True(Document.thedoc.dirty);
            Assert.Equal("Start", Document.thedoc.getStep(3).tag);
            ui.msgbox();
            Assert.False(Document.thedoc.index());
            Assert.Equal("Duplicate tag: Start", ui.msgs.Last());

            f.steplist.SelectedIndex = 0;
            // Deleting step 1 renumbers the rest. Once step 2's tag is changed to Again, index
            // succeeds and sym maps Again to 2.
            ui.click(f, "delbtn");
            Assert.Equal(new uint[] { 1, 2 }, numbers());
            Document.thedoc.getStep(2).tag = "Again";
            Assert.True(Document.thedoc.index());
            Assert.Equal(2, Document.thedoc.sym["Again"]);

            // A hand-set number 7 is put back to 1 by reseqbtn.
            Document.thedoc.getStep(1).stepnum = 7;
            ui.click(f, "reseqbtn");
            Assert.Equal(new uint[] { 1, 2 }, numbers());
            Assert.Equal(2, f.steplist.Items.Count);
        }

        [Fact]
        public void StepEditorWritesBackOnOkOnly()
        {
            // The handler is registered before the editor opens; it fills the fields and presses
            // OK. The step then has an after trigger of 500 in place of always, and an output with
            // mask 0x0f and value 0x05. Its text is untouched and its list row shows the new tag.
            ui.onform("stepedit", e =>
            {
                ui.find<TextBox>(e, "tagtxt").Text = "Go";
                ui.find<RadioButton>(e, "afterrb").Checked = true;
                ui.find<NumericUpDown>(e, "afternum").Value = 500;
                ui.find<CheckBox>(e, "outchk").Checked = true;
                bitpick b = ui.find<bitpick>(e, "outbits");
                b.mask = 0x0f;
                b.bits = 0x05;
                ui.click(e, "okbtn");
            });
            f.edbtn_Click(null, null);
            Script s = Document.thedoc.getStep(1);
            Assert.Equal("Go", s.tag);
            Assert.True(s.trig_after && !s.trig_always);
            Assert.Equal(500u, s.trig_afterval);
            Assert.True(s.act_out);
            Assert.Equal(0x0fu, s.act_outmask);
            Assert.Equal(0x05u, s.act_outval);
            Assert.Equal("First step automatically placed", s.text);
            Assert.StartsWith(" 1\tGo:", (string) f.steplist.Items[0]);

            // With Cancel, the typed tag Dropped is not written back.
            ui.onform("stepedit", e =>
            {
                ui.find<TextBox>(e, "tagtxt").Text = "Dropped";
                ui.click(e, "cancelbtn");
            });
            f.edbtn_Click(null, null);
            Assert.Equal("Go", Document.thedoc.getStep(1).tag);
        }

        [Fact]
        public void BitpickClicksCycleTheBitAndItsMask()
        {
            // With the mask bit clear the button shows X. Clicks go from X to 0 (mask set), from 0
            // to 1 (bit set), then back to X with both cleared.
            bitpick b = new bitpick();
            f.Controls.Add(b);
            Button b0 = ui.find<Button>(b, "b0");
            b.mask = 0;
            Assert.Equal("X", b0.Text);
            b0.PerformClick();
            Assert.Equal("0", b0.Text);
            Assert.Equal(1u, b.mask);
            b0.PerformClick();
            Assert.Equal(1u, b.bits);
            b0.PerformClick();
            Assert.Equal(0u, b.mask);
            Assert.Equal(0u, b.bits);

            // Without useMask, clicks only toggle the bit and mask reads 255.
            b.useMask = false;
            b.bits = 0;
            b0.PerformClick();
            Assert.Equal(1u, b.bits);
            b0.PerformClick();
            Assert.Equal(0u, b.bits);
            Assert.Equal(255u, b.mask);
        }

        [Fact]
        public void SavedSequenceOpensAgain()
        {
            ui.click(f, "insbtn");
            Document.thedoc.getStep(1).tag = "First";
            f.portbox.Text = "/tmp/board";
            f.notestxt.Text = "some notes";
            // State names go one per line and count from 0, so busy is state 1 after reopening.
            f.statetxt.Text = "idle\r\nbusy";
            f.savedoc(file);
            Assert.False(Document.thedoc.dirty);

            // New brings back the single Start step and an empty port, so the reopened values
            // below can only come from the file.
            ui.menu(f, "filemenu", "newmenu");
            Assert.Single(f.steplist.Items);
            Assert.Equal("", f.portbox.Text);

            f.opendoc(file);
            Assert.Equal(new uint[] { 1, 2 }, numbers());
            Assert.Equal("First", Document.thedoc.getStep(1).tag);
            Assert.Equal("Start", Document.thedoc.getStep(2).tag);
            Assert.Equal("/tmp/board", Document.thedoc.comport);
            Assert.Equal("some notes", Document.thedoc.notes);
            Assert.Equal("busy", Document.thedoc.statename(1));
            Assert.Equal(2, f.steplist.Items.Count);
        }

        [Fact]
        public void PrintedPageHasARowPerStepTheStatesAndOutOnOneLine()
        {
            // With two steps the page has three TR rows, and the inserted step 1 prints as a grey
            // row marked disabled.
            ui.click(f, "insbtn");
            f.statetxt.Text = "idle";
            f.notestxt.Text = "the notes";
            Script s = Document.thedoc.getStep(2);
            s.act_out = true;
            // Mask 0x0f with value 0x05 prints as XXXX0101: the unmasked high four bits as X and
            // the low four as 0101.
            s.act_outmask = 0x0f;
            s.act_outval = 0x05;
            s.state_mask = 1;
            f.printdoc(file);
            string page = File.ReadAllText(file);
            Assert.Equal(3, Regex.Matches(page, "<TR").Count);
            Assert.Contains("<TR BGCOLOR=#D3D3D3><TD>1(disabled)", page);
            Assert.Contains("<TH>States</TH>", page);
            Assert.Contains("<TD>idle</TD>", page);
            Assert.Contains("Out: XXXX0101<BR>\r\n</TD>", page);
            Assert.Contains("the notes", page);
        }

        [Fact]
        public void NewerFileIsRefusedAndTheOpenSequenceStays()
        {
            try
            {
                // Saving with baseversion 8 makes a file newer than the reader. The finally puts 7
                // back even if saving throws, so later tests read and write at 7.
                Document.baseversion = 8;
                f.savedoc(file);
            }
            finally
            {
                Document.baseversion = 7;
            }
            ui.click(f, "insbtn");
            Document open = Document.thedoc;

            ui.msgbox();
            // The refused open keeps the same Document object with its two steps.
            f.opendoc(file);
            Assert.Equal("Can't read newer file version.", ui.msgs.Last());
            Assert.Same(open, Document.thedoc);
            Assert.Equal(2, f.steplist.Items.Count);
        }
    }
}
