using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace GPSEQ
{
    /// <summary>
    /// The tcp/ip service.  This service accepts
    /// single commands of the form:
    /// 
    /// "text":+   Increment trigger text
    /// "text":-   Decriment trigger text
    /// "text":!   Toggle trigger text
    /// "text":0   Set to zero
    /// "text":1   Set to one
    /// </summary>
    class server
    {
        /// <summary>
        /// mutex on trigger buffer
        /// </summary>
        private static object csection = new object();
        /// <summary>
        /// The incoming request socket
        /// </summary>
        protected TcpListener sock;
        /// <summary>
        /// The communications socket
        /// </summary>
        protected static Socket s = null;
        /// <summary>
        /// The protocol version: 4 or 5
        /// </summary>
        protected static char clientversion;
        /// <summary>
        /// Trigger array
        /// </summary>
        protected static Dictionary<string, int> trigs = null;
        /// <summary>
        /// Read the value of the trigger, and if it
        /// is non-zero, reset it to one less than that
        /// (meaning zero if it is one).  This is what the state tracker should use
        /// to connect to the service and examine the triggers.
        /// </summary>
        /// <param name="key">trigger key</param>
        /// <returns>value of trigger</returns>
        public static int readtrigger(string key)
        {
            int val;
            //
            // If no socket avilable, or no trigger buffer, return 0.
            //
            try
            {
                // Triggers count only while a client is connected. With none, every trigger reads
                // zero and none is created.
                if (s == null || trigs == null) return 0;
                lock (csection)
                {
                    // An unknown key is created at zero, so reading it registers it for later
                    // commands.
                    if (!trigs.ContainsKey(key))
                        trigs[key] = 0;
                    val = trigs[key];
                    // Each read consumes one count: a trigger at 3 reads 3, 2, 1, then 0 from then
                    // on.
                    if (val != 0)
                        trigs[key] = val - 1;
                }
            }
            catch { return 0; }
            return val;
        }
        /// <summary>
        /// Process a send line
        /// </summary>
        /// <param name="line">input line reference</param>
        /// <returns>FALSE if input closed</returns>
        protected bool processline(Socket s, ref String line)
        {
            int i;
            String buf;
            char c;
            //
            // Protocol Hello command
            //
            if (line.Substring(0, 1) == ":")
            {
                // The second character of the hello is stored as the client's protocol version and
                // acknowledged with ":0".
                clientversion = line.Substring(1, 1)[0];
                line = ":0";
                return true;
            }
            //
            // Application query
            //
            if (line.Substring(0, 1) == "?")
            {
                // Replies with the run state plus one, after the ":0" prefix.
                line = ":0" + (MainForm.runstate + 1).ToString();
                return true;
            }
            //
            // Application commands
            //
            if (line.Substring(0, 1) == "!")
            {
                // Lines arrive padded to 80 characters, so these fixed-length Substring calls stay
                // in range even for a bare "!".
                if (line.Substring(1, 5) == "start")
                {
                    // The server thread cannot touch the form directly. Invoke runs the call on
                    // the UI thread and waits for it to finish.
                    MainForm.form.Invoke(new MethodInvoker(MainForm.form.run));
                    line = "";
                    return true;
                }
                if (line.Substring(1, 4) == "stop")
                {
                    MainForm.form.Invoke(new MethodInvoker(MainForm.form.stop));
                    line = "";
                    return true;
                }
                if (line.Substring(1, 4) == "quit")
                {
                    MainForm.form.Invoke(new MethodInvoker(Application.Exit));
                    line = "";
                    return true;
                }
                if (line.Substring(1, 6) == "treset")
                {
                    lock (csection)
                    {
                        // A fresh dictionary is swapped in under the lock, so a concurrent
                        // readtrigger sees either the old counts or the new empty set.
                        trigs = new Dictionary<string, int>();
                    }
                    line = "";
                    return true;
                }
                if (line.Substring(1, 4) == "show")
                {
                    MainForm.form.Invoke(new MethodInvoker(MainForm.form.Show));
                    line = "";
                    return true;
                }
                if (line.Substring(1, 4) == "hide")
                {
                    MainForm.form.Invoke(new MethodInvoker(MainForm.form.Hide));
                    line = "";
                    return true;
                }
                if (line.Substring(1, 3) == "bye")
                {
                    line = "";
                    // Returning false ends the receive loop, which then closes the connection.
                    return false;
                }
            }
            //
            // Test the line for the correct syntax
            //
            i = line.IndexOf(':');
            // Anything without a colon, including an unmatched "!" command, is answered with "?".
            if( i == -1 )
            {
                line = "?";
                return true;
            }
            //
            // Split the string into name and command, skip the ':'
            // character.
            //
            buf = line.Substring(0, i);
            // Because of the padding, a name ending in ':' yields a space here. A space matches no
            // case and leaves the trigger at its current value.
            c = line[i + 1];
            // trigs is null only between connections, and lines are processed only while one is
            // open.
            lock (csection)
            {
                if (!trigs.ContainsKey(buf))
                    trigs[buf] = 0;
                switch (c)
                {
                    case '+': trigs[buf] += 1; break;
                    case '-': trigs[buf] -= 1; break;
                    case '!': trigs[buf] = (trigs[buf] == 0) ? 1 : 0; break;
                    case '0': trigs[buf] = 0; break;
                    case '1': trigs[buf] = 1; break;
                    default: break;
                }
            }
            line = "";
            return true;
        }
        /// <summary>
        /// External call to send a line to the tracker
        /// </summary>
        /// <param name="st"></param>
        public static void sendline(String st)
        {
            try
            {
                // Send failures are swallowed, so callers on other threads are unaffected when the
                // connection closes under them.
                if (s != null)
                    s.Send(Encoding.UTF8.GetBytes(st + "\r\n"));
            }
            catch { }
        }
        /// <summary>
        /// Internal thread to serve connections
        /// </summary>
        protected void serverloop()
        {
            String line;
            String rest;
            byte[] buf;
            char[] ch;
            bool flag;
            int i;

            // The thread spends most of its time blocked in AcceptSocket. As a background thread,
            // it does not keep the process alive after exit.
            Thread.CurrentThread.IsBackground = true;
            //
            // Main serving loop
            //
            while (true)
            {
                //
                // Drop the trigger buffer while no connection
                // is active.
                //
                lock (csection)
                {
                    // With the dictionary gone, readtrigger returns zero until the next client
                    // connects.
                    trigs = null;
                }
                try
                {
                    //
                    // Wait on the socket
                    //
                    s = sock.AcceptSocket();
                    //
                    // socket is connected, so let's put up
                    // the trigger array and start the service.
                    //
                    lock (csection)
                    {
                        trigs = new Dictionary<string, int>();
                    }
                    //
                    // Loop until the other end is closed.  Commands end
                    // with a new line, and a packet may hold several, or
                    // part of one.
                    //
                    Decoder dec = Encoding.UTF8.GetDecoder();
                    rest = "";
                    flag = true;
                    do
                    {
                        buf = new byte[80];
                        ch = new char[80];
                        i = s.Receive(buf);
                        // Zero bytes means the client closed its end.
                        if (i == 0)
                            break;
                        // The decoder holds a multi-byte character split across two receives until
                        // its remaining bytes arrive.
                        rest += new String(ch, 0, dec.GetChars(buf, 0, i, ch, 0));
                        // Once "bye" sets flag to false, commands still buffered are ignored.
                        while (flag && (i = rest.IndexOf('\n')) != -1)
                        {
                            // processline reads short commands as padded to the buffer's size
                            line = rest.Substring(0, i).Trim().PadRight(buf.Length);
                            // Any text after the last newline stays in rest, to be completed by
                            // the next receive.
                            rest = rest.Substring(i + 1);
                            flag = processline(s, ref line);
                            // Commands that set line to empty get no reply.
                            if( line != "")
                                s.Send(Encoding.UTF8.GetBytes(line + "\r\n"));
                        }
                    }
                    while (flag);
                }
                catch { }
                finally
                {
                    // This runs on every exit, errors included, so s is released before the next
                    // accept.
                    shutdown();
                }
            }
        }
        /// <summary>
        /// Shut down all open communications, so that new connections
        /// can be accepted
        /// </summary>
        public void shutdown()
        {
            try
            {
                if (s != null)
                {
                    // Clearing s disables sendline and readtrigger. The main form is shown again
                    // once the client is gone.
                    s.Shutdown(SocketShutdown.Both);
                    s.Close();
                    s = null;
                    MainForm.form.Invoke(new MethodInvoker(MainForm.form.Show));
                }
            }
            catch { }
        }
        /// <summary>
        /// Initial constructor
        /// </summary>
        /// <param name="portnum"></param>
        public server(int portnum)
        {
            // no client is asked who it is, so only this machine may connect
            sock = new TcpListener(IPAddress.Loopback, portnum);
            // Listening starts here. The serving thread then loops for the life of the process,
            // one client at a time.
            sock.Start();
            new Thread(new ThreadStart
                (serverloop)).Start();
        }
    }
}
