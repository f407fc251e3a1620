using System.IO;
using System.IO.Ports;
using System;
using System.Web;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

namespace GPSEQ
{
	/// <summary>
	/// Summary description for script.
	/// </summary>
	///
	[ Serializable() ]
	public class Script : System.Runtime.Serialization.ISerializable
	{
		public uint stepnum;
		public string tag;   // tag for jumps...
		public string text;

		public bool enabled;		// can be turned off to disable 

		// trigger commands
		public bool setioflag;		// reset I/O config 
		public uint setio;
		public uint setiomask;		// not used

		public bool trig_wait;		// wait for command
		public bool trig_always;	// continue immediately
		public bool trig_after;		// wait for time passage...
		public uint trig_afterval;	// in ms

		public bool trig_time;		// wait for particular time...
		public DateTime trig_timeval;
		public TimeSpan trig_repeat;

		public bool trig_input;		// wait for input value...
		public uint trig_inputval;	// value to match in given bits
		public uint trig_inputmask;	// mask of bits to set...

		public bool trig_analog;		// wait for analog input
		public uint trig_analogchan;	// channel
		public uint trig_analogavg;		// number of samples to average over
		public uint trig_analogcmp;		// and comparison value
		public float trig_analogvolt;	// in volts

		public bool trig_count;
		public uint trig_countval;

		public bool trig_ext;	// external trigger (blocking call)
		public string trig_extval;	// command...
		public int trig_exttype;	// menu entry in triggers...

		// actions
		public bool act_out;
		public uint act_outval;	// value to be output
		public uint act_outmask;	// only change those bits set in mask

 		public bool act_pwm;
		public uint act_pwmset;		// value to be output
		public uint act_pwmf;			// frequency

		public bool act_reset;		// reset counter, or commands...

		public bool act_led;
		public bool act_ledval;

		public bool act_execute;	// external action
		public string act_executeval;	// command...
		public bool act_executewait;	// supposd to bwait for return...
		public int act_exttype;		// menu entry in triggers...

		public bool act_enable;		// enable/disable flag actions...
		public string act_enableval;

		public bool act_disable;
		public string act_disableval;

		public bool act_pulse;
		public uint act_pulseval;		// value in ms to assert...
		public uint act_pulsepin;		// pin to assert

		public bool act_freq;
		public uint act_freqdur;		// value in ms to assert...
		public uint act_freqhz;
		public uint act_freqpin;		// pin to assert

		public bool act_resetgp3;

		public bool act_loop;
		public int act_loopval;		// which loop value
		public int act_loopval1;	// value to set it to...

		// misc commands
		public bool next_step;		// next command (otherwise just complete sequence when done with this step)
		public string next_stepval;

		public bool next_last;		// use last bookmark

		public bool next_save;		// save bookmark.. can be in combination with other commands...
		public bool next_loop;		// select branch based on loop counter
		public int next_loopval;

		public bool next_complete;	// wait for comm to complete after sending my commands...

		public int state_mask;		// states I am active in... (0 == all)
		public int state_next;		// next_state (-1 == none)

		/// <summary>
		/// Shared by every step, so one counter total carries across steps until it is reset.
		/// </summary>
		private static uint countacc;	// accumulated counter value

		public Script()
		{
			stepnum = 0;
			tag = "";
			text = "";
			enabled = false;
			trig_always = true;  // default to always go...
			trig_timeval = DateTime.Now;
			trig_analogavg = 1;
			setiomask = 255;
			state_next = -1;	// no state change
			next_complete = true;	// wait for comm to complete...
			trig_wait = true;	// default to wait for trigger...
		}

		// was inherited from Object class, allowing objects of this type to be serialized... protecting
		// files against version updates... simplifying the process of updating... namely, don't need to know
		// the size of the object 
		public Script(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctxt)
		{
			// restore state of structure
			stepnum = (uint) info.GetValue("stepnum", typeof(uint));
			tag = (string) info.GetValue("tag", typeof(string));
			text = (string) info.GetValue("text", typeof(string));
			enabled = (bool) info.GetValue("enabled", typeof(bool));
			setioflag = (bool) info.GetValue("setiof", typeof(bool));
			setio = (uint) info.GetValue("setio", typeof(uint));
			setiomask = (uint) info.GetValue("setiomask", typeof(uint));

			// triggers...
			trig_wait = (bool) info.GetValue("trigwait", typeof(bool));
			trig_always = (bool) info.GetValue("trigalways", typeof(bool));
			trig_after = (bool) info.GetValue("trigafter", typeof(bool));
			trig_afterval = (uint) info.GetValue("trigafterval", typeof(uint));
			trig_time = (bool) info.GetValue("trigtime", typeof(bool));
			trig_timeval = (DateTime) info.GetValue("trigtimeval", typeof(DateTime));
			trig_repeat = (TimeSpan) info.GetValue("trigpeat", typeof(TimeSpan));
			trig_input = (bool) info.GetValue("triginp", typeof(bool));
			trig_inputval = (uint) info.GetValue("triginpv", typeof(uint));
			trig_inputmask = (uint) info.GetValue("triginpm", typeof(uint));
			trig_analog = (bool) info.GetValue("trigan", typeof(bool));
			trig_analogchan = (uint) info.GetValue("triganc", typeof(uint));
			trig_analogcmp = (uint) info.GetValue("trigacmp", typeof(uint));
			trig_analogvolt = (float) info.GetValue("trigv", typeof(float));
			// Fields added in later file versions are read only when the loaded document's version
			// has them, otherwise they get defaults. GetObjectData always writes every key.
			if (Document.thedoc.version >= 7)	// added averaging...
			  trig_analogavg = (uint) info.GetValue("triganavg", typeof(uint));
			else
				trig_analogavg = 1;
			trig_count = info.GetBoolean("trigcount");
			trig_countval = (uint) info.GetInt32("trigcountv");
			trig_ext = info.GetBoolean("trigext");
			trig_extval = info.GetString("trigextv");
			if (Document.thedoc.version >=3)
				trig_exttype = info.GetInt32("trigexttype");

			// actions
			act_out = (bool) info.GetValue("actout", typeof(bool));
			act_outval = (uint) info.GetValue("actoutv", typeof(uint));
			act_outmask = (uint) info.GetValue("actoutm", typeof(uint));
			act_led = (bool) info.GetValue("actled", typeof(bool));
			act_ledval = (bool) info.GetValue("actledv", typeof(bool));

			act_execute = (bool) info.GetValue("actexe", typeof(bool));
			act_executeval = (string) info.GetValue("actexev", typeof(string));
			act_executewait = (bool) info.GetValue("actexew", typeof(bool));
			if (Document.thedoc.version >=3)
				act_exttype = info.GetInt32("actexttype");
			act_enable = (bool) info.GetValue("acten", typeof(bool));
			act_enableval = (string) info.GetValue("actenv", typeof(string));
			act_disable = (bool) info.GetValue("actdis", typeof(bool));
			act_disableval = (string) info.GetValue("actdisv", typeof(string));

			act_reset = info.GetBoolean("actres");
			act_pwm = info.GetBoolean("actpwm");
			act_pwmset = (uint) info.GetInt32("actpwmv");
			if (Document.thedoc.version >=5)
				act_pwmf = (uint) info.GetInt32("actpwmf");
			else
				act_pwmf = 4096;		// default to low frequency...
			act_pulse = info.GetBoolean("actpulse");
			act_pulsepin = info.GetUInt32("actpulsepin");
			act_pulseval = info.GetUInt32("actpulseval");
			act_freq = info.GetBoolean("actfreq");
			act_freqdur = info.GetUInt32("actfreqv");
			act_freqhz = info.GetUInt32("actfreqhz");
			act_freqpin = info.GetUInt32("actfreqpin");
			act_resetgp3 = info.GetBoolean("actresetgp3");

			if (Document.thedoc.version >= 2)
			{
				act_loop = info.GetBoolean("actloop");
				act_loopval = info.GetInt32("actloopval");
				act_loopval1 = info.GetInt32("actloopval1");
			}

			// links... (update so I can select action on X > Y as well)
			next_step = (bool) info.GetValue("nextstep", typeof(bool));
			next_stepval = (string) info.GetValue("nextstepv", typeof(string));
			next_last = (bool) info.GetValue("nextlast", typeof(bool));
			next_save = (bool) info.GetValue("nextsave", typeof(bool));
			if (Document.thedoc.version >= 2)
			{
				next_loop = info.GetBoolean("nextloop");
				next_loopval = info.GetInt32("nextloopval");
			}
			if (Document.thedoc.version >= 6)
				next_complete = info.GetBoolean("nextcomp");
			else
				next_complete = true;		// treat old scripts like they always were...

			// state management had to be added at v4 (version 2.6+)
			if (Document.thedoc.version >= 4)
			{
				state_mask = info.GetInt32("statemask");
				state_next = info.GetInt32("statenext");
			}
			else
				state_next = -1;	// no state change
		}

		// needed for ISerializable interface...
		public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext ctxt)
		{
			info.AddValue("stepnum", stepnum);
			info.AddValue("tag", tag);
			info.AddValue("text", text);
			info.AddValue("enabled", enabled);
			info.AddValue("setiof", setioflag);
			info.AddValue("setio", setio);
			info.AddValue("setiomask", setiomask);

			// triggers...
			info.AddValue("trigwait", trig_wait);
			info.AddValue("trigalways", trig_always);
			info.AddValue("trigafter", trig_after);
			info.AddValue("trigafterval", trig_afterval);
			info.AddValue("trigtime", trig_time);
			info.AddValue("trigtimeval", trig_timeval);
			info.AddValue("trigpeat", trig_repeat);
			info.AddValue("triginp", trig_input);
			info.AddValue("triginpv", trig_inputval);
			info.AddValue("triginpm", trig_inputmask);
			info.AddValue("trigan", trig_analog);
			info.AddValue("triganc", trig_analogchan);
			info.AddValue("trigacmp", trig_analogcmp);
			info.AddValue("trigv", trig_analogvolt);
			info.AddValue("triganavg", trig_analogavg);
			info.AddValue("trigcount", trig_count);
			info.AddValue("trigcountv", trig_countval);
			info.AddValue("trigext", trig_ext);
			info.AddValue("trigextv", trig_extval);
			info.AddValue("trigexttype", trig_exttype);
			
			// actions
			info.AddValue("actout", act_out);
			info.AddValue("actoutv", act_outval);
			info.AddValue("actoutm", act_outmask);
			info.AddValue("actled", act_led);
			info.AddValue("actledv", act_ledval);
			info.AddValue("actexe", act_execute);
			info.AddValue("actexev", act_executeval);
			info.AddValue("actexew", act_executewait);
			info.AddValue("actexttype", act_exttype);
			info.AddValue("acten", act_enable);
			info.AddValue("actenv", act_enableval);
			info.AddValue("actdis", act_disable);
			info.AddValue("actdisv", act_disableval);

			info.AddValue("actres", act_reset);
			info.AddValue("actpwm", act_pwm);
			info.AddValue("actpwmv", act_pwmset);
			info.AddValue("actpwmf", act_pwmf);
			info.AddValue("actpulse", act_pulse);
			info.AddValue("actpulsepin", act_pulsepin);
			info.AddValue("actpulseval", act_pulseval);
			info.AddValue("actfreq", act_freq);
			info.AddValue("actfreqv", act_freqdur);
			info.AddValue("actfreqhz", act_freqhz);
			info.AddValue("actfreqpin", act_freqpin);
			info.AddValue("actresetgp3", act_resetgp3);
			info.AddValue("actloop", act_loop);
			info.AddValue("actloopval", act_loopval);
			info.AddValue("actloopval1", act_loopval1);

			// links...
			info.AddValue("nextstep", next_step);
			info.AddValue("nextstepv", next_stepval);
			info.AddValue("nextlast", next_last);
			info.AddValue("nextsave", next_save);
			info.AddValue("nextloop", next_loop);
			info.AddValue("nextloopval", next_loopval);
			info.AddValue("nextcomp", next_complete);

			info.AddValue("statemask", state_mask);
			info.AddValue("statenext", state_next);
		}

		public override string ToString()
		{
			string firstline;
			string prefix;
			int index;

			// Only the first line of the text is shown in the list view.
			index = text.IndexOf('\r');
											
			// The prefix shows '<' for a jump, '*' for a jump to the last bookmark, and '-' for a
			// disabled step, in rising order of priority.
			prefix = next_step ? "<" : " ";
			prefix = next_last ? "*" : prefix;
			prefix = enabled ? prefix : "-";

			if (index < 0)
				firstline = text;
			else
				firstline = text.Substring(0, index);

			return prefix + string.Format("{0:d}", stepnum) + "\t" + this.tag + (this.tag.Length > 0 ? ":\t" : "\t") + firstline;
		}


		// returns a full deep copy of myself...
		public Script DeepCopy()
		{
			System.Runtime.Serialization.SerializationInfo info;
			System.Runtime.Serialization.StreamingContext ctxt;
			info = new System.Runtime.Serialization.SerializationInfo(typeof(Script), new System.Runtime.Serialization.FormatterConverter());
			ctxt = new System.Runtime.Serialization.StreamingContext(System.Runtime.Serialization.StreamingContextStates.Clone);

			// The copy goes through the same name/value table used for files.
			// Document.thedoc.version must be current, or the newer fields are skipped.
			GetObjectData(info, ctxt);	// copies every field...
			return new Script(info, ctxt);
		}

		// Interface for writing a script out to GP3...

		// all args are sent out as two BYTE commands...
		public static void setarg(byte[] cmd, int start, uint value)
		{
			//setting upper two bits of byte to 01 indicates argument
			cmd[start] = (byte) (8 + ((value & 1) == 0 ? 0 : 2) + ((value & 256) == 0 ? 0 : 1));

			// send out upper bits first...
			cmd[start + 1] = (byte) ((value >> 9) + 128);
			cmd[start + 2] = (byte) (128 + ((value & 255) >> 1));
		}

		private string cmdexpand(string s)
		{
			string retval;

			// special character translations... 
			// "&" == value, "&&" == "&"
			// "$" === state, "$$" == "$"
			retval = cmdexpandval(s);
			retval = cmdexpandstate(retval);

			return retval;
		}

		// find all instances of $ in string, and supply current state names...
		private string cmdexpandstate(string s)
		{
			return cmdexpando(s, '$', Document.thedoc.currentstatename());
		}

		// find all instances of "&" in string and supply result of last command...
		private string cmdexpandval(string s)
		{
			return cmdexpando(s, '&', Document.thedoc.scriptvalue);
		}

		// find all instances of given character, and substitute $ in string, and supply current state names...
		private string cmdexpando(string s, char c, string v)
		{
			int i;

			i = 0;
			// A doubled marker collapses to a single literal character. A single marker is
			// replaced by v, and the search goes on after v, so a v that contains the marker is
			// not expanded again.
			while ((i = s.IndexOf(c, i)) != -1)
			{
				// doubling means it's escaped...
				if ((s.Length > i + 1) && (s.Substring(i + 1, 1) == c.ToString()))
				{
					// remove one and skip past...
					s = s.Substring(0, i) + s.Substring(i + 1);
					// i already points at the kept character after the removal, so i++ steps past
					// it and it is not matched again.
					i++;
				}
				else
				{
					// otherwise replace...
					int n = s.Length;
					s = s.Substring(0, i) + v + s.Substring(i + 1);
					i += s.Length - n + 1;
				}
			}

			return s;
		}		

		// this runs a program, as opposed to one of the internal seqeuencer commands...
		// dll is expected to be in format <dll>#<entry>#<value>
		// winmsg is expected to be in the format <window name>#<something>#<value>
		public int ExtRun(string cmd, bool wait, int type)
		{
			int t;
			Process p;

			// external process...
			if ((type == 0) || (type == 1))
			{
				p = new Process();

				cmd = cmdexpand(cmd);

				// get space delimited command line...
				t = cmd.IndexOf(' ');

				if (t == -1)
					t = cmd.IndexOf('\t');

				if (t == -1)
				{
					p.StartInfo.FileName = cmd;
				}
				else
				{
					p.StartInfo.FileName = cmd.Substring(0, t);
					p.StartInfo.Arguments = cmd.Substring(t + 1);	// one past, not on the space...
				}

				// use windows file associations...
				p.StartInfo.UseShellExecute = true;

				// start it...
				try
				{
					p.Start();
				}
				catch (Exception)
				{
					p.Dispose();
					MessageBox.Show("Can't find " + cmd);
					return 1;
				}
	
				if (wait)
				{
					p.WaitForExit();
				}

				// The exit code is only available when we waited. Without waiting, a successful
				// start returns 0 and a failed start returns 1.
				using (p)
				{
					if (wait)
						return p.ExitCode;
					else
						return 0;
				}
			}

			// interface to and external dll
			// entry into dll... supply a single pointer...
			if (type == 2)
			{
				// find function name
				string dll;
				string fname;
				string arg;
				int i;
				int mid;
				IntPtr libhandle;

				i = cmd.IndexOf('#', 0);
				if (i == -1)
					return -1;

				dll = cmd.Substring(0, i);

				mid = cmd.IndexOf('#', i + 1);
				if (mid == -1)
				{
					fname = cmd.Substring(i + 1);
				}
				else
					fname = cmd.Substring(i + 1, mid - (i + 1));

				arg = "";
				if (mid != -1)
				{
					// get optional last element... this will be an integer
					int j;
					j = cmd.IndexOf('#', mid + 1);

					if (j != -1)
						arg = cmd.Substring(mid + 1, j - (mid + 1));
					else
						arg = cmd.Substring(mid + 1);

					arg = cmdexpand(arg);
				}

				// get library handle...
				libhandle = NativeMethods.LoadLibrary(dll);

				if (libhandle == IntPtr.Zero)
				{
					MessageBox.Show("Can't find DLL: " + dll);
					return -1;
				}

				IntPtr addr;

				addr = NativeMethods.GetProcAddress(libhandle, fname);

				if (addr == IntPtr.Zero)
				{
					MessageBox.Show("Can't find entry point: " + fname);
					NativeMethods.FreeLibrary(libhandle);
					return -1;
				}

				extfunc CallF;

				CallF = (extfunc) Marshal.GetDelegateForFunctionPointer(addr, typeof(extfunc));

				// foreign function call here...
				int retval;
				// The native entry takes one string and uses the cdecl convention, as declared by
				// extfunc.
				retval = CallF(arg);

				NativeMethods.FreeLibrary(libhandle);

				return retval;
			}
			
			// The command is "window title#message name#number". The window is found by its title,
			// the message name is registered, and the number goes in as wParam with the last
			// integer value as lParam. A number that fails to parse sends 0.
			if (type == 3)
			{
				string title;
				string msgname;
				string arg;
				int i;
				int mid;
				int winhandle;

				i = cmd.IndexOf('#', 0);
				if (i == -1)
					return -1;

				title = cmd.Substring(0, i);

				mid = cmd.IndexOf('#', i + 1);
				if (mid == -1)
				{
					msgname = cmd.Substring(i + 1);
				}
				else
					msgname = cmd.Substring(i + 1, mid - (i + 1));

				arg = "";
				if (mid != -1)
				{
					// get optional last element... this will be an integer
					int j;
					j = cmd.IndexOf('#', mid + 1);

					if (j != -1)
						arg = cmd.Substring(mid + 1, j - (mid + 1));
					else
						arg = cmd.Substring(mid + 1);
				}

				// two numerical arguments...
				int wparam;

				int.TryParse(arg, out wparam);	// should be a number

				winhandle = NativeMethods.FindWindow(null, title);

				if (winhandle == 0)
				{
					MessageBox.Show("Can't find window named " + title);
					return -1;
				}

				int windowMsg;
				windowMsg = NativeMethods.RegisterWindowMessage(msgname);

				if (windowMsg == 0)
				{
					MessageBox.Show("Can't register message " + msgname);
					return -1;
				}

				return NativeMethods.SendMessage(winhandle, windowMsg, wparam, Document.thedoc.ivalue);
			}

			// Types 4 and 5 do nothing here and return 1, which never counts as success for a
			// trigger.
			if (type == 4 || type == 5)
			{
				return 1;
			}
			
			return -1;
		}


		//
		// run a step script... enabled test is one test in the Document class...
		//
		public string Execute(SerialPort port)
		{
			byte[] cmd;
			float av;				// analog average
			uint ai;
			bool go;
			int ptr;

			cmd = new byte[24];

			go = false;
			ptr = 0;

			// for enabling/disabling steps...
			if (!enabled)
				return "";

			// a state flag is set and we are not in a compatible state
			if ((state_mask > 0) && ((state_mask & Document.thedoc.currentstate) == 0))
				return "";

			// change I/O set
			if (setioflag)
			{
				// The I/O direction byte is split into an opcode carrying bit 0 and a data byte
				// with the high bit set.
				cmd[0] = (byte) (2 + (setio & 1));
				cmd[1] = (byte) (128 + (setio >> 1));
				GP3IF.writeByte(port, cmd, 0, 2);
			}

			// always go, or after an interval...
			if (trig_always)
				go = true;

			if (trig_after)
			{
				Thread.Sleep((int) trig_afterval);
				go = true;
			}

			if (trig_time)
			{
				while ((trig_timeval >= DateTime.Now) && (trig_wait && (MainForm.runstate == 0)))
				{
					// sleep first one second static i/o...
					Thread.Sleep(1000);
				}
				// Checked again after the wait, because the loop can end when the run is stopped
				// or trig_wait is false. A repeat span moves the target time forward from now.
				if ((trig_timeval <= DateTime.Now) && (MainForm.runstate == 0))
					go = true;
				if (go && trig_repeat != TimeSpan.Zero)
					trig_timeval = DateTime.Now + trig_repeat;	// add again...
			}

			uint result;

			// wait for input binary value...
			if (trig_input)
			{
				cmd[0] = (byte) 'W';	// 87
				do
				{
					GP3IF.writeByte(port, cmd, 0, 1);
					// return is just 1-byte
					result = (uint) GP3IF.readByte(port);

					// save last value...
					Document.thedoc.scriptvalue = result.ToString();
					Document.thedoc.ivalue = result;

					// Only the bits set in the mask are compared, so a mask of 0 always matches.
					go = (result & trig_inputmask) == (trig_inputval & trig_inputmask);
				} while (!go && (MainForm.runstate == 0) && trig_wait);
			}

			// wait on analog trigger...
			if (trig_analog)
			{
				do
				{
					float threshold;
					uint navg;

					// negative value is used to encode channel when you desire reference
					// volage... (only works up to -1.0, until I can parse signed values)

					threshold = trig_analogvolt;

					if (threshold < 0)
					{
						int ichan;

						// A negative voltage picks a reference channel instead of a level. For
						// example, -2.0 reads channel 1, and that averaged reading becomes the
						// threshold.
						ichan = (int) -threshold;		// last integer chacater
						navg = trig_analogavg;
						ichan--;

						ai = 0;
						while (navg-- > 0)
						{
							cmd[0] = (byte) ('0' + (ichan << 1));
							GP3IF.writeByte(port, cmd, 0, 1);
							// return is 2 bytes
							ai = ai + (uint) (GP3IF.readByte(port) << 8);
							ai = ai + (uint) (GP3IF.readByte(port));
						}
						// The sum is divided by trig_analogavg, so a value of 0 would divide by
						// zero. Both the constructor and old files default it to 1.
						ai = ai / trig_analogavg;	
						// convert result into volts..
						threshold = (ai * 5f) / 1024f;
					}

					ai = 0;
					navg = trig_analogavg;
					while (navg-- > 0)
					{
						cmd[0] = (byte) ('0' + (trig_analogchan << 1));
						GP3IF.writeByte(port, cmd, 0, 1);
						// return is 2 bytes
						ai = ai + (uint) (GP3IF.readByte(port) << 8);
						ai = ai + (uint) (GP3IF.readByte(port));
					}
					ai = ai / trig_analogavg;	
					// convert result into volts..
					av = (ai * 5f) / 1024f;

					// save last value...
					Document.thedoc.scriptvalue = av.ToString();
					Document.thedoc.ivalue = ai;

					switch (trig_analogcmp)
					{
						case 0:			// less than..
							if (av < threshold) go = true; break;
						case 1:			// equal to...
							// Exact float equality between two scaled readings seldom holds, so
							// case 1 may loop until the run is stopped.
							if (av == threshold) go = true; break;
						case 2:			// greater than...
							if (av > threshold) go = true; break;
						case 3:			// less than equal...
							if (av <= threshold) go = true; break;
						case 4:			// greater than equal...
							if (av >= threshold) go = true; break;
					}
				} while (!go && (MainForm.runstate == 0) && trig_wait);
			}

			if (trig_count)
			{
				do
				{
					// 2.4 has 2 counters and sends both of them...
					if (GP3IF.gp3version > 1)
						cmd[0] = (byte) '^';
					else
						cmd[0] = (byte) 'Z';

					GP3IF.writeByte(port, cmd, 0, 1);
					// return is just 2-bytes
					ai = (uint) (GP3IF.readByte(port) << 8);
					ai = ai + (uint) (GP3IF.readByte(port));

					// counters have to become cumulative, so can handle resets at right time
					if (GP3IF.gp3version > 1)
					{
						Script.countacc = ai;
					}
					else
						Script.countacc = Script.countacc + ai;

					// The trigger fires once the count reaches trig_countval.
					if (Script.countacc >= trig_countval)
						go = true;

					Document.thedoc.scriptvalue = Script.countacc.ToString();
					Document.thedoc.ivalue = Script.countacc;

                    if (go)
						Script.countacc = 0;

					Thread.Sleep(500);
				} while (!go && (MainForm.runstate == 0) && trig_wait);
			}

			// external program will return if told to execute
			if (trig_ext)
			{
				do
				{
					// not supporting libraries and window messages as trigger ops...
					if (trig_exttype != 5)
						go = (ExtRun(trig_extval, true, trig_exttype) == 0);
					else
					{
						go = (server.readtrigger(trig_extval) != 0);
					}
				} while (!go && (MainForm.runstate == 0) && trig_wait);
			}

			// abort run or not...
			if (go && (MainForm.runstate == 0))
			{
				if (act_resetgp3)
				{
					cmd[0] = (byte) '\\';	// enter program mode without removing program
					GP3IF.writeByte(port, cmd, 0, 1);
					Script.countacc = 0;
				}

				if (act_led)
				{
					cmd[ptr] = (byte) (12 + (act_ledval ? 1 : 0));
					ptr++;	// bump count
					GP3IF.writeByte(port, cmd, 0, 1);
				}

				// enable/disable steps...
				if (act_enable)
				{
					int i;
					Script s;
					// sym maps a tag to a 1-based step number, hence the i - 1. An unknown tag
					// makes the lookup fail before any step changes.
					i = (int) Document.thedoc.sym[act_enableval];
					s = (Script) Document.thedoc.steps[i - 1];
					s.enabled = true;
				}

				if (act_disable)
				{
					int i;
					Script s;
					i = (int) Document.thedoc.sym[act_disableval];
					s = (Script) Document.thedoc.steps[i - 1];
					s.enabled = false;
				}

				// send out i/o
				if (act_out)
				{
					// output all? send alternate commands...
					if (act_outmask == 255)
					{
						cmd[0] = (byte) (4 + (act_outval & 1));
						cmd[1] = (byte) (128 + (act_outval >> 1));
						GP3IF.writeByte(port, cmd, 0, 2);
					}
					else
					{
						uint m;
						int j;
		
						j = 8;
						for (m = 128; m != 0; m >>= 1)
						{
							j--;
							if ((act_outmask & m) != 0)
							{
								// Each single-pin command is 16 + pin*2 + level, so setting pin 5
								// high sends 27.
								cmd[0] = (byte) (16 + ((j) << 1) + (((act_outval & m) == 0) ? 0 : 1));
								GP3IF.writeByte(port, cmd, 0, 1);
							}
						}
					}
				}

				// reset counter
				if (act_reset)
				{
					resetcounter(port);
				}

				// set pwm output
				if (act_pwm)
				{
					// set new pwm frequency... even if not changed...
					// this only happens once at the beginning... no need to clear it...
					setarg(cmd, 0, act_pwmf);
					GP3IF.writeByte(port, cmd, 0, 3);
					// now assert it...
					cmd[0] = (byte) ('T' + (act_pwmset & 1));
					cmd[1] = (byte) (128 + (act_pwmset >> 1));
					GP3IF.writeByte(port, cmd, 0, 2);
				}

				// leave pulsed action to next bookmark... if command would
				// time out the GP3, set comm time to be a bit longer...
				if (act_pulse)
				{
					setarg(cmd, 0, act_pulseval / 2);
					cmd[3] = (byte) ('A' + (act_pulsepin << 1));
					GP3IF.writeByte(port, cmd, 0, 4);
					
					// if this is going to take a long time... give comm service a chance...
					if (act_pulseval > GP3IF.gettimeout() * 1000)
						GP3IF.settimeout( (int) (act_pulseval / (600)));	// call it 70%...
				}

				// frequency...
				if (act_freq)
				{
					setarg(cmd, 0, act_freqdur);
					cmd[3] = 0x0e;
					cmd[4] = (byte) (128 + (act_freqpin << 1) + (act_freqhz & 1));
					cmd[5] = (byte) (128 + (act_freqhz >> 8));
					cmd[6] = (byte) (128 + ((act_freqhz & 0xff) >> 1));
					GP3IF.writeByte(port, cmd, 0, 7);

					// if this is going to take a long time... give comm service a chance...
					if (act_freqdur > GP3IF.gettimeout() * 1000)
						GP3IF.settimeout( (int) (act_freqdur / (600)));	// call it 70%...
				}

				if (act_loop)
				{
				    Document.loops[act_loopval] = act_loopval1;
				}

				if (act_execute && (act_exttype != 4))
				{
					if (act_exttype == 7)
					{
						if (act_executeval != "$state")
							server.sendline(act_executeval + ":" + Document.thedoc.scriptvalue);
						else
							server.sendline("$state:" + Document.thedoc.currentstatename());
					}
					else if (act_exttype == 5 || act_exttype == 6)
					{
						// file operation... filename is in script...
						StreamWriter wr = null;
						try
						{
							wr = new StreamWriter(act_executeval, (act_exttype == 6));	// new-type, 0 or 1...
							wr.Write(DateTime.Now.ToString() + "," + Document.thedoc.scriptvalue + "," + ((tag == null | tag == "") ? stepnum.ToString() : tag) + "," + Document.thedoc.currentstatename());
							wr.WriteLine();	// should pass the new line along...
						}
						catch
						{
							MessageBox.Show("File error on " + act_executeval, "Error");
						}
						finally
						{
							if (wr != null)
								wr.Close();
						}
					}
					else
						ExtRun(act_executeval, act_executewait, act_exttype);
				}

				// This loop spins with no sleep until commReady reports the echo. settimeout()
				// then restores the timeout that a long pulse or tone may have raised.
				if (next_complete)
				{
					// wait 'til echo comes back... expires when completed...
					do
					{

					} while (!GP3IF.commReady(port));
					GP3IF.settimeout();		// reset when done...
				}

				// state change is done at end so same action can wait for
				// completion in current state...
				if (state_next >= 0)
					Document.thedoc.currentstate = ( 1 << state_next);

				if (MainForm.runstate != 0)
					return "";

				if (next_step || next_last)
				{
					// Return codes for the caller: "@=tag" saves a bookmark and jumps, "@@" goes
					// back to the last bookmark, "" ends the sequence, and any other text is the
					// tag of the next step. next_save is tested first, so it wins over next_last.
					if (next_save)
					{
						return "@=" + next_stepval;
					}
					else if (next_last)
					{
						return "@@";
					}
					else 
					{
						// When the loop counter drops to 0 or below, the sequence ends instead of
						// jumping.
						if (next_loop)
						{
						      Document.loops[next_loopval]--;
						      if (Document.loops[next_loopval] <= 0)
							      return "";
						}

						return next_stepval;
					}
				}
				else
					return "";	// that was the end of the show
			}
			return "";            // the end of the show on abort...
		}

		public static void resetcounter(SerialPort port)
		{
			byte[] cmd;

			cmd = new byte[2];
			// This is the same two-byte counter reset that compile emits. The PC-side total is
			// cleared to match.
			cmd[0] = 14;
			cmd[1] = 145;
			GP3IF.writeByte(port, cmd, 0, 2);

			Script.countacc = 0;
		}

        ////////////////////////////////////////////////////////////////////////////////
		private bool crangerr(string why)
		{
			MessageBox.Show(why + " out of range for compiling in step " + stepnum.ToString());
			return false;
		}

		/// <summary>
		/// Emits board code for one step into mem at ipc. Entries with a positive fixup value (an
		/// ipc) are patched later using fixupoff, and entries with a negative value (minus the
		/// slot) receive the symbol's step number. Returns false on a range error or a trigger type
		/// that cannot be compiled.
		/// </summary>
		public bool compile(int[] mem, ref int ipc, int[] fixup, int[] fixupval, int[] fixupoff, ref int lastfixup)
		{
			uint x;
			int n;
			if (!enabled)
				return true;

			// set bitwise state mask...
			if (state_mask != 0)
			{
				// The state test records a fixup with offset 4 pointing at the following step, so
				// a mismatch skips this one.
				fixup[lastfixup] = ipc;
				fixupoff[lastfixup] = 4;
				fixupval[lastfixup++] = (int) (stepnum+1);

				mem[ipc++] = 143; // set state link table
				mem[ipc++] = 1;
				// The inverted mask is stored, so nonzero bits mark the states this step is not
				// active in.
				mem[ipc++] = ~state_mask;
				mem[ipc++] = 0;
			}

			// emit io set operation
			if (setioflag)
			{
				mem[ipc++] = (byte) (2 + (setio & 1));
				mem[ipc++] = (byte) (128 + (setio >> 1));
			}

			if (trig_after)
			{
				// send out delay time, no reset...
				if (trig_afterval > 0x3fff)
					return crangerr("Trigger");

				mem[ipc++] = 129;
				mem[ipc++] = (int) trig_afterval;
			}

			// wait for input condition
			if (trig_analog)
			{
				// A non-waiting trigger registers a fixup to the next step, so a failed test falls
				// through instead of blocking. The offset equals the length of the command.
				if (!trig_wait)
				{
					fixup[lastfixup] = ipc;
					fixupoff[lastfixup] = 3;
					fixupval[lastfixup++] = (int)(stepnum+1);
				}

				mem[ipc++] = 132;

 				mem[ipc++] = (int) (trig_analogcmp << 8) | (int) (trig_analogchan);
				if (trig_analogvolt >= 0)
				{
					// Volts are converted to a 10-bit count with rounding, so 2.5 V gives 512. A
					// negative value encodes the reference channel, with bit 13 set.
					mem[ipc++] = (int) (trig_analogvolt/5.0 * 1023 + 0.5);
				}
				else
				{
					mem[ipc++] = ((1 << 13) + (-((int)trig_analogvolt) - 1));		// value with high bit set...
				}			
			}

			// wait for counter ready...
			if (trig_count)
			{
				if (trig_countval > 0x3fff)
					return crangerr("Trigger");

				if (!trig_wait)
				{
					fixup[lastfixup] = ipc;
					fixupoff[lastfixup] = 2;
					fixupval[lastfixup++] = (int)(stepnum+1);
				}

				mem[ipc++] = 131;
				mem[ipc++] = (int) trig_countval;
			}

			// wait for input condition
			if (trig_input)
			{
				if (!trig_wait)
				{
					fixup[lastfixup] = ipc;
					fixupoff[lastfixup] = 3;
					fixupval[lastfixup++] = (int) (stepnum+1);
				}

				mem[ipc++] = 130;
				mem[ipc++] = (int) trig_inputmask;
				mem[ipc++] = (int) trig_inputval;
			}

			// compilable only options...
			if (trig_time || (trig_ext && (trig_exttype <= 3)))
			{
				MessageBox.Show("Unsupported trigger type in step " + stepnum.ToString());
				return false;
			}

			// this is a real hack...
			if (trig_ext)
			{
				n = 139;
				if (trig_wait)
					n = n + 1;
				else
				{
					fixup[lastfixup] = ipc;
					// trig_extval must be non-empty, because its first character selects the form.
					// '*' emits one opcode (n + 2), '#' emits opcode plus a number, and any other
					// character is emitted after the opcode as the jump-table key.
					fixupoff[lastfixup] = trig_extval[0] == '*' ? 1 : 2;

                    fixupval[lastfixup++] = (int) (stepnum+1);
				}

				if (trig_extval[0] == '*')
                {
					mem[ipc++] = n + 2;
                }
                else if (trig_extval[0] == '#')
                {
                    // wait on next character regardless...
			        mem[ipc++] = n;
                    int.TryParse(trig_extval.Substring(1), out n);
                    mem[ipc++] = n;
                }
				else
                {
					mem[ipc++] = n;						// select link trigger, 139. 140 for non-blocking
					mem[ipc++] = trig_extval[0];
					// put linkck ascii character in...
					// becomes the jump table index at run-time...
                }
			}

			// emit counter/gp3 reset
			if (act_resetgp3)
			{
				mem[ipc++] = 0; // set command mode without erase...
			}

			// emit led command
			if (act_led)
			{
				mem[ipc++] = 12 + (act_ledval ? 1 : 0);
			}

			// bit wise out control... instead of scale trigger in... need another way...
			if (act_out)
			{
				// output all? send alternate commands...
				if (act_outmask == 255)
				{
					mem[ipc++] = 4 + (int) (act_outval & 1);
					mem[ipc++] = 128 + (int) (act_outval >> 1);
				}
				else
				{
					int j;
					j = 8;	// set of two banks...
					for (uint m = 128; m != 0; m >>= 1)
					{
						j--;
						if ((act_outmask & m) != 0)
						{
							mem[ipc++] = (byte) (16 + ((j) << 1) + (((act_outval & m) == 0) ? 0 : 1));
						}
					}
				}
			}

			// emit counter reset
			if (act_reset)
			{
				mem[ipc++] = 14;
				mem[ipc++] = 145;
			}

			// send out pwm value... can be followed by a program write command...
			if (act_pwm)
			{
				// low frequency
				mem[ipc++] = 8 + ((act_pwmf & 1) == 0 ? 0 : 2) + ((act_pwmf & 256) == 0 ? 0 : 1);
				mem[ipc++] = (int) (act_pwmf >> 9) + 128;
				mem[ipc++] = 128 + ((int)(act_pwmf & 255) >> 1);

				// toggle PWM output...
				mem[ipc++] = (byte)('T' + (act_pwmset & 1));
				mem[ipc++] = (byte)(128 + (act_pwmset >> 1));
			}

			if (act_pulse)
			{
				// The pulse length is halved before encoding, exactly as Execute does, so 1000 ms
				// is sent as 500.
				mem[ipc++] = 8 + ((act_pulseval / 2 & 1) == 0 ? 0 : 2) + ((act_pulseval / 2 & 256) == 0 ? 0 : 1);
				mem[ipc++] = (int) (act_pulseval / 2 >> 9) + 128;
				mem[ipc++] = 128 + ((int)(act_pulseval / 2 & 255) >> 1);
				mem[ipc++] = (byte)(65 + (act_pulsepin << 1));
			}

			if (act_freq)
			{
				// Hertz, pin, and ms... three parameters
				mem[ipc++] = 8 + ((act_freqdur & 1) == 0 ? 0 : 2) + ((act_freqdur & 256) == 0 ? 0 : 1);
				mem[ipc++] = (int) (act_freqdur >> 9) + 128;
				mem[ipc++] = 128 + ((int)(act_freqdur & 255) >> 1);
				mem[ipc++] = 0x0e;
				mem[ipc++] = (byte) (128 + (act_freqpin << 1) + (act_freqhz & 1));
				mem[ipc++] = (byte) (128 + (act_freqhz >> 8));
				mem[ipc++] = (byte) (128 + ((act_freqhz & 0xff) >> 1));
			}
			
			// set program loop... command (including counts > 255...)
			if (act_loop)
			{
				if (act_loopval1 > 0x3fff)
					return crangerr("Loop");
				
				// The loop index sits in the high byte of the opcode word, and the count goes in
				// the next word.
				mem[ipc++] = (act_loopval << 8) + 136;
				mem[ipc++] = act_loopval1;				
			}
			
			if (act_execute && (act_exttype == 4))	// jump table
			{
                mem[ipc++] = 138;    // jump table char command...
                mem[ipc++] = act_executeval[0];
			}

			// do the state change before links...
			if (state_next != -1)
			{
				// The one-hot state value is sent as low and high parts, using 'P'-based set
				// opcodes on either side of the 'Y' command.
				x = (uint) (1 << state_next);

				mem[ipc++] = 9;
				mem[ipc++] = 255;
				mem[ipc++] = 129;
				mem[ipc++] = (byte) (80 + (x & 1));
				mem[ipc++] = (byte) (128 + ((x >> 1) & 127));
				mem[ipc++] = 'Y';
				mem[ipc++] = (byte) (80 + ((x >> 8) & 1));
				mem[ipc++] = (byte) (128 + ((x & 0xff00) >> 9));
			}

			// go to named...
			if (next_step && !next_loop && !next_save)
			{
				mem[ipc++] = 133;	// gosub command...
				// The negative ipc marks a slot to be filled with the step number of the target
				// tag.
				fixup[lastfixup] = -ipc++;
				fixupval[lastfixup++] = (int) (Document.thedoc.sym[next_stepval]);
			}

			// go to named after decrement
			if (next_step && next_loop)
			{
				mem[ipc++] = 137;
				fixup[lastfixup] = -ipc++;	// the index of what to look up... self-modifying code...
				fixupval[lastfixup++] = (int) (Document.thedoc.sym[next_stepval]);
			}

			// set bookmark...
			if (next_save)
			{
				mem[ipc++] = 134;		// bookmark!
				fixup[lastfixup] = -ipc++;
				fixupval[lastfixup++] = (int) (Document.thedoc.sym[next_stepval]);
			}

			// jump to bookmark
			if (next_last)
			{
				mem[ipc++] = 135;
			}

			// return 'ok'...
			return true;
		}

		// return HTML for printing...
		public string ToHTML(bool stateused)
		{
			string retval;
			string html;
			string[] loop;
			int i;
			int j;
			int n;
			bool comma;

			// Loop indexes 0-5 are shown as the letters A-F, so a larger index would fail here.
			loop = new string[6] { "A", "B", "C", "D", "E", "F"};

			html = HttpUtility.HtmlEncode(this.tag);
			// Disabled steps are shaded grey.
			retval = "<TR" + (!enabled ? " BGCOLOR=#D3D3D3>" : ">");
			retval = retval + "<TD>" + stepnum.ToString();
			if (!enabled)
				retval = retval + "(disabled)";
			retval = retval + "</TD><TD>" + ((this.tag == "") ? "&nbsp;" : html) + "</TD><TD>\r\n";
			// trigger...
			if (setioflag)
			{
				retval = retval + "(Set I/O = ";
				for (j = 128; j != 0; j >>= 1)
				{
					if ((j & setio) == 0)
						retval = retval + "O";
					else
						retval = retval + "I";
				}
				retval = retval + ") ";
			}

			if (trig_wait && !(trig_always || trig_after))
				retval = retval + "(wait) ";

			if (trig_always)
				retval = retval + "Always";

			if (trig_after)
				retval = retval + "After " + trig_afterval + " ms";

			if (trig_time)
				retval = retval + "After " + trig_timeval;

			if (trig_time && (trig_repeat != TimeSpan.Zero))
				retval = retval + " Repeat " + trig_repeat;

			if (trig_input)
			{
				retval = retval + "Input: ";
				for (j = 128; j != 0; j >>= 1)
				{
					if ((j & trig_inputmask) == 0)
						retval = retval + "X";
					else
						retval = retval + (((j & trig_inputval) == j) ? "1" : "0");
				}
			}

			if (trig_analog)
			{
				retval = retval + "Analog " + trig_analogchan;
				switch (trig_analogcmp)
				{
					case 0:
						retval = retval + "&lt;"; break;
					case 1:
						retval = retval + "="; break;
					case 2:
						retval = retval + "&gt;"; break;
					case 3:
						retval = retval + "&lt;="; break;
					case 4:
						retval = retval + "&gt;="; break;
				}
				if (trig_analogvolt >= 0)
					retval = retval + trig_analogvolt + " V";
				else
					retval = retval + "Channel " + (-(int) trig_analogvolt - 1);
				if (trig_analogavg > 1)
					retval = retval + " ( " + trig_analogavg + " samples)";
			}

			if (trig_count)
				retval = retval + "Count: " + trig_countval;

			if (trig_ext)
			{
				retval = retval + "External ";
				switch (trig_exttype)
				{
					case 0:
						retval = retval + "program:"; break;
					case 1:
						retval = retval + "document:"; break;
					case 2:
						retval = retval + "DLL:"; break;
					case 3:
						retval = retval + "Message:"; break;
					case 4:
						retval = retval + "Compile char:"; break;
				}

				html = HttpUtility.HtmlEncode(trig_extval);
				retval = retval + " " + html;
			}

			retval = retval + "\r\n</TD><TD>\r\n";

			n = retval.Length;

			if (act_resetgp3)
			{
				retval = retval + "Reset GP3<BR>";
			}
			if (act_led)
			{
				retval = retval + "LED " + (act_ledval ? "On" : "Off") + "<BR>";
			}
			if (act_enable)
			{
				retval = retval + "Enable " + act_enableval + "<BR>";
			}
			if (act_disable)
			{
				retval = retval + "Disable " + act_disableval + "<BR>";
			}
			if (act_out)
			{
				retval = retval + "Out: ";
				for (j = 128; j != 0; j >>= 1)
				{
					if ((j & act_outmask) == 0)
						retval = retval + "X";
					else
						retval = retval + (((j & act_outval) == 0) ? "0" : "1");
				}
				retval = retval + "<BR>";
			}
			if (act_reset)
			{
				retval = retval + "Reset counter<BR>";
			}
			if (act_pwm)
			{
				retval = retval + "PWM: " + act_pwmset + " freq=" + act_pwmf + "<BR>";
			}
			if (act_pulse)
			{
				retval = retval + "Pulse: pin " + act_pulsepin + " " + act_pulseval + "<BR>";
			}
			if (act_freq)
			{
				retval = retval + "Tone: pin " + act_freqpin + " @" + act_freqhz + "Hz for " + act_freqdur + "<BR>";
			}
			if (act_loop)
			{
				retval = retval + "Set Loop " + loop[act_loopval] + " to " + act_loopval1 + "<BR>";
			}
			
			if (act_execute)
			{
				retval = retval + "External ";

				if (act_executewait)
					retval = retval + " (wait) ";

				switch (act_exttype)
				{
				case 0:
					retval = retval + "program:"; break;
				case 1:
					retval = retval + "document:"; break;
				case 2:
					retval = retval + "DLL:"; break;
				case 3:
					retval = retval + "Message:"; break;
				case 4:
					retval = retval + "Compile Out:"; break;
				case 5:
					retval = retval + "New File:"; break;
				case 6:
					retval = retval + "Add File:"; break;
				}
				html = HttpUtility.HtmlEncode(act_executeval);
				retval = retval + " " + html + "<BR>";
			}

			if (retval.Length == n)
				retval = retval + "&nbsp;";
			
			retval = retval + "\r\n</TD><TD>\r\n";
			
				// go to next state...
			if (!next_complete)
				retval = retval + "(no wait for completion) ";

			if (next_last)
				retval = retval + "{last bookmark}";
			if (next_step)
			{
				retval = retval + next_stepval;
			}
			if (next_loop)
			{
				retval = retval + " (Loop " + loop[next_loopval] + ")";
			}
			if (next_save)
			{
				retval = retval + " (set bookmark)";
			}

			if (!next_last && !next_step)
				retval = retval + "&nbsp;";

			html = "";
			if (text != "")
			{
				// if starts with < then assume HTML
				if (text[0] != '<')
				{
					html = HttpUtility.HtmlEncode(text);
					html = html.Replace("\r\n", "<BR>");
				}
				else
					html = text;
			}
			retval = retval + "</TD><TD>" + ((text == "") ? "&nbsp;" : html);
			retval = retval + "</TD>";

			// debug information...
			if (stateused)
			{
				// state...
				comma = false;

				retval = retval + "<TD>";
				if (state_mask != 0)
				{
					// Only the first 14 state bits are listed.
					for (i = 0; i < 14; i++)
					{
						// create list of states...
						if ((state_mask & (1 << i)) != 0)
						{
							retval = retval + (comma ? "<BR>" : "") + Document.thedoc.statename(i);
							comma = true;
						}
					}
				}

				if (!comma)
					retval = retval + "&nbsp;"; // empty...

				retval = retval + "</TD><TD>";

				if (state_next != -1)
				{
					retval = retval + Document.thedoc.statename(state_next);
				}
				else
					retval = retval + "&nbsp;";
				retval = retval + "</TD>";
			}

			retval = retval + "</TR>\r\n";

			return retval;
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int extfunc(string arg);
	}
}
