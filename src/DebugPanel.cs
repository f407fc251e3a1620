/*
 * A small debugger window that steers the step runner only by writing the shared static
 * MainForm.debugmode. It writes 0 on load and on Pause, 1 on each Step click, 2 on Resume and -1
 * on closing, when MainForm.runstate is also set to -1. The Pause and Resume handlers switch which
 * buttons are enabled, and Edit hands off to the main form's edit handler. Tooltips are turned on
 * or off from a stored user setting.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GPSEQ
{
    public class DebugPanel : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button dbgstep;
        private System.Windows.Forms.Button dbgPause;
        private System.Windows.Forms.Button dbgResume;
        public System.Windows.Forms.Label dbginfo;
        public System.Windows.Forms.CheckBox dbgBreak;
        /// <summary>
        /// The break step number is limited to 1 through 10000 and starts at 1.
        /// </summary>
        public System.Windows.Forms.NumericUpDown dbgBreakPC;
        private System.Windows.Forms.Button edtbtn;
        public System.Windows.Forms.ToolTip toolTip1;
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(DebugPanel));
            this.dbgstep = new System.Windows.Forms.Button();
            this.dbgPause = new System.Windows.Forms.Button();
            this.dbgResume = new System.Windows.Forms.Button();
            this.dbginfo = new System.Windows.Forms.Label();
            this.dbgBreak = new System.Windows.Forms.CheckBox();
            this.dbgBreakPC = new System.Windows.Forms.NumericUpDown();
            this.edtbtn = new System.Windows.Forms.Button();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.dbgBreakPC)).BeginInit();
            this.SuspendLayout();
            // 
            // dbgstep
            // 
            this.dbgstep.Location = new System.Drawing.Point(11, 12);
            this.dbgstep.Name = "dbgstep";
            this.dbgstep.Size = new System.Drawing.Size(75, 23);
            this.dbgstep.TabIndex = 0;
            this.dbgstep.Text = "&Step";
            this.toolTip1.SetToolTip(this.dbgstep, "Run one step and stop");
            this.dbgstep.UseVisualStyleBackColor = true;
            this.dbgstep.Click += new System.EventHandler(this.dbgstep_Click);
            // 
            // dbgPause
            // 
            this.dbgPause.Enabled = false;
            this.dbgPause.Location = new System.Drawing.Point(271, 12);
            this.dbgPause.Name = "dbgPause";
            this.dbgPause.Size = new System.Drawing.Size(75, 23);
            this.dbgPause.TabIndex = 2;
            this.dbgPause.Text = "&Pause";
            this.toolTip1.SetToolTip(this.dbgPause, "Stop the steps from running");
            this.dbgPause.UseVisualStyleBackColor = true;
            this.dbgPause.Click += new System.EventHandler(this.dbgPause_Click);
            // 
            // dbgResume
            // 
            this.dbgResume.Location = new System.Drawing.Point(109, 12);
            this.dbgResume.Name = "dbgResume";
            this.dbgResume.Size = new System.Drawing.Size(75, 23);
            this.dbgResume.TabIndex = 1;
            this.dbgResume.Text = "&Resume";
            this.toolTip1.SetToolTip(this.dbgResume, "Start running the steps without stopping");
            this.dbgResume.UseVisualStyleBackColor = true;
            this.dbgResume.Click += new System.EventHandler(this.dbgResume_Click);
            // 
            // dbginfo
            // 
            this.dbginfo.AutoSize = true;
            this.dbginfo.Location = new System.Drawing.Point(12, 70);
            this.dbginfo.Name = "dbginfo";
            this.dbginfo.Size = new System.Drawing.Size(38, 13);
            this.dbginfo.TabIndex = 6;
            this.dbginfo.Text = "Step 1";
            // 
            // dbgBreak
            // 
            this.dbgBreak.AutoSize = true;
            this.dbgBreak.Location = new System.Drawing.Point(11, 41);
            this.dbgBreak.Name = "dbgBreak";
            this.dbgBreak.Size = new System.Drawing.Size(69, 17);
            this.dbgBreak.TabIndex = 3;
            this.dbgBreak.Text = "&Break at:";
            this.toolTip1.SetToolTip(this.dbgBreak, "Check this box to stop the steps running at a certain step number");
            this.dbgBreak.UseVisualStyleBackColor = true;
            // 
            // dbgBreakPC
            // 
            this.dbgBreakPC.Location = new System.Drawing.Point(86, 38);
            this.dbgBreakPC.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.dbgBreakPC.Minimum = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.dbgBreakPC.Name = "dbgBreakPC";
            this.dbgBreakPC.Size = new System.Drawing.Size(61, 20);
            this.dbgBreakPC.TabIndex = 4;
            this.toolTip1.SetToolTip(this.dbgBreakPC, "Set the step number to stop on");
            this.dbgBreakPC.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            // 
            // edtbtn
            // 
            this.edtbtn.Location = new System.Drawing.Point(271, 37);
            this.edtbtn.Name = "edtbtn";
            this.edtbtn.Size = new System.Drawing.Size(75, 23);
            this.edtbtn.TabIndex = 5;
            this.edtbtn.Text = "&Edit";
            this.toolTip1.SetToolTip(this.edtbtn, "Press this button to edit the current step");
            this.edtbtn.UseVisualStyleBackColor = true;
            this.edtbtn.Click += new System.EventHandler(this.edtbtn_Click);
            // 
            // DebugPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(358, 104);
            this.Controls.Add(this.edtbtn);
            this.Controls.Add(this.dbgBreakPC);
            this.Controls.Add(this.dbgBreak);
            this.Controls.Add(this.dbginfo);
            this.Controls.Add(this.dbgResume);
            this.Controls.Add(this.dbgPause);
            this.Controls.Add(this.dbgstep);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "DebugPanel";
            this.Text = "Debugger";
            this.Load += new System.EventHandler(this.DebugPanel_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.DebugPanel_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.dbgBreakPC)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        public DebugPanel()
        {
            InitializeComponent();
        }


        /// <summary>
        /// The user wants to pause the running of the steps
        /// so set the debugmode to 0 to see what is executed
        /// next or, if paused, to see the status of running.
        /// </summary>
        public void dbgPause_Click(object sender, System.EventArgs e)
        {

            // Pause disables itself and enables Resume, Step and Edit, and Resume does the exact
            // opposite, so after either click only one of Pause and Resume is enabled.
            MainForm.debugmode = 0;
            dbgPause.Enabled = false;
            dbgResume.Enabled = true;
            dbgstep.Enabled = true;
            edtbtn.Enabled = true;

        }


        /// <summary>
        /// The user wants to resume the running of the steps
        /// so set the debugmode to 2. The user can pause
        /// the steps from running. This can be useful for
        /// program restarts that require the user to enter
        /// data depending upon the state of the system.
        /// </summary>
        private void dbgResume_Click(object sender, System.EventArgs e)
        {

            MainForm.debugmode = 2;
            dbgResume.Enabled = false;
            dbgPause.Enabled = true;
            dbgstep.Enabled = false;
            edtbtn.Enabled = false;

        }


        /// <summary>
        /// The user wants to step to the next step in the process.
        /// The user also can click the step button repeatedly to
        /// slowly run the through the steps one at a time.
        /// </summary>
        private void dbgstep_Click(object sender, System.EventArgs e)
        {

            // Button states are left as they are, so each repeated click just sets 1 again.
            MainForm.debugmode = 1;

        }


        private void DebugPanel_Load(object sender, System.EventArgs e)
        {
            MainForm.debugmode = 0;
            // The BHELP value defaults to true, whose text is True, and bool.Parse throws if the
            // stored text is anything other than True or False, ignoring case.
            toolTip1.Active = bool.Parse(Application.UserAppDataRegistry.
                GetValue("BHELP", true).ToString());
        }

        private void DebugPanel_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Both shared values are set to -1 whenever the window closes.
            MainForm.debugmode = -1;
            MainForm.runstate = -1;
        }

        private void edtbtn_Click(object sender, System.EventArgs e)
        {
            // Null is passed for both the sender and the event arguments.
            MainForm.form.edbtn_Click(null, null);
        }

    }
}
