/*
 * Calls Template.SalvarDados directly against a fresh database and checks three tables. It writes
 * a user row per card found in Cartoes, a queue row per terminal with Acao 0 for pending, and
 * user-to-terminal links. The tests also check that database errors reach the caller as
 * SqlException and that no connection stays open afterwards.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Net.NetworkInformation;
using Xunit;

namespace Captura_Leitor_USB_LM.Tests
{
    public class TemplateTests
    {
        /// <summary>
        /// Fixed login and card 9386. The terminal numbers become NumeroInner, one queue row each.
        /// </summary>
        static Template Digital(Database db, string template1, string template2, params int[] terminals)
        {
            return new Template
            {
                tipoBanco = 1, banco = db.Address, usuario_banco = "sa", senha = "x", numeroFisico = "9386",
                Template1 = template1, Template2 = template2, NumeroInner = new List<int>(terminals)
            };
        }

        [Fact]
        public void SalvarDados_replaces_the_cards_user_and_queues_and_links_both_templates_for_each_terminal()
        {
            using (var db = new Database())
            {
                db.Rows("INSERT INTO Cartoes VALUES (42, '9386')");
                // The second save has new templates. Replacing must leave one user row and one
                // queue row per terminal, with no duplicates.
                Digital(db, "A1", "A2", 7, 8).SalvarDados();
                Digital(db, "B1", "B2", 7, 8).SalvarDados();

                // The empty fields are Senha and master, which are null.
                Assert.Equal(new[] { "42|9386|||B1|B2" }, db.Rows("SELECT Cod_Pessoa, Cartao, Senha, master, Template1, Template2 FROM UsuariosBioSagem"));
                Assert.Equal(new[] { "7|9386|B1|B2|0", "8|9386|B1|B2|0" }, db.Rows("SELECT * FROM TemplatesHamsterSagem ORDER BY NumInner"));
                // The subquery assumes exactly one user row, the one just saved.
                Assert.Equal(new[] { "7", "8" }, db.Rows("SELECT NumeroInner FROM UsuariosEspecificosBioSagem WHERE CodigoUsuario = (SELECT Codigo FROM UsuariosBioSagem) ORDER BY 1"));
            }
        }

        [Fact]
        public void SalvarDados_for_a_card_not_in_Cartoes_writes_only_the_queue()
        {
            using (var db = new Database())
            {
                // With no Cartoes row there is no person, so only the queue is written.
                Digital(db, "A1", "A2", 7).SalvarDados();

                Assert.Equal(new[] { "7|9386|A1|A2|0" }, db.Rows("SELECT * FROM TemplatesHamsterSagem"));
                Assert.Empty(db.Rows("SELECT * FROM UsuariosBioSagem"));
                Assert.Empty(db.Rows("SELECT * FROM UsuariosEspecificosBioSagem"));
            }
        }

        [Fact]
        public void SalvarDados_replaces_only_the_pending_queue_row()
        {
            using (var db = new Database())
            {
                // A pending row and a sent row on terminal 7, plus a pending row on terminal 8.
                // Only the first should be replaced.
                db.Rows("INSERT INTO TemplatesHamsterSagem VALUES (7, '9386', 'old', 'old', 0), (7, '9386', 'sent', 'sent', 1), (8, '9386', 'other', 'other', 0)");
                Digital(db, "A1", "A2", 7).SalvarDados();

                Assert.Equal(new[] { "7|9386|A1|A2|0", "7|9386|sent|sent|1", "8|9386|other|other|0" },
                    db.Rows("SELECT * FROM TemplatesHamsterSagem ORDER BY NumInner, Acao"));
            }
        }

        [Fact]
        public void SalvarDados_passes_on_the_database_error()
        {
            using (var db = new Database())
            {
                // The statement then fails in SQLite with a message naming the table. The server
                // returns it as a class-16 error, which SqlClient raises as SqlException.
                db.Rows("DROP TABLE TemplatesHamsterSagem");
                var error = Assert.Throws<SqlException>(() => Digital(db, "A1", "A2", 7).SalvarDados());
                Assert.Contains("TemplatesHamsterSagem", error.Message);
            }
        }

        [Fact]
        public void SalvarDados_closes_its_connection_whether_it_saves_or_fails()
        {
            using (var db = new Database())
            {
                Digital(db, "A1", "A2", 7).SalvarDados();
                db.Rows("DROP TABLE TemplatesHamsterSagem");
                Assert.Throws<SqlException>(() => Digital(db, "A1", "A2", 7).SalvarDados());
                // Clearing the pools closes idle pooled connections. Any connection still
                // Established to the server afterwards is one that SalvarDados never closed,
                // whether the save succeeded or failed.
                SqlConnection.ClearAllPools();

                Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(),
                    c => c.RemoteEndPoint.Port == db.Server.Port && c.State == TcpState.Established);
            }
        }
    }
}
