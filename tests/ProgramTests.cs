/*
 * Runs the built executable under mono, as a separate process, against a fresh database and a
 * reader file that yields two templates. It then reads the tables back to see what the run saved.
 * A loop keeps pressing Return so that message boxes cannot block the run, and a run that hangs is
 * killed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace Captura_Leitor_USB_LM.Tests
{
    // The built program, run with Mono under the display that .ci/run provides, as a user runs it.
    public class ProgramTests
    {
        /// <summary>
        /// The two reader lines, each padded with zeros to 512 characters (8 + 504).
        /// </summary>
        static readonly string Template1 = "0A1B2C3D" + new string('0', 504), Template2 = "0A1B2C3E" + new string('0', 504);
        static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Captura_Leitor_USB_LM.exe");

        // Runs the program, answering each message box with Return, for two minutes at most; true if it ended.
        static bool Run(params string[] args)
        {
            // A new file for each run: the first capture gives 0A1B2C3D and the second 0A1B2C3E. A
            // third capture would time out.
            string reader = LeitoLMTests.Reader("0A1B2C3D", "0A1B2C3E");
            // The path is quoted so that a directory with spaces stays one argument.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { "\"" + Exe + "\"" }.Concat(args))) { UseShellExecute = false };
            start.EnvironmentVariables["MORPHO_READER"] = reader;
            using (Process program = Process.Start(start))
            {
                // At most 240 waits of 500 ms, which is 120 seconds. After each wait that the
                // program survives, xdotool presses Return on the display to close any open
                // message box.
                for (int i = 0; i < 240 && !program.WaitForExit(500); i++)
                    using (Process.Start("xdotool", "key Return")) { }
                // A program still running after the loop is killed, and Run returns false so the
                // assertion fails.
                if (program.HasExited) return true;
                program.Kill();
                return false;
            }
        }

        [Fact]
        public void Started_with_arguments_it_saves_both_captures_for_each_terminal()
        {
            using (var db = new Database())
            {
                // Person 42 owns card 9386, so the save also writes the user and terminal-link
                // tables.
                db.Rows("INSERT INTO Cartoes VALUES (42, '9386')");
                Assert.True(Run("1", "3", db.Address, "sa", "x", "9386", "7", "8"));

                // One user row: Template1 from the first capture, Template2 from the second.
                Assert.Equal(new[] { "42|9386|" + Template1 + "|" + Template2 }, db.Rows("SELECT Cod_Pessoa, Cartao, Template1, Template2 FROM UsuariosBioSagem"));
                // One pending (Acao 0) queue row per terminal given as an argument.
                Assert.Equal(new[] { "7|" + Template1 + "|" + Template2, "8|" + Template1 + "|" + Template2 },
                    db.Rows("SELECT NumInner, Template, Template2 FROM TemplatesHamsterSagem WHERE Usuario = '9386' AND Acao = 0 ORDER BY 1"));
                Assert.Equal(new[] { "7", "8" }, db.Rows("SELECT NumeroInner FROM UsuariosEspecificosBioSagem ORDER BY 1"));
            }
        }

        [Fact]
        public void Started_with_a_closed_server_port_it_saves_nothing_and_ends()
        {
            // The port is bound and then released, so nothing listens on it and the connection is
            // refused. The program must still end and write nothing.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();
            using (var db = new Database())
            {
                Assert.True(Run("1", "1", "127.0.0.1," + port, "sa", "x", "9386", "7"));
                Assert.Empty(db.Rows("SELECT * FROM TemplatesHamsterSagem"));
            }
        }

        // The settings' server dbserver.example\sql2014 reaches the stand-in through the SQL Server Browser
        // look-up (UDP 1434), once .ci/run has pointed dbserver.example at this machine.
        [Fact]
        public void Started_without_arguments_it_saves_card_9386_for_terminal_7()
        {
            using (var db = new Database())
            {
                // Only this test binds the fixed UDP port 1434. Two binds of it at once would
                // fail.
                db.Server.AnswerBrowser();
                db.Rows("INSERT INTO Cartoes VALUES (42, '9386')");
                Assert.True(Run());

                // The columns of SELECT * are NumInner, Usuario, Template, Template2, Acao.
                Assert.Equal(new[] { "7|9386|" + Template1 + "|" + Template2 + "|0" }, db.Rows("SELECT * FROM TemplatesHamsterSagem"));
                Assert.Equal(new[] { "7" }, db.Rows("SELECT NumeroInner FROM UsuariosEspecificosBioSagem"));
            }
            // The server, user and password come from the settings, not from the program itself.
            string program = BitConverter.ToString(File.ReadAllBytes(Exe));
            // Each value is hex-dumped as UTF-16, the way .NET stores string literals, in the same
            // dashed form as the executable's dump. A match would mean the literal is embedded in
            // the program.
            foreach (string value in new[] { "dbserver.example", "usr_beltatix", "<db-password>" })
                Assert.DoesNotContain(BitConverter.ToString(Encoding.Unicode.GetBytes(value)), program);
        }
    }
}
