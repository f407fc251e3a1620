/*
 * Edits, saves, prints and runs a sequence of steps held in the shared Document.thedoc, and drives
 * a board over a serial port. Button and menu handlers change the document, then redraw the step
 * list through showsteps. The text boxes write straight into the document and mark it dirty, and
 * asksave checks that flag before New, Open and Exit. Run starts runsteps on a background thread
 * that executes one step at a time and follows the tag each step returns; the static runstate and
 * debugmode carry signals between that thread, the Stop menu and the debugger. Compile turns every
 * step into words, patches the jumps, resets the board and streams the image to it.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Web;
using System.Windows.Forms;

namespace GPSEQ
{
    /// <summary>
    /// The main window: the list of steps, the sequence properties,
    /// the files and the board.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The main window, for the other classes and threads
        /// </summary>
        public static MainForm form;
        /// <summary>
        /// -1 idle, 0 running
        /// </summary>
        public static int runstate = -1;
        /// <summary>
        /// -1 no debugger, 0 paused, 1 one step, 2 run
        /// </summary>
        public static int debugmode = -1;
        /// <summary>
        /// The port of the tcp/ip service
        /// </summary>
        public const int tcpport = 6850;
        /// <summary>
        /// The files the open and save dialogs list
        /// </summary>
        private const string seqfiles = "Sequences (*.seq)|*.seq|All files (*.*)|*.*";
        /// <summary>
        /// File of the open sequence, null until it is saved
        /// </summary>
        private string fname;
        /// <summary>
        /// The board's port, open once connected
        /// </summary>
        private SerialPort port;
        /// <summary>
        /// The board's interface
        /// </summary>
        private DevIF board = new GP3IF();
        /// <summary>
        /// The debugger, while debugmode is not -1
        /// </summary>
        private DebugPanel dbg;

        private IContainer components = null;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem filemenu;
        private ToolStripMenuItem newmenu;
        private ToolStripMenuItem openmenu;
        private ToolStripMenuItem savemenu;
        private ToolStripMenuItem saveasmenu;
        private ToolStripMenuItem printmenu;
        private ToolStripMenuItem exitmenu;
        private ToolStripMenuItem boardmenu;
        private ToolStripMenuItem connectmenu;
        private ToolStripMenuItem resetmenu;
        private ToolStripMenuItem runmenu;
        private ToolStripMenuItem stopmenu;
        private ToolStripMenuItem debugmenu;
        private ToolStripMenuItem compilemenu;
        /// <summary>
        /// runsteps changes the selection of steplist through Invoke, because the list belongs to
        /// the UI thread.
        /// </summary>
        public ListBox steplist;
        private Button edbtn;
        private Button insbtn;
        private Button delbtn;
        private Button dupbtn;
        private Button reseqbtn;
        private Label portlbl;
        public ComboBox portbox;
        private Label noteslbl;
        public TextBox notestxt;
        private Label statelbl;
        public TextBox statetxt;
        private StatusStrip statusStrip1;
        public ToolStripStatusLabel errmsg;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.menuStrip1 = new MenuStrip();
            this.filemenu = new ToolStripMenuItem();
            this.newmenu = new ToolStripMenuItem();
            this.openmenu = new ToolStripMenuItem();
            this.savemenu = new ToolStripMenuItem();
            this.saveasmenu = new ToolStripMenuItem();
            this.printmenu = new ToolStripMenuItem();
            this.exitmenu = new ToolStripMenuItem();
            this.boardmenu = new ToolStripMenuItem();
            this.connectmenu = new ToolStripMenuItem();
            this.resetmenu = new ToolStripMenuItem();
            this.runmenu = new ToolStripMenuItem();
            this.stopmenu = new ToolStripMenuItem();
            this.debugmenu = new ToolStripMenuItem();
            this.compilemenu = new ToolStripMenuItem();
            this.steplist = new ListBox();
            this.edbtn = new Button();
            this.insbtn = new Button();
            this.delbtn = new Button();
            this.dupbtn = new Button();
            this.reseqbtn = new Button();
            this.portlbl = new Label();
            this.portbox = new ComboBox();
            this.noteslbl = new Label();
            this.notestxt = new TextBox();
            this.statelbl = new Label();
            this.statetxt = new TextBox();
            this.statusStrip1 = new StatusStrip();
            this.errmsg = new ToolStripStatusLabel();
            this.menuStrip1.SuspendLayout();
            this.statusStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new ToolStripItem[] {
            this.filemenu,
            this.boardmenu});
            this.menuStrip1.Location = new Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new Size(566, 24);
            this.menuStrip1.TabIndex = 0;
            // 
            // filemenu
            // 
            this.filemenu.DropDownItems.AddRange(new ToolStripItem[] {
            this.newmenu,
            this.openmenu,
            this.savemenu,
            this.saveasmenu,
            this.printmenu,
            this.exitmenu});
            this.filemenu.Name = "filemenu";
            this.filemenu.Text = "&File";
            // 
            // newmenu
            // 
            this.newmenu.Name = "newmenu";
            this.newmenu.ShortcutKeys = ((Keys)((Keys.Control | Keys.N)));
            this.newmenu.Text = "&New";
            this.newmenu.Click += new System.EventHandler(this.newmenu_Click);
            // 
            // openmenu
            // 
            this.openmenu.Name = "openmenu";
            this.openmenu.ShortcutKeys = ((Keys)((Keys.Control | Keys.O)));
            this.openmenu.Text = "&Open...";
            this.openmenu.Click += new System.EventHandler(this.openmenu_Click);
            // 
            // savemenu
            // 
            this.savemenu.Name = "savemenu";
            this.savemenu.ShortcutKeys = ((Keys)((Keys.Control | Keys.S)));
            this.savemenu.Text = "&Save";
            this.savemenu.Click += new System.EventHandler(this.savemenu_Click);
            // 
            // saveasmenu
            // 
            this.saveasmenu.Name = "saveasmenu";
            this.saveasmenu.Text = "Save &As...";
            this.saveasmenu.Click += new System.EventHandler(this.saveasmenu_Click);
            // 
            // printmenu
            // 
            this.printmenu.Name = "printmenu";
            this.printmenu.ShortcutKeys = ((Keys)((Keys.Control | Keys.P)));
            this.printmenu.Text = "&Print...";
            this.printmenu.Click += new System.EventHandler(this.printmenu_Click);
            // 
            // exitmenu
            // 
            this.exitmenu.Name = "exitmenu";
            this.exitmenu.Text = "E&xit";
            this.exitmenu.Click += new System.EventHandler(this.exitmenu_Click);
            // 
            // boardmenu
            // 
            this.boardmenu.DropDownItems.AddRange(new ToolStripItem[] {
            this.connectmenu,
            this.resetmenu,
            this.runmenu,
            this.stopmenu,
            this.debugmenu,
            this.compilemenu});
            this.boardmenu.Name = "boardmenu";
            this.boardmenu.Text = "&Board";
            // 
            // connectmenu
            // 
            this.connectmenu.Name = "connectmenu";
            this.connectmenu.Text = "&Connect";
            this.connectmenu.Click += new System.EventHandler(this.connectmenu_Click);
            // 
            // resetmenu
            // 
            this.resetmenu.Name = "resetmenu";
            this.resetmenu.Text = "R&eset board";
            this.resetmenu.Click += new System.EventHandler(this.resetmenu_Click);
            // 
            // runmenu
            // 
            this.runmenu.Name = "runmenu";
            this.runmenu.Text = "&Run";
            this.runmenu.Click += new System.EventHandler(this.runmenu_Click);
            // 
            // stopmenu
            // 
            this.stopmenu.Name = "stopmenu";
            this.stopmenu.Text = "&Stop";
            this.stopmenu.Click += new System.EventHandler(this.stopmenu_Click);
            // 
            // debugmenu
            // 
            this.debugmenu.Name = "debugmenu";
            this.debugmenu.Text = "&Debugger";
            this.debugmenu.Click += new System.EventHandler(this.debugmenu_Click);
            // 
            // compilemenu
            // 
            this.compilemenu.Name = "compilemenu";
            this.compilemenu.Text = "C&ompile to board";
            this.compilemenu.Click += new System.EventHandler(this.compilemenu_Click);
            // 
            // steplist
            // 
            this.steplist.HorizontalScrollbar = true;
            this.steplist.Location = new Point(12, 32);
            this.steplist.Name = "steplist";
            this.steplist.Size = new Size(440, 342);
            this.steplist.TabIndex = 1;
            this.steplist.DoubleClick += new System.EventHandler(this.edbtn_Click);
            // 
            // edbtn
            // 
            this.edbtn.Location = new Point(464, 32);
            this.edbtn.Name = "edbtn";
            this.edbtn.Size = new Size(90, 23);
            this.edbtn.TabIndex = 2;
            this.edbtn.Text = "&Edit...";
            this.edbtn.Click += new System.EventHandler(this.edbtn_Click);
            // 
            // insbtn
            // 
            this.insbtn.Location = new Point(464, 62);
            this.insbtn.Name = "insbtn";
            this.insbtn.Size = new Size(90, 23);
            this.insbtn.TabIndex = 3;
            this.insbtn.Text = "&Insert";
            this.insbtn.Click += new System.EventHandler(this.insbtn_Click);
            // 
            // delbtn
            // 
            this.delbtn.Location = new Point(464, 92);
            this.delbtn.Name = "delbtn";
            this.delbtn.Size = new Size(90, 23);
            this.delbtn.TabIndex = 4;
            this.delbtn.Text = "&Delete";
            this.delbtn.Click += new System.EventHandler(this.delbtn_Click);
            // 
            // dupbtn
            // 
            this.dupbtn.Location = new Point(464, 122);
            this.dupbtn.Name = "dupbtn";
            this.dupbtn.Size = new Size(90, 23);
            this.dupbtn.TabIndex = 5;
            this.dupbtn.Text = "D&uplicate";
            this.dupbtn.Click += new System.EventHandler(this.dupbtn_Click);
            // 
            // reseqbtn
            // 
            this.reseqbtn.Location = new Point(464, 152);
            this.reseqbtn.Name = "reseqbtn";
            this.reseqbtn.Size = new Size(90, 23);
            this.reseqbtn.TabIndex = 6;
            this.reseqbtn.Text = "&Resequence";
            this.reseqbtn.Click += new System.EventHandler(this.reseqbtn_Click);
            // 
            // portlbl
            // 
            this.portlbl.AutoSize = true;
            this.portlbl.Location = new Point(12, 385);
            this.portlbl.Name = "portlbl";
            this.portlbl.Text = "&Port:";
            // 
            // portbox
            // 
            this.portbox.Location = new Point(60, 382);
            this.portbox.Name = "portbox";
            this.portbox.Size = new Size(160, 21);
            this.portbox.TabIndex = 7;
            this.portbox.TextChanged += new System.EventHandler(this.portbox_TextChanged);
            // 
            // noteslbl
            // 
            this.noteslbl.AutoSize = true;
            this.noteslbl.Location = new Point(12, 412);
            this.noteslbl.Name = "noteslbl";
            this.noteslbl.Text = "N&otes:";
            // 
            // notestxt
            // 
            this.notestxt.AcceptsReturn = true;
            this.notestxt.Location = new Point(12, 428);
            this.notestxt.Multiline = true;
            this.notestxt.Name = "notestxt";
            this.notestxt.ScrollBars = ScrollBars.Vertical;
            this.notestxt.Size = new Size(262, 86);
            this.notestxt.TabIndex = 8;
            this.notestxt.TextChanged += new System.EventHandler(this.notestxt_TextChanged);
            // 
            // statelbl
            // 
            this.statelbl.AutoSize = true;
            this.statelbl.Location = new Point(286, 412);
            this.statelbl.Name = "statelbl";
            this.statelbl.Text = "S&tate names, one per line (up to 14):";
            // 
            // statetxt
            // 
            this.statetxt.AcceptsReturn = true;
            this.statetxt.Location = new Point(286, 428);
            this.statetxt.Multiline = true;
            this.statetxt.Name = "statetxt";
            this.statetxt.ScrollBars = ScrollBars.Vertical;
            this.statetxt.Size = new Size(268, 86);
            this.statetxt.TabIndex = 9;
            this.statetxt.TextChanged += new System.EventHandler(this.statetxt_TextChanged);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new ToolStripItem[] {
            this.errmsg});
            this.statusStrip1.Location = new Point(0, 524);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new Size(566, 22);
            this.statusStrip1.TabIndex = 10;
            // 
            // errmsg
            // 
            this.errmsg.Name = "errmsg";
            this.errmsg.Text = "Ready";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(566, 546);
            this.Controls.Add(this.menuStrip1);
            this.Controls.Add(this.steplist);
            this.Controls.Add(this.edbtn);
            this.Controls.Add(this.insbtn);
            this.Controls.Add(this.delbtn);
            this.Controls.Add(this.dupbtn);
            this.Controls.Add(this.reseqbtn);
            this.Controls.Add(this.portlbl);
            this.Controls.Add(this.portbox);
            this.Controls.Add(this.noteslbl);
            this.Controls.Add(this.notestxt);
            this.Controls.Add(this.statelbl);
            this.Controls.Add(this.statetxt);
            this.Controls.Add(this.statusStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainForm";
            this.Text = "Sequencer";
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// The serial port names are listed before the new document is shown, so showdoc can put
        /// the document's port name into a box that already holds the choices.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            form = this;
            portbox.Items.AddRange(SerialPort.GetPortNames());
            Document.thedoc = new Document();
            showdoc();
        }

        /// <summary>
        /// Put a message in the status line; any thread may call it.
        /// </summary>
        public void seterrmsg(string msg)
        {
            // BeginInvoke queues the update and returns at once, so the run thread can report its
            // end without waiting for the UI thread.
            if (InvokeRequired)
                BeginInvoke(new Action<string>(seterrmsg), msg);
            else
                errmsg.Text = msg;
        }

        /// <summary>
        /// Open the sequence's port and ask the board for its version.
        /// </summary>
        public bool connect()
        {
            // Any earlier port is closed first, so Connect switches to the port now named in the
            // sequence.
            if (port != null)
                port.Close();
            try
            {
                port = new SerialPort(Document.thedoc.comport);
                // a board that does not answer makes GP3IF.readByte fail
                port.ReadTimeout = 2000;
                port.Open();
            }
            catch (Exception ex)
            {
                // When this fails the port is left unopened, so the next ready() calls connect
                // again.
                seterrmsg("Can't open port " + Document.thedoc.comport + ": " + ex.Message);
                return false;
            }
            // IsReady says itself when there is no board
            if (!board.IsReady(port))
                return false;
            seterrmsg("Connected, version " + GP3IF.gp3version.ToString());
            return true;
        }

        /// <summary>
        /// Connect, unless the port is open already.
        /// </summary>
        private bool ready()
        {
            // This short-circuits: an open port is reused without asking the board again, and only
            // otherwise does connect open the port and check the board.
            return (port != null && port.IsOpen) || connect();
        }

        /// <summary>
        /// Run the sequence on a thread of its own.
        /// </summary>
        public void run()
        {
            // A second Run while one is going does nothing, and index must succeed and the port
            // must be ready before any thread starts.
            if (runstate == 0 || !Document.thedoc.index() || !ready())
                return;
            // This is set on the UI thread before the thread starts, so a quick second click is
            // already refused.
            runstate = 0;
            // Each run starts from state 0.
            Document.thedoc.currentstate = 0;
            seterrmsg("Running");
            new Thread(new ThreadStart(runsteps)).Start();
        }

        /// <summary>
        /// The run: each step's Execute says where to go next.
        /// </summary>
        private void runsteps()
        {
            // pc counts steps from 1, as getStep does, and a bookmark of 0 means none has been
            // saved.
            uint pc = 1;
            uint bookmark = 0;
            string r;
            string msg = "Run ended";

            // As a background thread it does not keep the process alive once the main window has
            // closed.
            Thread.CurrentThread.IsBackground = true;
            // The loop ends on Stop (runstate -1) or when pc leaves the range 1..Count. For
            // example, the last step returning "" moves pc past Count, and a "@@" with no saved
            // bookmark sets pc to 0.
            while (runstate == 0 && pc >= 1 && pc <= Document.thedoc.Count())
            {
                // Invoke waits for the UI thread, so the selection and any breakpoint pause are in
                // place before the step below runs; pc - 1 turns the step number into a list
                // index.
                Invoke((MethodInvoker) delegate
                {
                    steplist.SelectedIndex = (int) pc - 1;
                    if (debugmode >= 0)
                    {
                        dbg.dbginfo.Text = "Step " + pc.ToString();
                        // A checked breakpoint that matches pc calls the debugger's pause handler
                        // with no sender.
                        if (dbg.dbgBreak.Checked && pc == dbg.dbgBreakPC.Value)
                            dbg.dbgPause_Click(null, null);
                    }
                });
                // the debugger holds the steps while paused
                while (debugmode == 0 && runstate == 0)
                    Thread.Sleep(50);
                try
                {
                    // Execute drives the board through the port and returns where to go next: ""
                    // for the next step, "@@" for the bookmark, a tag, or "@=" followed by a tag
                    // to save the return point first.
                    r = Document.thedoc.getStep(pc).Execute(port);
                }
                catch (Exception ex)
                {
                    // e.g. an enable or disable action naming a missing tag
                    msg = "Step " + pc.ToString() + " failed: " + ex.Message;
                    break;
                }
                // a single step is done
                if (debugmode == 1)
                    debugmode = 0;

                // For example, if step 4 returns "@=sub" and sym["sub"] is 9, bookmark becomes 5
                // and pc becomes 9; a later "@@" resumes at step 5.
                if (r == "")
                    pc++;
                else if (r == "@@")
                    pc = bookmark;
                else
                {
                    if (r.StartsWith("@="))
                    {
                        bookmark = pc + 1;
                        r = r.Substring(2);
                    }
                    // An unknown tag ends the run with a message, without throwing on the
                    // dictionary lookup.
                    if (!Document.thedoc.sym.ContainsKey(r))
                    {
                        msg = "No step tagged " + r;
                        break;
                    }
                    // sym holds boxed ints, so the value is unboxed as int before it is converted
                    // to uint.
                    pc = (uint) (int) Document.thedoc.sym[r];
                }
            }
            // Every way out of the loop reaches this line, so a failed step also frees run() for
            // the next start.
            runstate = -1;
            seterrmsg(msg);
        }

        /// <summary>
        /// Stop the running sequence.
        /// </summary>
        public void stop()
        {
            // This only sets a flag. The run thread sees it at its next loop check or while it is
            // paused, and a step already inside Execute finishes first.
            runstate = -1;
        }

        /// <summary>
        /// Fill the window from the document, which is then unchanged.
        /// </summary>
        private void showdoc()
        {
            // Each assignment fires its TextChanged handler, which writes the value back into the
            // document and sets dirty.
            portbox.Text = Document.thedoc.comport;
            notestxt.Text = Document.thedoc.notes;
            // Joining and trimming keep the 14 fixed slots from showing trailing empty lines; the
            // handler then rebuilds the names and the step editor's state flag.
            statetxt.Text = string.Join("\r\n", Document.thedoc.statenames).TrimEnd();
            showsteps(0);
            // This is cleared last, after the handlers above have marked the document as changed.
            Document.thedoc.dirty = false;
            this.Text = "Sequencer - " + (fname == null ? "untitled" : Path.GetFileName(fname));
        }

        /// <summary>
        /// List the steps again and select the step at index sel.
        /// </summary>
        private void showsteps(int sel)
        {
            steplist.Items.Clear();
            for (uint n = 1; n <= Document.thedoc.Count(); n++)
                steplist.Items.Add(Document.thedoc.getStep(n).ToString());
            // An out-of-range sel is clamped: with 3 steps, 5 selects index 2 and -1 selects index
            // 0. An empty list selects nothing.
            if (steplist.Items.Count > 0)
                steplist.SelectedIndex = Math.Min(Math.Max(sel, 0), steplist.Items.Count - 1);
        }

        /// <summary>
        /// Edit the selected step (also the debugger's edit of the current step).
        /// </summary>
        public void edbtn_Click(object sender, EventArgs e)
        {
            int i = steplist.SelectedIndex;
            if (i < 0)
                return;
            // The editor is given i + 1 because steps count from 1 and list indices from 0. The
            // list is redrawn only on OK, because Cancel leaves the document unchanged.
            if (new stepedit((uint) i + 1).ShowDialog(this) == DialogResult.OK)
                showsteps(i);
        }

        private void insbtn_Click(object sender, EventArgs e)
        {
            // With nothing selected, 0 is used. insStep receives the 0-based list index, and the
            // same index is selected again after the redraw.
            int i = Math.Max(steplist.SelectedIndex, 0);
            Document.thedoc.insStep((uint) i);
            showsteps(i);
        }

        private void delbtn_Click(object sender, EventArgs e)
        {
            int i = steplist.SelectedIndex;
            if (i < 0)
                return;
            Document.thedoc.delStep((uint) i + 1);
            // Selecting the same index lands on the step that moved up. After deleting the last
            // step, the clamp in showsteps lands on the new last step instead.
            showsteps(i);
        }

        private void dupbtn_Click(object sender, EventArgs e)
        {
            int i = steplist.SelectedIndex;
            if (i < 0)
                return;
            Document.thedoc.dupStep((uint) i + 1);
            // Index i + 1 is the row just after the original.
            showsteps(i + 1);
        }

        private void reseqbtn_Click(object sender, EventArgs e)
        {
            Document.thedoc.resequence();
            Document.thedoc.dirty = true;
            // With nothing selected, the -1 here is clamped to 0 by showsteps.
            showsteps(steplist.SelectedIndex);
        }

        /// <summary>
        /// This runs on every keystroke, so the document's port name follows the box; the open port
        /// changes only on the next connect.
        /// </summary>
        private void portbox_TextChanged(object sender, EventArgs e)
        {
            Document.thedoc.comport = portbox.Text;
            Document.thedoc.dirty = true;
        }

        private void notestxt_TextChanged(object sender, EventArgs e)
        {
            Document.thedoc.notes = notestxt.Text;
            Document.thedoc.dirty = true;
        }

        /// <summary>
        /// One state name per line; the step editor shows the states once any is named.
        /// </summary>
        private void statetxt_TextChanged(object sender, EventArgs e)
        {
            string[] lines = statetxt.Lines;
            bool somename = false;
            for (int i = 0; i < 14; i++)
            {
                // Exactly 14 slots are kept. Lines past the 14th are dropped and missing lines
                // become empty, so the text "A", "", "C" names states 0 and 2 and leaves state 1
                // empty.
                Document.thedoc.statenames[i] = i < lines.Length ? lines[i].Trim() : "";
                if (Document.thedoc.statenames[i] != "")
                    somename = true;
            }
            // Only editors opened after this see the change, because stepedit reads the flag in
            // its constructor.
            stepedit.setshowstep(somename);
            Document.thedoc.dirty = true;
        }

        /// <summary>
        /// Ask to save a changed sequence; false if the user cancels.
        /// </summary>
        private bool asksave()
        {
            if (!Document.thedoc.dirty)
                return true;
            switch (MessageBox.Show("Save the changed sequence?", "Sequencer", MessageBoxButtons.YesNoCancel))
            {
                case DialogResult.Yes:
                    // With no file yet, save shows the file dialog; cancelling it returns false,
                    // so New, Open or Exit stops as well.
                    return save(fname);
                case DialogResult.No:
                    return true;
                // Cancel, and closing the message box, both count as cancel.
                default:
                    return false;
            }
        }

        /// <summary>
        /// Save to name, or to a file the user picks when name is null.
        /// </summary>
        private bool save(string name)
        {
            if (name == null)
            {
                SaveFileDialog dlg = new SaveFileDialog();
                dlg.Filter = seqfiles;
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return false;
                name = dlg.FileName;
            }
            // The result is false only when the dialog is cancelled; a failure while writing comes
            // out of savedoc as an exception.
            savedoc(name);
            return true;
        }

        /// <summary>
        /// Write the document to a file.
        /// </summary>
        public void savedoc(string name)
        {
            // The whole document, steps included, goes through BinaryFormatter, so Document and
            // everything it holds must stay serializable for Save and Open to work.
            using (Stream st = File.Create(name))
                new BinaryFormatter().Serialize(st, Document.thedoc);
            // fname and dirty change only after the write succeeds, so an exception leaves both as
            // they were.
            fname = name;
            Document.thedoc.dirty = false;
            this.Text = "Sequencer - " + Path.GetFileName(fname);
        }

        /// <summary>
        /// Read a document from a file.  A file of a newer version is
        /// refused by Document, and the open sequence stays.
        /// </summary>
        public void opendoc(string name)
        {
            Document old = Document.thedoc;
            Document d;
            using (Stream st = File.OpenRead(name))
                d = (Document) new BinaryFormatter().Deserialize(st);
            // A null steps list is the refusal this checks for; the refused object is dropped and
            // fname keeps its old value.
            if (d.steps == null)
            {
                Document.thedoc = old;
                return;
            }
            Document.thedoc = d;
            fname = name;
            // showdoc redraws everything and ends by clearing dirty, which its own text
            // assignments would otherwise have set.
            showdoc();
        }

        /// <summary>
        /// Write the sequence as a web page: a row for each step, then the notes.
        /// </summary>
        public void printdoc(string name)
        {
            // State columns appear only when some state has a name, and ToHTML is given the same
            // flag so its rows match the header.
            bool stateused = Array.Exists(Document.thedoc.statenames, n => !string.IsNullOrEmpty(n));
            using (StreamWriter w = new StreamWriter(name))
            {
                // The title is the window caption, which shows the file name.
                w.WriteLine("<HTML><HEAD><TITLE>" + HttpUtility.HtmlEncode(this.Text) + "</TITLE></HEAD><BODY>");
                w.WriteLine("<TABLE BORDER=1 CELLSPACING=0 CELLPADDING=3>");
                w.WriteLine("<TR><TH>Step</TH><TH>Tag</TH><TH>Trigger</TH><TH>Actions</TH><TH>Next</TH><TH>Text</TH>"
                    + (stateused ? "<TH>States</TH><TH>Next state</TH>" : "") + "</TR>");
                for (uint n = 1; n <= Document.thedoc.Count(); n++)
                    w.Write(Document.thedoc.getStep(n).ToHTML(stateused));
                w.WriteLine("</TABLE>");
                // Encoding comes before the line-break swap, so the inserted BR tags are left as
                // markup while any markup typed in the notes is escaped.
                w.WriteLine("<P>" + HttpUtility.HtmlEncode(Document.thedoc.notes).Replace("\r\n", "<BR>") + "</P>");
                w.WriteLine("</BODY></HTML>");
            }
        }

        /// <summary>
        /// Write the page to a file, and open it in the system's viewer to print.
        /// </summary>
        private void printmenu_Click(object sender, EventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "Web pages (*.html)|*.html|All files (*.*)|*.*";
            if (dlg.ShowDialog(this) != DialogResult.OK)
                return;
            printdoc(dlg.FileName);
            ProcessStartInfo si = new ProcessStartInfo(dlg.FileName);
            // UseShellExecute makes the system open the .html file with its associated program,
            // instead of trying to run it as an executable.
            si.UseShellExecute = true;
            try
            {
                // A missing viewer only sets the status line, because the page file has already
                // been written.
                Process.Start(si);
            }
            catch (Exception ex)
            {
                seterrmsg("Can't open " + dlg.FileName + ": " + ex.Message);
            }
        }

        private void newmenu_Click(object sender, EventArgs e)
        {
            // Cancelling the save question leaves the current sequence open.
            if (!asksave())
                return;
            Document.thedoc = new Document();
            // fname is cleared so the next Save asks for a file.
            fname = null;
            showdoc();
        }

        private void openmenu_Click(object sender, EventArgs e)
        {
            if (!asksave())
                return;
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = seqfiles;
            if (dlg.ShowDialog(this) == DialogResult.OK)
                opendoc(dlg.FileName);
        }

        private void savemenu_Click(object sender, EventArgs e)
        {
            // With no file yet, this behaves like Save As.
            save(fname);
        }

        private void saveasmenu_Click(object sender, EventArgs e)
        {
            save(null);
        }

        private void exitmenu_Click(object sender, EventArgs e)
        {
            if (asksave())
                Close();
        }

        private void connectmenu_Click(object sender, EventArgs e)
        {
            connect();
        }

        private void resetmenu_Click(object sender, EventArgs e)
        {
            // DeviceReset runs only once the port is ready, and the message appears only when it
            // returns true.
            if (ready() && board.DeviceReset(port))
                seterrmsg("Board reset");
        }

        private void runmenu_Click(object sender, EventArgs e)
        {
            run();
        }

        private void stopmenu_Click(object sender, EventArgs e)
        {
            stop();
        }

        /// <summary>
        /// Open the debugger, which holds the steps until told to go on.
        /// </summary>
        private void debugmenu_Click(object sender, EventArgs e)
        {
            // Only one debugger can be open at a time; debugmode -1 means none is open.
            if (debugmode >= 0)
                return;
            // dbg is kept so that runsteps can read the breakpoint settings and write the step
            // label.
            dbg = new DebugPanel();
            dbg.Show(this);
        }

        /// <summary>
        /// Compile the whole sequence into one image and download it into the board.
        /// </summary>
        private void compilemenu_Click(object sender, EventArgs e)
        {
            // mem holds up to 16384 compiled words and the fixup arrays up to 4096 patches; each
            // compile call fills them and advances ipc and lastfixup.
            int[] mem = new int[16384];
            int[] fixup = new int[4096];
            int[] fixupval = new int[4096];
            int[] fixupoff = new int[4096];
            int ipc = 0;
            int lastfixup = 0;
            uint n = Document.thedoc.Count();
            // start[k] is where step k begins in mem, and slot n + 1 marks the end, for a step
            // that falls through past the last step.
            int[] start = new int[n + 2];

            // As in run, index must succeed before anything is compiled.
            if (!Document.thedoc.index())
                return;
            // compile says itself why it stops
            for (uint k = 1; k <= n; k++)
            {
                start[k] = ipc;
                try
                {
                    if (!Document.thedoc.getStep(k).compile(mem, ref ipc, fixup, fixupval, fixupoff, ref lastfixup))
                        return;
                }
                catch (Exception ex)
                {
                    // e.g. a jump to a missing tag
                    seterrmsg("Step " + k.ToString() + " failed: " + ex.Message);
                    return;
                }
            }
            start[n + 1] = ipc;

            // a slot gets the step number of its tag; a test that fails skips the words from
            // the end of its command to the step it falls through to
            for (int i = 0; i < lastfixup; i++)
            {
                // A negative entry is a slot number negated. A positive entry adds the distance in
                // bits 8 and up, and += keeps the low byte that compile wrote. For example, with
                // fixup 10, fixupoff 2 and a target step starting at 40, (40 - 12) << 8 = 7168 is
                // added to mem[10].
                if (fixup[i] < 0)
                    mem[-fixup[i]] = fixupval[i];
                else
                    mem[fixup[i]] += (start[fixupval[i]] - (fixup[i] + fixupoff[i])) << 8;
            }

            // The board is reset only after the whole sequence has compiled, so a failing step
            // leaves the board as it was.
            if (!ready() || !board.DeviceReset(port))
                return;
            // the image: the number of steps, where each starts, then the words, each
            // an argument followed by the program write
            int[] image = new int[n + 1 + ipc];
            image[0] = (int) n;
            Array.Copy(start, 1, image, 1, n);
            Array.Copy(mem, 0, image, n + 1, ipc);
            byte[] cmd = new byte[4];
            // cmd[3] is set once before the loop; each word is put in with Script.setarg, and all
            // 4 bytes are written.
            cmd[3] = 15;
            foreach (int w in image)
            {
                Script.setarg(cmd, 0, (uint) w);
                GP3IF.writeByte(port, cmd, 0, 4);
            }
            // The count reported is the words of code, without the n + 1 header words.
            seterrmsg("Compiled " + ipc.ToString() + " words");
        }
    }
}
