/*
 * Talks to the program's tcp service over a loopback client while a MainForm and testboard are
 * ready. The service object is static: it is made once, by reflection on GPSEQ.server with
 * MainForm.tcpport, and each test opens its own client to it. The constructor builds two steps:
 * step 1 waits for the external trigger go, and step 2 sends sent back to the client. Answers are
 * read line by line; a command with no answer is followed by a short pump.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace GPSEQ.Tests
{
    /// <summary>
    /// The tcp/ip service, started as the program's start does, steering a run on the stand-in board.
    /// </summary>
    public class ServerTests : IDisposable
    {
        static object service = Activator.CreateInstance(typeof(MainForm).Assembly.GetType("GPSEQ.server"), MainForm.tcpport);
        MainForm f = new MainForm();
        testboard b = new testboard();
        /// <summary>
        /// The client connects when the test is built, once the static service exists.
        /// </summary>
        TcpClient client = new TcpClient("127.0.0.1", MainForm.tcpport);
        StreamReader rd;

        public ServerTests()
        {
            f.Show();
            f.portbox.Text = b.path;
            rd = new StreamReader(client.GetStream());
            // step 1 waits for the trigger "go", step 2 sends a line to the client
            Script[] s = ui.steps(f, "Start", "Send");
            s[0].trig_always = false;
            s[0].trig_ext = true;
            s[0].trig_exttype = 5;
            s[0].trig_extval = "go";
            s[1].act_execute = true;
            s[1].act_exttype = 7;
            s[1].act_executeval = "sent";
        }

        public void Dispose()
        {
            client.Close();
            // the service shows the window when the client leaves
            ui.pump(() => false, 300);
            // The run is then stopped and given up to 3000 to leave Running before the form and
            // board are disposed.
            f.stop();
            ui.pump(() => f.errmsg.Text != "Running", 3000);
            f.Dispose();
            b.Dispose();
        }

        /// <summary>
        /// Send a line, and the answer, if one comes
        /// </summary>
        string send(string line, bool answer = true)
        {
            // Every command ends in a newline. With answer false, the 300 pump gives the service
            // time to act before the next check.
            line += "\n";
            client.GetStream().Write(System.Text.Encoding.UTF8.GetBytes(line), 0, line.Length);
            if (!answer)
            {
                ui.pump(() => false, 300);
                return null;
            }
            return read();
        }

        string read()
        {
            // The read is awaited through ui.pump with no limit given, and the test fails if no
            // line arrives.
            Task<string> t = rd.ReadLineAsync();
            Assert.True(ui.pump(() => t.IsCompleted));
            return t.Result;
        }

        [Fact]
        public void AnswersHelloAndQueryAndATriggerReleasesTheRun()
        {
            // :5 answers :0. ? answers :00 when idle and :01 while a run is going. go:+ fires the
            // go trigger, step 2 sends sent: and the run ends.
            Assert.Equal(":0", send(":5"));
            Assert.Equal(":00", send("?"));
            send("!start", false);
            Assert.Equal(":01", send("?"));
            send("go:+", false);
            Assert.Equal("sent:", read());
            Assert.True(ui.pump(() => f.errmsg.Text == "Run ended"));
            Assert.Equal(":00", send("?"));
        }

        [Fact]
        public void CommandsAreLinesWhateverThePacketsAndLeavingShowsTheWindow()
        {
            // Two commands in one write get two answers. A lone ? byte gets none until the newline
            // added by send("") completes its line.
            Assert.Equal(":0", send(":5\n?"));
            Assert.Equal(":00", read());
            client.GetStream().WriteByte((byte) '?');
            ui.pump(() => false, 300);
            Assert.Equal(":00", send(""));
            Assert.Equal(":00", send("?"));

            // !hide hides the form, and closing the client shows it again.
            send("!hide", false);
            Assert.False(f.Visible);
            client.Close();
            Assert.True(ui.pump(() => f.Visible, 3000));
        }

        [Fact]
        public void RefusesOtherHosts()
        {
            IPAddress own = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address)
                .First(a => a.AddressFamily == AddressFamily.InterNetwork);
            Assert.Throws<SocketException>(() => new TcpClient(own.ToString(), MainForm.tcpport));
        }

        [Fact]
        public void StopEndsTheRun()
        {
            send("!start", false);
            Assert.Equal(":01", send("?"));
            send("!stop", false);
            Assert.True(ui.pump(() => f.errmsg.Text == "Run ended"));
            Assert.Equal(":00", send("?"));
            // !stop ends the run at step 1, and sent: is not among the board's lines.
            Assert.DoesNotContain("sent:", b.lines);
        }
    }
}
