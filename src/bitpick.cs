/*
 * A WinForms user control that shows one byte as eight buttons, most significant bit on the left,
 * each labelled with a one, zero or masked-out text. Its state is two values, bitval and maskval;
 * every property setter and every click changes them and then calls updatebits to redraw all eight
 * labels. Clicks and the digit keys 0 to 7 both go through bit_Click. Reading bits returns only
 * the bits that the mask enables.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace GPSEQ
{
    /// <summary>
    /// byte with mask entry control
    /// </summary>
    public class bitpick : System.Windows.Forms.UserControl
    {
        /// <summary>
        /// byte with mask entry value
        /// </summary>
        private uint maskval = 255;
        /// <summary>
        /// Optional text for zero
        /// </summary>
        private string zero = "0";
        /// <summary>
        /// Optional text for one
        /// </summary>
        private string one = "1";
        /// <summary>
        /// Optional text for masked-out
        /// </summary>
        private string dcchar = "X";
        /// <summary>
        /// Use the mask when bits are clicked
        /// </summary>
        private bool usemask = true;
        /// <summary>
        /// Bits result
        /// </summary>
        private uint bitval;

        private IContainer components;
        /// <summary>
        /// Buttons b7 to b0 carry their bit weights, 128 down to 1, as string Tags and sit left to
        /// right, 32 pixels apart.
        /// </summary>
        private Button b7;
        private Button b6;
        private Button b5;
        private Button b4;
        private Button b3;
        private Button b2;
        private Button b1;
        private Button b0;


        /// <summary>
        /// update all eight bit button labels, based on internal values
        /// </summary>
        private void updatebits()
        {
            // When the mask bit is clear, the label shows dcchar whatever bitval holds.
            if ((maskval & 128) != 0)
                b7.Text = (bitval & 128) != 0 ? one : zero;
            else
                b7.Text = dcchar;
            if ((maskval & 64) != 0)
                b6.Text = (bitval & 64) != 0 ? one : zero;
            else
                b6.Text = dcchar;
            if ((maskval & 32) != 0)
                b5.Text = (bitval & 32) != 0 ? one : zero;
            else
                b5.Text = dcchar;
            if ((maskval & 16) != 0)
                b4.Text = (bitval & 16) != 0 ? one : zero;
            else
                b4.Text = dcchar;
            if ((maskval & 8) != 0)
                b3.Text = (bitval & 8) != 0 ? one : zero;
            else
                b3.Text = dcchar;
            if ((maskval & 4) != 0)
                b2.Text = (bitval & 4) != 0 ? one : zero;
            else
                b2.Text = dcchar;
            if ((maskval & 2) != 0)
                b1.Text = (bitval & 2) != 0 ? one : zero;
            else
                b1.Text = dcchar;
            if ((maskval & 1) != 0)
                b0.Text = (bitval & 1) != 0 ? one : zero;
            else
                b0.Text = dcchar;
        }
        // Settable properties
        //
        /// <summary>
        /// value if bit is masked out
        /// </summary>
        public string useDC
        {
            get { return dcchar; }
            set { dcchar = value; updatebits(); }
        }
        /// <summary>
        /// value if bit is zero
        /// </summary>
        public string useZero
        {
            get { return zero; }
            set { zero = value; updatebits(); }
        }
        /// <summary>
        /// value if bit is 1
        /// </summary>
        public string useOne
        {
            get { return one; }
            set { one = value; updatebits(); }
        }
        /// <summary>
        /// use the mask register for bit checking
        /// </summary>
        public bool useMask
        {
            get { return usemask; }
            // Turning the mask off forces all eight bits active, so every button shows either the
            // one text or the zero text.
            set { usemask = value; if (!value) mask = 0xff; updatebits(); }
        }
        /// <summary>
        /// Mask for the result
        /// </summary>
        public uint mask
        {
            get { return maskval; }
            // bitval is left unchanged here, so bits outside a narrowed mask come back with their
            // old values when the mask is widened again.
            set { maskval = value; updatebits(); }
        }
        /// <summary>
        /// byte with mask value
        /// </summary>
        public uint bits
        {
            // Hidden bits read as 0; for example, bitval 0xF0 with mask 0x3C gives 0x30.
            get { return bitval & maskval; }
            // The full value is stored, including bits the mask hides.
            set { bitval = value; updatebits(); }
        }

        /// <summary>
        /// updatebits writes to the buttons, and InitializeComponent is what creates them.
        /// </summary>
        public bitpick()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();
        }

        private void bitpick_Load(object sender, System.EventArgs e)
        {
            // Replaces the designer's "X" labels with text taken from the current state.
            updatebits();
        }

        /// <summary>
        /// bit button click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bit_Click(object sender, System.EventArgs e)
        {
            uint val,nval;

            Button b = (Button)sender;
            // The Tag string is parsed as the bit weight; for b5 it is "32".
            val = Convert.ToByte(b.Tag);
            // This is the complement within eight bits, used to clear only this bit; for val 32 it
            // is 223 (0xDF).
            nval = (~val) & 0xFF;
            //
            // if the mask is off, then the click means
            // to set the bit AND make it active
            //
            if ((maskval & val) == 0 || ((bitval & val) != 0 && !usemask))
            {
                // A masked-out bit becomes active and reads 0. With usemask off, a bit that is 1
                // also takes this branch and is cleared, so clicks toggle that bit between 1 and
                // 0.
                maskval = maskval | val;
                bitval = bitval & nval;
                updatebits();
                return;
            }
            //
            // If usemask is on, and the bit is on,
            // then toggle its off
            //
            if ((bitval & val) != 0 && usemask)
            {
                // Only the mask bit is cleared, so bitval keeps its 1, and the next click takes
                // the first branch and makes the bit active as 0.
                maskval = maskval & nval;
                updatebits();
                return;
            }
            //
            // set the bit
            //
            bitval = bitval | val;
            // Reached only when the bit is active and 0, so with usemask on, clicks cycle a bit
            // through X, 0, 1 and back to X.
            updatebits();
        }

        private void bitpick_KeyPress(object sender, KeyPressEventArgs e)
        {
            // The digit gives the bit number; the matching button is passed as sender so that
            // bit_Click reads its Tag, and the null event argument is never read.
            switch (e.KeyChar)
            {
                case '0': bit_Click(b0, null); break;
                case '1': bit_Click(b1, null); break;
                case '2': bit_Click(b2, null); break;
                case '3': bit_Click(b3, null); break;
                case '4': bit_Click(b4, null); break;
                case '5': bit_Click(b5, null); break;
                case '6': bit_Click(b6, null); break;
                case '7': bit_Click(b7, null); break;
                default: break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null) components.Dispose();
            }

            base.Dispose(disposing); //Always call base class's method
        }

        // Required layout manager method - will never be deleted
        private void InitializeComponent()
        {
            this.b7 = new Button();
            this.b6 = new Button();
            this.b5 = new Button();
            this.b4 = new Button();
            this.b3 = new Button();
            this.b2 = new Button();
            this.b1 = new Button();
            this.b0 = new Button();
            this.SuspendLayout();
            //
            // b7
            //
            this.b7.Location = new System.Drawing.Point(0, 1);
            this.b7.Name = "b7";
            this.b7.Size = new System.Drawing.Size(32, 25);
            this.b7.TabIndex = 0;
            this.b7.Tag = "128";
            this.b7.Text = "X";
            this.b7.UseVisualStyleBackColor = true;
            this.b7.Click += new System.EventHandler(bit_Click);
            this.b7.KeyPress += new System.Windows.Forms.KeyPressEventHandler(bitpick_KeyPress);
            //
            // b6
            //
            this.b6.Location = new System.Drawing.Point(32, 1);
            this.b6.Name = "b6";
            this.b6.Size = new System.Drawing.Size(32, 25);
            this.b6.TabIndex = 1;
            this.b6.Tag = "64";
            this.b6.Text = "X";
            this.b6.UseVisualStyleBackColor = true;
            this.b6.Click += new System.EventHandler(bit_Click);
            this.b6.KeyPress += new System.Windows.Forms.KeyPressEventHandler(bitpick_KeyPress);
            //
            // b5
            //
            this.b5.Location = new System.Drawing.Point(64, 1);
            this.b5.Name = "b5";
            this.b5.Size = new System.Drawing.Size(32, 25);
            this.b5.TabIndex = 2;
            this.b5.Tag = "32";
            this.b5.Text = "X";
            this.b5.UseVisualStyleBackColor = true;
            this.b5.Click += new System.EventHandler(bit_Click);
            this.b5.KeyPress += new System.Windows.Forms.KeyPressEventHandler(bitpick_KeyPress);
            //
            // b4
            //
            this.b4.Location = new System.Drawing.Point(96, 1);
            this.b4.Name = "b4";
            this.b4.Size = new System.Drawing.Size(32, 25);
            this.b4.TabIndex = 3;
            this.b4.Tag = "16";
            this.b4.Text = "X";
            this.b4.UseVisualStyleBackColor = true;
            this.b4.Click += new System.EventHandler(bit_Click);
            this.b4.KeyPress += new System.Windows.Forms.KeyPressEventHandler(bitpick_KeyPress);
            //
            // b3
            //
            this.b3.Location = new System.Drawing.Point(128, 1);
            this.b3.Name = "b3";
            this.b3.Size = new System.Drawing.Size(32, 25);
            this.b3.TabIndex = 4;
            this.b3.Tag = "8";
            this.b3.Text = "X";
            this.b3.UseVisualStyleBackColor = true;
            this.b3.Click += new System.EventHandler(bit_Click);
            this.b3.KeyPress += new System.Windows.Forms.KeyPressEventHandler(bitpick_KeyPress);
            //
            // b2
            //
            this.b2.Location = new System.Drawing.Point(160, 1);
            this.b2.Name = "b2";
            this.b2.Size = new System.Drawing.Size(32, 25);
            this.b2.TabIndex = 5;
            this.b2.Tag = "4";
            this.b2.Text = "X";
            this.b2.UseVisualStyleBackColor = true;
            this.b2.Click += new System.EventHandler(bit_Click);
            this.b2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(bitpick_KeyPress);
            //
            // b1
            //
            this.b1.Location = new System.Drawing.Point(192, 1);
            this.b1.Name = "b1";
            this.b1.Size = new System.Drawing.Size(32, 25);
            this.b1.TabIndex = 6;
            this.b1.Tag = "2";
            this.b1.Text = "X";
            this.b1.UseVisualStyleBackColor = true;
            this.b1.Click += new System.EventHandler(bit_Click);
            this.b1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(bitpick_KeyPress);
            //
            // b0
            //
            this.b0.Location = new System.Drawing.Point(224, 1);
            this.b0.Name = "b0";
            this.b0.Size = new System.Drawing.Size(32, 25);
            this.b0.TabIndex = 7;
            this.b0.Tag = "1";
            this.b0.Text = "X";
            this.b0.UseVisualStyleBackColor = true;
            this.b0.Click += new System.EventHandler(bit_Click);
            this.b0.KeyPress += new System.Windows.Forms.KeyPressEventHandler(bitpick_KeyPress);
            //
            // bitpick
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.b0);
            this.Controls.Add(this.b1);
            this.Controls.Add(this.b2);
            this.Controls.Add(this.b3);
            this.Controls.Add(this.b4);
            this.Controls.Add(this.b5);
            this.Controls.Add(this.b6);
            this.Controls.Add(this.b7);
            this.Name = "bitpick";
            this.Size = new System.Drawing.Size(257, 26);
            this.Load += new System.EventHandler(bitpick_Load);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(bitpick_KeyPress);
            this.ResumeLayout(false);
        }
    }
}
