/*
 * Edits one step in a modal dialog. The constructor takes a deep copy of the document's step n and
 * loads each of its fields into the controls; okbtn_Click writes every control back into that copy
 * and hands it to Document.setStep. Cancel closes without storing the copy, so the document
 * changes only through OK. The static showstep flag, set from MainForm when state names change,
 * decides whether the state group is shown. Each list choice is stored as its index, so the order
 * of the combo box items is part of the saved data.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace GPSEQ
{
    /// <summary>
    /// The step editor.  It edits a copy of one step, and OK puts
    /// the copy back into the document; Cancel drops it.
    /// </summary>
    public class stepedit : Form
    {
        /// <summary>
        /// Show the state controls (set when any state has a name)
        /// </summary>
        private static bool showstep;
        /// <summary>
        /// The step number being edited
        /// </summary>
        private uint stepn;
        /// <summary>
        /// The copy of the step being edited
        /// </summary>
        private Script step;

        private IContainer components = null;
        private CheckBox enabledchk;
        private Label taglbl;
        private TextBox tagtxt;
        private CheckBox setiochk;
        private bitpick setiobits;
        private TextBox texttxt;
        private GroupBox trigbox;
        private RadioButton alwaysrb;
        private RadioButton afterrb;
        private NumericUpDown afternum;
        private Label mslbl;
        private CheckBox waitchk;
        private RadioButton timerb;
        private DateTimePicker timepick;
        private Label repeatlbl;
        private TextBox repeattxt;
        private RadioButton inputrb;
        private bitpick inputbits;
        private RadioButton countrb;
        private NumericUpDown countnum;
        private RadioButton analogrb;
        private NumericUpDown anchan;
        private ComboBox ancmp;
        private NumericUpDown anvolt;
        private Label voltlbl;
        private NumericUpDown anavg;
        private RadioButton extrb;
        private TextBox exttxt;
        private ComboBox exttype;
        private GroupBox actbox;
        private CheckBox outchk;
        private bitpick outbits;
        private CheckBox resetchk;
        private CheckBox resetgp3chk;
        private CheckBox pwmchk;
        private NumericUpDown pwmnum;
        private Label pwmflbl;
        private NumericUpDown pwmfnum;
        private CheckBox ledchk;
        private CheckBox ledonchk;
        private CheckBox pulsechk;
        private NumericUpDown pulsepin;
        private NumericUpDown pulsems;
        private Label pulselbl;
        private CheckBox tonechk;
        private NumericUpDown tonepin;
        private NumericUpDown tonehz;
        private NumericUpDown tonems;
        private Label tonelbl;
        private CheckBox enchk;
        private TextBox entxt;
        private CheckBox dischk;
        private TextBox distxt;
        private CheckBox loopchk;
        private ComboBox loopsel;
        private NumericUpDown loopnum;
        private CheckBox exechk;
        private TextBox exectxt;
        private ComboBox exectype;
        private CheckBox execwaitchk;
        private GroupBox nextbox;
        private CheckBox nextchk;
        private TextBox nexttxt;
        private CheckBox lastchk;
        private CheckBox savechk;
        private CheckBox nextloopchk;
        private ComboBox nextloopsel;
        private CheckBox completechk;
        private GroupBox statebox;
        private CheckedListBox statelist;
        private Label nextstatelbl;
        private ComboBox nextstate;
        private Button okbtn;
        private Button cancelbtn;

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
            this.enabledchk = new CheckBox();
            this.taglbl = new Label();
            this.tagtxt = new TextBox();
            this.setiochk = new CheckBox();
            this.setiobits = new bitpick();
            this.texttxt = new TextBox();
            this.trigbox = new GroupBox();
            this.alwaysrb = new RadioButton();
            this.afterrb = new RadioButton();
            this.afternum = new NumericUpDown();
            this.mslbl = new Label();
            this.waitchk = new CheckBox();
            this.timerb = new RadioButton();
            this.timepick = new DateTimePicker();
            this.repeatlbl = new Label();
            this.repeattxt = new TextBox();
            this.inputrb = new RadioButton();
            this.inputbits = new bitpick();
            this.countrb = new RadioButton();
            this.countnum = new NumericUpDown();
            this.analogrb = new RadioButton();
            this.anchan = new NumericUpDown();
            this.ancmp = new ComboBox();
            this.anvolt = new NumericUpDown();
            this.voltlbl = new Label();
            this.anavg = new NumericUpDown();
            this.extrb = new RadioButton();
            this.exttxt = new TextBox();
            this.exttype = new ComboBox();
            this.actbox = new GroupBox();
            this.outchk = new CheckBox();
            this.outbits = new bitpick();
            this.resetchk = new CheckBox();
            this.resetgp3chk = new CheckBox();
            this.pwmchk = new CheckBox();
            this.pwmnum = new NumericUpDown();
            this.pwmflbl = new Label();
            this.pwmfnum = new NumericUpDown();
            this.ledchk = new CheckBox();
            this.ledonchk = new CheckBox();
            this.pulsechk = new CheckBox();
            this.pulsepin = new NumericUpDown();
            this.pulsems = new NumericUpDown();
            this.pulselbl = new Label();
            this.tonechk = new CheckBox();
            this.tonepin = new NumericUpDown();
            this.tonehz = new NumericUpDown();
            this.tonems = new NumericUpDown();
            this.tonelbl = new Label();
            this.enchk = new CheckBox();
            this.entxt = new TextBox();
            this.dischk = new CheckBox();
            this.distxt = new TextBox();
            this.loopchk = new CheckBox();
            this.loopsel = new ComboBox();
            this.loopnum = new NumericUpDown();
            this.exechk = new CheckBox();
            this.exectxt = new TextBox();
            this.exectype = new ComboBox();
            this.execwaitchk = new CheckBox();
            this.nextbox = new GroupBox();
            this.nextchk = new CheckBox();
            this.nexttxt = new TextBox();
            this.lastchk = new CheckBox();
            this.savechk = new CheckBox();
            this.nextloopchk = new CheckBox();
            this.nextloopsel = new ComboBox();
            this.completechk = new CheckBox();
            this.statebox = new GroupBox();
            this.statelist = new CheckedListBox();
            this.nextstatelbl = new Label();
            this.nextstate = new ComboBox();
            this.okbtn = new Button();
            this.cancelbtn = new Button();
            this.trigbox.SuspendLayout();
            this.actbox.SuspendLayout();
            this.nextbox.SuspendLayout();
            this.statebox.SuspendLayout();
            this.SuspendLayout();
            // 
            // enabledchk
            // 
            this.enabledchk.AutoSize = true;
            this.enabledchk.Location = new Point(12, 14);
            this.enabledchk.Name = "enabledchk";
            this.enabledchk.TabIndex = 0;
            this.enabledchk.Text = "E&nabled";
            // 
            // taglbl
            // 
            this.taglbl.AutoSize = true;
            this.taglbl.Location = new Point(100, 15);
            this.taglbl.Name = "taglbl";
            this.taglbl.Text = "&Tag:";
            // 
            // tagtxt
            // 
            this.tagtxt.Location = new Point(136, 12);
            this.tagtxt.Name = "tagtxt";
            this.tagtxt.Size = new Size(120, 20);
            this.tagtxt.TabIndex = 1;
            // 
            // setiochk
            // 
            this.setiochk.AutoSize = true;
            this.setiochk.Location = new Point(290, 14);
            this.setiochk.Name = "setiochk";
            this.setiochk.TabIndex = 2;
            this.setiochk.Text = "Set &I/O";
            // 
            // setiobits
            // 
            this.setiobits.Location = new Point(370, 9);
            this.setiobits.Name = "setiobits";
            this.setiobits.TabIndex = 3;
            this.setiobits.useMask = false;
            this.setiobits.useOne = "I";
            this.setiobits.useZero = "O";
            // 
            // texttxt
            // 
            this.texttxt.AcceptsReturn = true;
            this.texttxt.Location = new Point(12, 40);
            this.texttxt.Multiline = true;
            this.texttxt.Name = "texttxt";
            this.texttxt.ScrollBars = ScrollBars.Vertical;
            this.texttxt.Size = new Size(616, 44);
            this.texttxt.TabIndex = 4;
            // 
            // trigbox
            // 
            this.trigbox.Controls.Add(this.alwaysrb);
            this.trigbox.Controls.Add(this.afterrb);
            this.trigbox.Controls.Add(this.afternum);
            this.trigbox.Controls.Add(this.mslbl);
            this.trigbox.Controls.Add(this.waitchk);
            this.trigbox.Controls.Add(this.timerb);
            this.trigbox.Controls.Add(this.timepick);
            this.trigbox.Controls.Add(this.repeatlbl);
            this.trigbox.Controls.Add(this.repeattxt);
            this.trigbox.Controls.Add(this.inputrb);
            this.trigbox.Controls.Add(this.inputbits);
            this.trigbox.Controls.Add(this.countrb);
            this.trigbox.Controls.Add(this.countnum);
            this.trigbox.Controls.Add(this.analogrb);
            this.trigbox.Controls.Add(this.anchan);
            this.trigbox.Controls.Add(this.ancmp);
            this.trigbox.Controls.Add(this.anvolt);
            this.trigbox.Controls.Add(this.voltlbl);
            this.trigbox.Controls.Add(this.anavg);
            this.trigbox.Controls.Add(this.extrb);
            this.trigbox.Controls.Add(this.exttxt);
            this.trigbox.Controls.Add(this.exttype);
            this.trigbox.Location = new Point(12, 90);
            this.trigbox.Name = "trigbox";
            this.trigbox.Size = new Size(616, 164);
            this.trigbox.TabIndex = 5;
            this.trigbox.TabStop = false;
            this.trigbox.Text = "Trigger";
            // 
            // alwaysrb
            // 
            this.alwaysrb.AutoSize = true;
            this.alwaysrb.Location = new Point(10, 20);
            this.alwaysrb.Name = "alwaysrb";
            this.alwaysrb.Size = new Size(84, 17);
            this.alwaysrb.TabIndex = 0;
            this.alwaysrb.Text = "&Always";
            // 
            // afterrb
            // 
            this.afterrb.AutoSize = true;
            this.afterrb.Location = new Point(100, 20);
            this.afterrb.Name = "afterrb";
            this.afterrb.Size = new Size(56, 17);
            this.afterrb.TabIndex = 1;
            this.afterrb.Text = "A&fter";
            // 
            // afternum
            // 
            this.afternum.Location = new Point(160, 18);
            this.afternum.Maximum = new decimal(new int[] { 86400000, 0, 0, 0 });
            this.afternum.Name = "afternum";
            this.afternum.Size = new Size(80, 20);
            this.afternum.TabIndex = 2;
            // 
            // mslbl
            // 
            this.mslbl.AutoSize = true;
            this.mslbl.Location = new Point(244, 21);
            this.mslbl.Name = "mslbl";
            this.mslbl.Text = "ms";
            // 
            // waitchk
            // 
            this.waitchk.AutoSize = true;
            this.waitchk.Location = new Point(460, 20);
            this.waitchk.Name = "waitchk";
            this.waitchk.TabIndex = 3;
            this.waitchk.Text = "&Wait for trigger";
            // 
            // timerb
            // 
            this.timerb.AutoSize = true;
            this.timerb.Location = new Point(10, 48);
            this.timerb.Name = "timerb";
            this.timerb.Size = new Size(84, 17);
            this.timerb.TabIndex = 4;
            this.timerb.Text = "At ti&me";
            // 
            // timepick
            // 
            this.timepick.CustomFormat = "yyyy-MM-dd HH:mm:ss";
            this.timepick.Format = DateTimePickerFormat.Custom;
            this.timepick.Location = new Point(100, 46);
            this.timepick.Name = "timepick";
            this.timepick.Size = new Size(160, 20);
            this.timepick.TabIndex = 5;
            // 
            // repeatlbl
            // 
            this.repeatlbl.AutoSize = true;
            this.repeatlbl.Location = new Point(270, 50);
            this.repeatlbl.Name = "repeatlbl";
            this.repeatlbl.Text = "Repeat:";
            // 
            // repeattxt
            // 
            this.repeattxt.Location = new Point(320, 46);
            this.repeattxt.Name = "repeattxt";
            this.repeattxt.Size = new Size(90, 20);
            this.repeattxt.TabIndex = 6;
            // 
            // inputrb
            // 
            this.inputrb.AutoSize = true;
            this.inputrb.Location = new Point(10, 78);
            this.inputrb.Name = "inputrb";
            this.inputrb.Size = new Size(84, 17);
            this.inputrb.TabIndex = 7;
            this.inputrb.Text = "&Input";
            // 
            // inputbits
            // 
            this.inputbits.Location = new Point(100, 73);
            this.inputbits.Name = "inputbits";
            this.inputbits.TabIndex = 8;
            // 
            // countrb
            // 
            this.countrb.AutoSize = true;
            this.countrb.Location = new Point(380, 78);
            this.countrb.Name = "countrb";
            this.countrb.Size = new Size(64, 17);
            this.countrb.TabIndex = 9;
            this.countrb.Text = "&Count";
            // 
            // countnum
            // 
            this.countnum.Location = new Point(450, 76);
            this.countnum.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.countnum.Name = "countnum";
            this.countnum.Size = new Size(80, 20);
            this.countnum.TabIndex = 10;
            // 
            // analogrb
            // 
            this.analogrb.AutoSize = true;
            this.analogrb.Location = new Point(10, 106);
            this.analogrb.Name = "analogrb";
            this.analogrb.Size = new Size(84, 17);
            this.analogrb.TabIndex = 11;
            this.analogrb.Text = "A&nalog";
            // 
            // anchan
            // 
            this.anchan.Location = new Point(100, 104);
            this.anchan.Maximum = new decimal(new int[] { 7, 0, 0, 0 });
            this.anchan.Name = "anchan";
            this.anchan.Size = new Size(40, 20);
            this.anchan.TabIndex = 12;
            // 
            // ancmp
            // 
            this.ancmp.DropDownStyle = ComboBoxStyle.DropDownList;
            this.ancmp.Items.AddRange(new object[] { "<", "=", ">", "<=", ">=" });
            this.ancmp.Location = new Point(146, 104);
            this.ancmp.Name = "ancmp";
            this.ancmp.Size = new Size(50, 21);
            this.ancmp.TabIndex = 13;
            // 
            // anvolt
            // 
            this.anvolt.DecimalPlaces = 2;
            this.anvolt.Increment = new decimal(new int[] { 1, 0, 0, 65536 });
            this.anvolt.Location = new Point(202, 104);
            this.anvolt.Maximum = new decimal(new int[] { 5, 0, 0, 0 });
            this.anvolt.Minimum = new decimal(new int[] { 8, 0, 0, -2147483648 });
            this.anvolt.Name = "anvolt";
            this.anvolt.Size = new Size(60, 20);
            this.anvolt.TabIndex = 14;
            // 
            // voltlbl
            // 
            this.voltlbl.AutoSize = true;
            this.voltlbl.Location = new Point(266, 107);
            this.voltlbl.Name = "voltlbl";
            this.voltlbl.Text = "V, samples:";
            // 
            // anavg
            // 
            this.anavg.Location = new Point(340, 104);
            this.anavg.Maximum = new decimal(new int[] { 1000, 0, 0, 0 });
            this.anavg.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.anavg.Name = "anavg";
            this.anavg.Size = new Size(60, 20);
            this.anavg.TabIndex = 15;
            this.anavg.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // extrb
            // 
            this.extrb.AutoSize = true;
            this.extrb.Location = new Point(10, 134);
            this.extrb.Name = "extrb";
            this.extrb.Size = new Size(84, 17);
            this.extrb.TabIndex = 16;
            this.extrb.Text = "E&xternal";
            // 
            // exttxt
            // 
            this.exttxt.Location = new Point(100, 132);
            this.exttxt.Name = "exttxt";
            this.exttxt.Size = new Size(340, 20);
            this.exttxt.TabIndex = 17;
            // 
            // exttype
            // 
            this.exttype.DropDownStyle = ComboBoxStyle.DropDownList;
            this.exttype.Items.AddRange(new object[] { "Program", "Document", "DLL", "Message", "Compile char", "TCP trigger" });
            this.exttype.Location = new Point(450, 132);
            this.exttype.Name = "exttype";
            this.exttype.Size = new Size(150, 21);
            this.exttype.TabIndex = 18;
            // 
            // actbox
            // 
            this.actbox.Controls.Add(this.outchk);
            this.actbox.Controls.Add(this.outbits);
            this.actbox.Controls.Add(this.resetchk);
            this.actbox.Controls.Add(this.resetgp3chk);
            this.actbox.Controls.Add(this.pwmchk);
            this.actbox.Controls.Add(this.pwmnum);
            this.actbox.Controls.Add(this.pwmflbl);
            this.actbox.Controls.Add(this.pwmfnum);
            this.actbox.Controls.Add(this.ledchk);
            this.actbox.Controls.Add(this.ledonchk);
            this.actbox.Controls.Add(this.pulsechk);
            this.actbox.Controls.Add(this.pulsepin);
            this.actbox.Controls.Add(this.pulsems);
            this.actbox.Controls.Add(this.pulselbl);
            this.actbox.Controls.Add(this.tonechk);
            this.actbox.Controls.Add(this.tonepin);
            this.actbox.Controls.Add(this.tonehz);
            this.actbox.Controls.Add(this.tonems);
            this.actbox.Controls.Add(this.tonelbl);
            this.actbox.Controls.Add(this.enchk);
            this.actbox.Controls.Add(this.entxt);
            this.actbox.Controls.Add(this.dischk);
            this.actbox.Controls.Add(this.distxt);
            this.actbox.Controls.Add(this.loopchk);
            this.actbox.Controls.Add(this.loopsel);
            this.actbox.Controls.Add(this.loopnum);
            this.actbox.Controls.Add(this.exechk);
            this.actbox.Controls.Add(this.exectxt);
            this.actbox.Controls.Add(this.exectype);
            this.actbox.Controls.Add(this.execwaitchk);
            this.actbox.Location = new Point(12, 260);
            this.actbox.Name = "actbox";
            this.actbox.Size = new Size(616, 164);
            this.actbox.TabIndex = 6;
            this.actbox.TabStop = false;
            this.actbox.Text = "Actions";
            // 
            // outchk
            // 
            this.outchk.AutoSize = true;
            this.outchk.Location = new Point(10, 22);
            this.outchk.Name = "outchk";
            this.outchk.TabIndex = 0;
            this.outchk.Text = "&Out";
            // 
            // outbits
            // 
            this.outbits.Location = new Point(100, 17);
            this.outbits.Name = "outbits";
            this.outbits.TabIndex = 1;
            // 
            // resetchk
            // 
            this.resetchk.AutoSize = true;
            this.resetchk.Location = new Point(380, 22);
            this.resetchk.Name = "resetchk";
            this.resetchk.TabIndex = 2;
            this.resetchk.Text = "Reset co&unter";
            // 
            // resetgp3chk
            // 
            this.resetgp3chk.AutoSize = true;
            this.resetgp3chk.Location = new Point(500, 22);
            this.resetgp3chk.Name = "resetgp3chk";
            this.resetgp3chk.TabIndex = 3;
            this.resetgp3chk.Text = "Reset &board";
            // 
            // pwmchk
            // 
            this.pwmchk.AutoSize = true;
            this.pwmchk.Location = new Point(10, 50);
            this.pwmchk.Name = "pwmchk";
            this.pwmchk.TabIndex = 4;
            this.pwmchk.Text = "&PWM";
            // 
            // pwmnum
            // 
            this.pwmnum.Location = new Point(100, 48);
            this.pwmnum.Maximum = new decimal(new int[] { 255, 0, 0, 0 });
            this.pwmnum.Name = "pwmnum";
            this.pwmnum.Size = new Size(50, 20);
            this.pwmnum.TabIndex = 5;
            // 
            // pwmflbl
            // 
            this.pwmflbl.AutoSize = true;
            this.pwmflbl.Location = new Point(156, 51);
            this.pwmflbl.Name = "pwmflbl";
            this.pwmflbl.Text = "freq:";
            // 
            // pwmfnum
            // 
            this.pwmfnum.Location = new Point(190, 48);
            this.pwmfnum.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.pwmfnum.Name = "pwmfnum";
            this.pwmfnum.Size = new Size(66, 20);
            this.pwmfnum.TabIndex = 6;
            // 
            // ledchk
            // 
            this.ledchk.AutoSize = true;
            this.ledchk.Location = new Point(380, 50);
            this.ledchk.Name = "ledchk";
            this.ledchk.TabIndex = 7;
            this.ledchk.Text = "&LED";
            // 
            // ledonchk
            // 
            this.ledonchk.AutoSize = true;
            this.ledonchk.Location = new Point(440, 50);
            this.ledonchk.Name = "ledonchk";
            this.ledonchk.TabIndex = 8;
            this.ledonchk.Text = "on";
            // 
            // pulsechk
            // 
            this.pulsechk.AutoSize = true;
            this.pulsechk.Location = new Point(10, 78);
            this.pulsechk.Name = "pulsechk";
            this.pulsechk.TabIndex = 9;
            this.pulsechk.Text = "Pul&se pin";
            // 
            // pulsepin
            // 
            this.pulsepin.Location = new Point(100, 76);
            this.pulsepin.Maximum = new decimal(new int[] { 7, 0, 0, 0 });
            this.pulsepin.Name = "pulsepin";
            this.pulsepin.Size = new Size(40, 20);
            this.pulsepin.TabIndex = 10;
            // 
            // pulsems
            // 
            this.pulsems.Location = new Point(146, 76);
            this.pulsems.Maximum = new decimal(new int[] { 131070, 0, 0, 0 });
            this.pulsems.Name = "pulsems";
            this.pulsems.Size = new Size(70, 20);
            this.pulsems.TabIndex = 11;
            // 
            // pulselbl
            // 
            this.pulselbl.AutoSize = true;
            this.pulselbl.Location = new Point(220, 79);
            this.pulselbl.Name = "pulselbl";
            this.pulselbl.Text = "ms";
            // 
            // tonechk
            // 
            this.tonechk.AutoSize = true;
            this.tonechk.Location = new Point(260, 78);
            this.tonechk.Name = "tonechk";
            this.tonechk.TabIndex = 12;
            this.tonechk.Text = "T&one pin";
            // 
            // tonepin
            // 
            this.tonepin.Location = new Point(340, 76);
            this.tonepin.Maximum = new decimal(new int[] { 7, 0, 0, 0 });
            this.tonepin.Name = "tonepin";
            this.tonepin.Size = new Size(40, 20);
            this.tonepin.TabIndex = 13;
            // 
            // tonehz
            // 
            this.tonehz.Location = new Point(386, 76);
            this.tonehz.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.tonehz.Name = "tonehz";
            this.tonehz.Size = new Size(66, 20);
            this.tonehz.TabIndex = 14;
            // 
            // tonems
            // 
            this.tonems.Location = new Point(458, 76);
            this.tonems.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.tonems.Name = "tonems";
            this.tonems.Size = new Size(66, 20);
            this.tonems.TabIndex = 15;
            // 
            // tonelbl
            // 
            this.tonelbl.AutoSize = true;
            this.tonelbl.Location = new Point(528, 79);
            this.tonelbl.Name = "tonelbl";
            this.tonelbl.Text = "Hz, ms";
            // 
            // enchk
            // 
            this.enchk.AutoSize = true;
            this.enchk.Location = new Point(10, 106);
            this.enchk.Name = "enchk";
            this.enchk.TabIndex = 16;
            this.enchk.Text = "Ena&ble";
            // 
            // entxt
            // 
            this.entxt.Location = new Point(100, 104);
            this.entxt.Name = "entxt";
            this.entxt.Size = new Size(100, 20);
            this.entxt.TabIndex = 17;
            // 
            // dischk
            // 
            this.dischk.AutoSize = true;
            this.dischk.Location = new Point(210, 106);
            this.dischk.Name = "dischk";
            this.dischk.TabIndex = 18;
            this.dischk.Text = "&Disable";
            // 
            // distxt
            // 
            this.distxt.Location = new Point(280, 104);
            this.distxt.Name = "distxt";
            this.distxt.Size = new Size(100, 20);
            this.distxt.TabIndex = 19;
            // 
            // loopchk
            // 
            this.loopchk.AutoSize = true;
            this.loopchk.Location = new Point(400, 106);
            this.loopchk.Name = "loopchk";
            this.loopchk.TabIndex = 20;
            this.loopchk.Text = "Set loo&p";
            // 
            // loopsel
            // 
            this.loopsel.DropDownStyle = ComboBoxStyle.DropDownList;
            this.loopsel.Items.AddRange(new object[] { "A", "B", "C" });
            this.loopsel.Location = new Point(474, 104);
            this.loopsel.Name = "loopsel";
            this.loopsel.Size = new Size(40, 21);
            this.loopsel.TabIndex = 21;
            // 
            // loopnum
            // 
            this.loopnum.Location = new Point(520, 104);
            this.loopnum.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.loopnum.Name = "loopnum";
            this.loopnum.Size = new Size(66, 20);
            this.loopnum.TabIndex = 22;
            // 
            // exechk
            // 
            this.exechk.AutoSize = true;
            this.exechk.Location = new Point(10, 134);
            this.exechk.Name = "exechk";
            this.exechk.TabIndex = 23;
            this.exechk.Text = "Ex&ternal";
            // 
            // exectxt
            // 
            this.exectxt.Location = new Point(100, 132);
            this.exectxt.Name = "exectxt";
            this.exectxt.Size = new Size(280, 20);
            this.exectxt.TabIndex = 24;
            // 
            // exectype
            // 
            this.exectype.DropDownStyle = ComboBoxStyle.DropDownList;
            this.exectype.Items.AddRange(new object[] { "Program", "Document", "DLL", "Message", "Compile out", "New file", "Add file", "Send to TCP" });
            this.exectype.Location = new Point(386, 132);
            this.exectype.Name = "exectype";
            this.exectype.Size = new Size(130, 21);
            this.exectype.TabIndex = 25;
            // 
            // execwaitchk
            // 
            this.execwaitchk.AutoSize = true;
            this.execwaitchk.Location = new Point(530, 134);
            this.execwaitchk.Name = "execwaitchk";
            this.execwaitchk.TabIndex = 26;
            this.execwaitchk.Text = "Wait";
            // 
            // nextbox
            // 
            this.nextbox.Controls.Add(this.nextchk);
            this.nextbox.Controls.Add(this.nexttxt);
            this.nextbox.Controls.Add(this.lastchk);
            this.nextbox.Controls.Add(this.savechk);
            this.nextbox.Controls.Add(this.nextloopchk);
            this.nextbox.Controls.Add(this.nextloopsel);
            this.nextbox.Controls.Add(this.completechk);
            this.nextbox.Location = new Point(12, 430);
            this.nextbox.Name = "nextbox";
            this.nextbox.Size = new Size(616, 76);
            this.nextbox.TabIndex = 7;
            this.nextbox.TabStop = false;
            this.nextbox.Text = "Next";
            // 
            // nextchk
            // 
            this.nextchk.AutoSize = true;
            this.nextchk.Location = new Point(10, 22);
            this.nextchk.Name = "nextchk";
            this.nextchk.TabIndex = 0;
            this.nextchk.Text = "&Go to";
            // 
            // nexttxt
            // 
            this.nexttxt.Location = new Point(100, 20);
            this.nexttxt.Name = "nexttxt";
            this.nexttxt.Size = new Size(120, 20);
            this.nexttxt.TabIndex = 1;
            // 
            // lastchk
            // 
            this.lastchk.AutoSize = true;
            this.lastchk.Location = new Point(240, 22);
            this.lastchk.Name = "lastchk";
            this.lastchk.TabIndex = 2;
            this.lastchk.Text = "Last boo&kmark";
            // 
            // savechk
            // 
            this.savechk.AutoSize = true;
            this.savechk.Location = new Point(360, 22);
            this.savechk.Name = "savechk";
            this.savechk.TabIndex = 3;
            this.savechk.Text = "Sa&ve bookmark";
            // 
            // nextloopchk
            // 
            this.nextloopchk.AutoSize = true;
            this.nextloopchk.Location = new Point(480, 22);
            this.nextloopchk.Name = "nextloopchk";
            this.nextloopchk.TabIndex = 4;
            this.nextloopchk.Text = "Loo&p";
            // 
            // nextloopsel
            // 
            this.nextloopsel.DropDownStyle = ComboBoxStyle.DropDownList;
            this.nextloopsel.Items.AddRange(new object[] { "A", "B", "C" });
            this.nextloopsel.Location = new Point(540, 20);
            this.nextloopsel.Name = "nextloopsel";
            this.nextloopsel.Size = new Size(40, 21);
            this.nextloopsel.TabIndex = 5;
            // 
            // completechk
            // 
            this.completechk.AutoSize = true;
            this.completechk.Location = new Point(10, 48);
            this.completechk.Name = "completechk";
            this.completechk.TabIndex = 6;
            this.completechk.Text = "Wait for &completion";
            // 
            // statebox
            // 
            this.statebox.Controls.Add(this.statelist);
            this.statebox.Controls.Add(this.nextstatelbl);
            this.statebox.Controls.Add(this.nextstate);
            this.statebox.Location = new Point(12, 512);
            this.statebox.Name = "statebox";
            this.statebox.Size = new Size(616, 110);
            this.statebox.TabIndex = 8;
            this.statebox.TabStop = false;
            this.statebox.Text = "Runs in states (none checked: all)";
            // 
            // statelist
            // 
            this.statelist.CheckOnClick = true;
            this.statelist.ColumnWidth = 140;
            this.statelist.Location = new Point(10, 20);
            this.statelist.MultiColumn = true;
            this.statelist.Name = "statelist";
            this.statelist.Size = new Size(596, 60);
            this.statelist.TabIndex = 0;
            // 
            // nextstatelbl
            // 
            this.nextstatelbl.AutoSize = true;
            this.nextstatelbl.Location = new Point(10, 86);
            this.nextstatelbl.Name = "nextstatelbl";
            this.nextstatelbl.Text = "Next state:";
            // 
            // nextstate
            // 
            this.nextstate.DropDownStyle = ComboBoxStyle.DropDownList;
            this.nextstate.Location = new Point(100, 83);
            this.nextstate.Name = "nextstate";
            this.nextstate.Size = new Size(160, 21);
            this.nextstate.TabIndex = 1;
            // 
            // okbtn
            // 
            this.okbtn.DialogResult = DialogResult.OK;
            this.okbtn.Location = new Point(472, 630);
            this.okbtn.Name = "okbtn";
            this.okbtn.Size = new Size(75, 23);
            this.okbtn.TabIndex = 9;
            this.okbtn.Text = "OK";
            this.okbtn.Click += new System.EventHandler(this.okbtn_Click);
            // 
            // cancelbtn
            // 
            this.cancelbtn.DialogResult = DialogResult.Cancel;
            this.cancelbtn.Location = new Point(553, 630);
            this.cancelbtn.Name = "cancelbtn";
            this.cancelbtn.Size = new Size(75, 23);
            this.cancelbtn.TabIndex = 10;
            this.cancelbtn.Text = "Cancel";
            // 
            // stepedit
            // 
            this.AcceptButton = this.okbtn;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancelbtn;
            this.ClientSize = new Size(640, 664);
            this.Controls.Add(this.enabledchk);
            this.Controls.Add(this.taglbl);
            this.Controls.Add(this.tagtxt);
            this.Controls.Add(this.setiochk);
            this.Controls.Add(this.setiobits);
            this.Controls.Add(this.texttxt);
            this.Controls.Add(this.trigbox);
            this.Controls.Add(this.actbox);
            this.Controls.Add(this.nextbox);
            this.Controls.Add(this.statebox);
            this.Controls.Add(this.okbtn);
            this.Controls.Add(this.cancelbtn);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "stepedit";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Step";
            this.trigbox.ResumeLayout(false);
            this.trigbox.PerformLayout();
            this.actbox.ResumeLayout(false);
            this.actbox.PerformLayout();
            this.nextbox.ResumeLayout(false);
            this.nextbox.PerformLayout();
            this.statebox.ResumeLayout(false);
            this.statebox.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Turn the state controls on or off, for all editors to come.
        /// </summary>
        public static void setshowstep(bool show)
        {
            // Only the field changes; an editor that is already open keeps the visibility it read
            // when it was built.
            showstep = show;
        }

        /// <summary>
        /// Edit a copy of step n of the document.
        /// </summary>
        public stepedit(uint n)
        {
            // InitializeComponent must run first, because every line below sets a control it
            // creates.
            InitializeComponent();

            stepn = n;
            // Edits go to this copy, so Cancel leaves the document's step as it was.
            step = Document.thedoc.getStep(n).DeepCopy();
            this.Text = "Step " + n.ToString();

            enabledchk.Checked = step.enabled;
            tagtxt.Text = step.tag;
            texttxt.Text = step.text;
            setiochk.Checked = step.setioflag;
            // setiobits has no mask, so only bits is loaded, unlike inputbits and outbits.
            setiobits.bits = step.setio;

            // one trigger: the radio buttons clear each other
            alwaysrb.Checked = step.trig_always;
            afterrb.Checked = step.trig_after;
            // NumericUpDown throws when a value lies outside its Minimum..Maximum, for example
            // trig_afterval above 86400000 or a count above 65535, so stored values must fit the
            // ranges set in InitializeComponent.
            afternum.Value = step.trig_afterval;
            timerb.Checked = step.trig_time;
            // timepick rejects dates outside its MinDate..MaxDate, so trig_timeval must hold a
            // date inside that range.
            timepick.Value = step.trig_timeval;
            // The repeat is shown as TimeSpan text, the same form that TryParse reads back on OK.
            repeattxt.Text = step.trig_repeat.ToString();
            inputrb.Checked = step.trig_input;
            inputbits.mask = step.trig_inputmask;
            inputbits.bits = step.trig_inputval;
            analogrb.Checked = step.trig_analog;
            anchan.Value = step.trig_analogchan;
            // trig_analogcmp indexes "<", "=", ">", "<=", ">=", so 0 to 4 are valid and
            // SelectedIndex throws on anything past 4.
            ancmp.SelectedIndex = (int) step.trig_analogcmp;
            anvolt.Value = (decimal) step.trig_analogvolt;
            // anavg cannot go below 1, so a stored trig_analogavg of 0 throws here.
            anavg.Value = step.trig_analogavg;
            countrb.Checked = step.trig_count;
            countnum.Value = step.trig_countval;
            extrb.Checked = step.trig_ext;
            exttxt.Text = step.trig_extval;
            // trig_exttype is a position in exttype's list, for example 5 is "TCP trigger";
            // reordering the Items changes what saved steps mean.
            exttype.SelectedIndex = step.trig_exttype;
            waitchk.Checked = step.trig_wait;

            // actions
            outchk.Checked = step.act_out;
            outbits.mask = step.act_outmask;
            outbits.bits = step.act_outval;
            pwmchk.Checked = step.act_pwm;
            pwmnum.Value = step.act_pwmset;
            pwmfnum.Value = step.act_pwmf;
            resetchk.Checked = step.act_reset;
            ledchk.Checked = step.act_led;
            ledonchk.Checked = step.act_ledval;
            exechk.Checked = step.act_execute;
            exectxt.Text = step.act_executeval;
            execwaitchk.Checked = step.act_executewait;
            // act_exttype indexes exectype's eight entries, which form a different list from
            // exttype's.
            exectype.SelectedIndex = step.act_exttype;
            enchk.Checked = step.act_enable;
            entxt.Text = step.act_enableval;
            dischk.Checked = step.act_disable;
            distxt.Text = step.act_disableval;
            pulsechk.Checked = step.act_pulse;
            pulsepin.Value = step.act_pulsepin;
            pulsems.Value = step.act_pulseval;
            tonechk.Checked = step.act_freq;
            tonepin.Value = step.act_freqpin;
            tonehz.Value = step.act_freqhz;
            tonems.Value = step.act_freqdur;
            resetgp3chk.Checked = step.act_resetgp3;
            loopchk.Checked = step.act_loop;
            // loopsel and nextloopsel map A, B and C to 0, 1 and 2.
            loopsel.SelectedIndex = step.act_loopval;
            loopnum.Value = step.act_loopval1;

            // next
            nextchk.Checked = step.next_step;
            nexttxt.Text = step.next_stepval;
            lastchk.Checked = step.next_last;
            savechk.Checked = step.next_save;
            nextloopchk.Checked = step.next_loop;
            nextloopsel.SelectedIndex = step.next_loopval;
            completechk.Checked = step.next_complete;

            // states, shown only when states are named
            nextstate.Items.Add("(none)");
            // Row 0 of nextstate is "(none)", so state i sits at row i + 1 there but at row i in
            // statelist.
            for (int i = 0; i < 14; i++)
            {
                // Bit i of state_mask checks state i; for example, a mask of 5 checks states 0 and
                // 2.
                statelist.Items.Add(Document.thedoc.statename(i), (step.state_mask & (1 << i)) != 0);
                nextstate.Items.Add(Document.thedoc.statename(i));
            }
            // state_next -1 selects "(none)", and state 3 selects row 4.
            nextstate.SelectedIndex = step.state_next + 1;
            // Even when hidden, the state controls hold the step's values, and OK writes them back
            // unchanged.
            statebox.Visible = showstep;
        }

        /// <summary>
        /// Write every field back to the copy, and the copy into the document.
        /// </summary>
        private void okbtn_Click(object sender, EventArgs e)
        {
            // okbtn has DialogResult.OK, so the dialog closes after this handler and ShowDialog
            // returns OK to the caller.
            step.enabled = enabledchk.Checked;
            step.tag = tagtxt.Text;
            step.text = texttxt.Text;
            step.setioflag = setiochk.Checked;
            step.setio = setiobits.bits;

            step.trig_always = alwaysrb.Checked;
            step.trig_after = afterrb.Checked;
            // These casts from decimal are exact, because these controls have no decimal places
            // and none goes below 0.
            step.trig_afterval = (uint) afternum.Value;
            step.trig_time = timerb.Checked;
            step.trig_timeval = timepick.Value;
            // text that is not a time span gives no repeat
            TimeSpan.TryParse(repeattxt.Text, out step.trig_repeat);
            step.trig_input = inputrb.Checked;
            step.trig_inputmask = inputbits.mask;
            step.trig_inputval = inputbits.bits;
            step.trig_analog = analogrb.Checked;
            step.trig_analogchan = (uint) anchan.Value;
            step.trig_analogcmp = (uint) ancmp.SelectedIndex;
            step.trig_analogvolt = (float) anvolt.Value;
            step.trig_analogavg = (uint) anavg.Value;
            step.trig_count = countrb.Checked;
            step.trig_countval = (uint) countnum.Value;
            step.trig_ext = extrb.Checked;
            step.trig_extval = exttxt.Text;
            // SelectedIndex is -1 when nothing is chosen, and -1 is stored as it is.
            step.trig_exttype = exttype.SelectedIndex;
            step.trig_wait = waitchk.Checked;

            step.act_out = outchk.Checked;
            step.act_outmask = outbits.mask;
            step.act_outval = outbits.bits;
            step.act_pwm = pwmchk.Checked;
            step.act_pwmset = (uint) pwmnum.Value;
            step.act_pwmf = (uint) pwmfnum.Value;
            step.act_reset = resetchk.Checked;
            step.act_led = ledchk.Checked;
            step.act_ledval = ledonchk.Checked;
            step.act_execute = exechk.Checked;
            step.act_executeval = exectxt.Text;
            step.act_executewait = execwaitchk.Checked;
            step.act_exttype = exectype.SelectedIndex;
            step.act_enable = enchk.Checked;
            step.act_enableval = entxt.Text;
            step.act_disable = dischk.Checked;
            step.act_disableval = distxt.Text;
            step.act_pulse = pulsechk.Checked;
            step.act_pulsepin = (uint) pulsepin.Value;
            step.act_pulseval = (uint) pulsems.Value;
            step.act_freq = tonechk.Checked;
            step.act_freqpin = (uint) tonepin.Value;
            step.act_freqhz = (uint) tonehz.Value;
            step.act_freqdur = (uint) tonems.Value;
            step.act_resetgp3 = resetgp3chk.Checked;
            step.act_loop = loopchk.Checked;
            step.act_loopval = loopsel.SelectedIndex;
            step.act_loopval1 = (int) loopnum.Value;

            step.next_step = nextchk.Checked;
            step.next_stepval = nexttxt.Text;
            step.next_last = lastchk.Checked;
            step.next_save = savechk.Checked;
            step.next_loop = nextloopchk.Checked;
            step.next_loopval = nextloopsel.SelectedIndex;
            step.next_complete = completechk.Checked;

            // The mask is rebuilt from scratch, so unchecked states clear their bits; checking
            // states 1 and 3 gives 2 + 8 = 10.
            step.state_mask = 0;
            foreach (int i in statelist.CheckedIndices)
                step.state_mask |= 1 << i;
            // Row 0, "(none)", gives -1.
            step.state_next = nextstate.SelectedIndex - 1;

            // The copy replaces step stepn only at this point; the caller redraws the list when OK
            // comes back.
            Document.thedoc.setStep(stepn, step);
            Document.thedoc.dirty = true;
        }
    }
}
