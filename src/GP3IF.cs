using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace GPSEQ
{
    /// GP3IF --- Interface for the GP3 control board
    public class GP3IF : DevIF
    {
        /// Default Dio Write Enable Timeout
        const int defaultto = 2;

        /// Dio Write Enable Status Flag
        public static bool writetimeoutui = true;

        /// Current Dio Write Enable Timeout
        static private int timeout = defaultto;

        /// <summary>
        /// Set by IsReady to the version reply minus 50, or -1 when the board does not answer '3'
        /// or its version; a reply of 52 gives 2.
        /// </summary>
        public static int gp3version;

        /// <summary>
        /// Return the current Dio Write Enable Timeout.
        /// </summary>
        /// <returns>Current Dio Write Enable Timeout</returns>
        public static int gettimeout()
        {
            return timeout;
        }

        /// <summary>
        /// Set a new value for the Dio Write Enable Timeout.
        /// </summary>
        /// <param name="n">New timeout value</param>
        /// <returns>Previous timeout value</returns>
        public static int settimeout(int n)
        {
            // The previous value is returned so a caller can restore it after a longer wait.
            int tmp = timeout;
            timeout = n;
            return tmp;
        }

        /// <summary>
        /// Reset the Dio Write Enable Timeout to its default value.
        /// </summary>
        public static void settimeout()
        {
            settimeout(defaultto);
        }

        /// <summary>
        /// Delay for at least one tick.
        /// Note: It takes a little time to start measuring the time interval.
        ///       Thus, the actual delay will be longer than one tick,
        ///       The delay will be between one and two ticks.
        ///       In addition, it takes a little time to restart the execution
        ///       of the program after exitting this function.
        ///       So the actual wait could be between one and three ticks.
        ///       Each tick is approximately 10 ms on Windows 95/98/ME.
        /// </summary>
        static void sdelay()
        {
            // Busy-waits, so the calling thread stays fully occupied for the whole wait.
            int i = System.Environment.TickCount;
            do
            {
                ;
            } while (i == System.Environment.TickCount);
            // The above command finds the next tick and allows restart.
            i = System.Environment.TickCount;
            do
            {
                ;
            } while (i == System.Environment.TickCount);
        }


        /// <summary>
        /// Waits up to "timeout" seconds for CTS. After CTS is seen, one more tick passes and CTS
        /// is checked again, so a brief pulse does not count as ready. Returns the CTS state at
        /// exit, not whether time ran out.
        /// </summary>
        public static bool commReady(SerialPort port)
        {
            // The deadline is fixed once here, so ticks spent in sdelay count against it.
            DateTime timer = DateTime.Now;
            timer = timer.AddSeconds(timeout);

            do
            {
                while (!port.CtsHolding && DateTime.Now < timer)
                {
                    sdelay();
                }
                sdelay();
            } while (!port.CtsHolding && DateTime.Now < timer);

            return port.CtsHolding;
        }


        /// <summary>
        /// Write a byte-string (byte array) to the serial port.
        /// </summary>
        /// <param name="port">Device communications port</param>
        /// <param name="cmd">Byte-string (byte array)</param>
        /// <param name="offset">Offset in the byte-string</param>
        /// <param name="len">Number of bytes to write</param>
        /// <returns>0=Ok, 1=Error</returns>
        public static int writeByte(SerialPort port, byte[] cmd, int offset, int len)
        {
            // The return value is ignored; CTS is read again below to decide.
            commReady(port);

            if (port.CtsHolding)
            {
                // A longer timeout set with settimeout(n) applies only until the next successful
                // write. A failed write leaves it unchanged.
                timeout = defaultto; // returns the timeout value to its default.
                //output port
                port.Write(cmd, offset, len);
               
                return 0;
            }

            //You may also get GP3 indirectly reset by VP
            if (writetimeoutui)
            {
                MainForm.form.seterrmsg("Write Timeout");
            }
            return 1;
        }


        /// <summary>
        /// Read a byte from the serial port.
        /// </summary>
        /// <param name="port">Device communications port</param>
        /// <returns>A byte from the gp3ezio. Returns -1 if failed.</returns>
        public static int readByte(SerialPort port)
        {
            // Stays -1 when the read throws, for example when the port's read timeout expires.
            int bcmd = -1;
            try
            {
                bcmd = port.ReadByte();
            }
            catch (Exception)
            {
                MessageBox.Show("GP3 not responding!");
                // Marks the run as stopped after a failed read.
                MainForm.runstate = -1;
            }
            return bcmd;
        }

        /// <summary>
        /// Function determines if the GP3 is connected.
        /// Response byte indicates the gp3version.
        /// </summary>
        /// <param name="port">Device communications port</param>
        /// <returns>gp3version>0</returns>
        public override bool IsReady(SerialPort port)
        {
            byte[] command = new byte[1];

            command[0] = 1;
            writeByte(port, command, 0, 1);

            command[0] = (byte)readByte(port);

            // The board must answer command 1 with 51 ('3'); any other byte, including a failed
            // read, means no board.
            if (command[0] != 51) //'3'
            {
                MessageBox.Show("GP3 not Found");
                gp3version = -1;

            }
            else
            {
                // This query is to get the version number ASCII char and
                // we don't want the form sent to seterrmsg
                bool oldtimeoutui = writetimeoutui;
                // The version query must not post "Write Timeout", so the flag is turned off and
                // restored after the query.
                writetimeoutui = false;

                command[0] = 95; // Return the Version Number or (char)51 for v2
                if (writeByte(port, command, 0, 1) == 1)
                {
                    // If the query cannot be sent, the reply is taken as 51, which gives version
                    // 1.
                    command[0] = 51;
                }
                else
                {
                    command[0] = (byte)readByte(port);
                }

                // a failed read (-1, as the byte 255) gives no version
                gp3version = (command[0] == 255) ? -1 : command[0] - 50;
                
                writetimeoutui = oldtimeoutui; // remember original states
            }

            return (gp3version > 0);

        }

        /// <summary>
        /// Instruct the device to reset.
        /// </summary>
        /// <returns>Function completed successfully</returns>
        public override bool DeviceReset(SerialPort port)
        {
            byte[] command = new byte[1];

            command[0] = 92;
            if (writeByte(port, command, 0, 1) != 0)
            {
                return false;
            }

            // The script counter is reset only after the reset command was written.
            Script.resetcounter(port);

            return true;
        }

        public GP3IF()
        {}


    }
}
