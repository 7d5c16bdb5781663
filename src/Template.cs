/*
 * Writes two captured fingerprint templates for a card number to either SQL Server or an Access
 * file through the common IDbConnection interfaces. SalvarDados looks up the card's person and
 * replaces that card's row in UsuariosBioSagem. Then, for each terminal in NumeroInner, it
 * replaces the pending template rows and links the biometric user to that terminal. Every property
 * must be set first, and NumeroInner must not be null.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;

namespace Captura_Leitor_USB_LM
{
    public class Template
    {
        public string numeroFisico { get; set; }
        public string Template1 { get; set; }
        public string Template2 { get; set; }
        public int tipoBanco { get; set; }
        public string banco { get; set; }
        public string usuario_banco { get; set; }
        public string senha { get; set; }
        public List<int> NumeroInner { get; set; }

        /// <summary>
        /// Template rows are written for every terminal even when the card is unknown. Only the
        /// UsuariosBioSagem replacement and the terminal links depend on finding the card.
        /// </summary>
        public void  SalvarDados()
        {
            int codUsuario = 0;
            int CodUsuarioBio = 0;
            IDbConnection conn = null;
            IDbCommand cmd = null;
            IDataReader rs = null;
            try
            {
                // 1 selects SQL Server. Any other value opens BeltaTix.mdb inside the folder given
                // in banco.
                if (tipoBanco == 1)
                {
                    conn = new SqlConnection("Server=" + banco + "; Database=BeltaTix; Uid=" + usuario_banco + "; Pwd= " + senha + ";");
                    cmd = new SqlCommand();
                    conn.Open(); 
                }
                else
                {
                     conn = new OleDbConnection(@"Provider=Microsoft.Jet.OLEDB.4.0;Data Source= " + banco + @"\BeltaTix.mdb;Jet OLEDB:Database Password= " + ConfigurationManager.AppSettings["senha_mdb"] + ";");
                    conn.Open();
                    cmd = new OleDbCommand();
                }
                    cmd.Connection = conn;

                cmd.CommandText = "Select  Cod_Pessoa From Cartoes where CodigoDeBarras = @p0 ";
                DefinirParametros(cmd, numeroFisico);
                rs = cmd.ExecuteReader();

                if (rs.Read())
                {
                    codUsuario = rs.GetInt32(0);
                    // The reader is closed before the command is reused, because the connection
                    // cannot run another statement while a reader is open.
                    rs.Close();
                    cmd.CommandText = "delete from UsuariosBioSagem Where Cartao = @p0";
                    DefinirParametros(cmd, numeroFisico);
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "Insert into UsuariosBioSagem (Cod_Pessoa, Cartao, Senha, master, Template1, Template2) values(@p0, @p1, '', '', @p2, @p3) ";
                    DefinirParametros(cmd, codUsuario, numeroFisico, Template1, Template2);
                    cmd.ExecuteNonQuery();
                    // The new row's Codigo is read back by card number so it can be linked to each
                    // terminal below. If no row comes back, CodUsuarioBio stays 0 and no links are
                    // inserted.
                    cmd.CommandText = "Select Codigo From UsuariosBioSagem where Cartao = @p0 ";
                    DefinirParametros(cmd, numeroFisico);
                    rs = cmd.ExecuteReader();
                    if (rs.Read())
                    {
                        CodUsuarioBio = rs.GetInt32(0);
                    }
                }
                // Closes whichever reader is still open before the loop runs more statements: the
                // card lookup when the card was not found, otherwise the Codigo lookup.
                rs.Close();
                for (int i = 0; i < NumeroInner.Count; i++)
                {
                    // Only the Acao 0 rows for this terminal and card are removed, so rows with
                    // other Acao values stay alongside the new one.
                    cmd.CommandText = "delete from TemplatesHamsterSagem Where numInner = @p0 and usuario = @p1 and Acao = 0";
                    DefinirParametros(cmd, NumeroInner[i], numeroFisico);
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "INSERT INTO TemplatesHamsterSagem (NumInner, Usuario, Template , Template2, Acao) VALUES ( @p0 , @p1 , @p2 , @p3, 0)";
                    DefinirParametros(cmd, NumeroInner[i], numeroFisico, Template1, Template2);
                    cmd.ExecuteNonQuery();
                    if (CodUsuarioBio != 0)
                    {
                        cmd.CommandText = "INSERT INTO UsuariosEspecificosBioSagem (CodigoUsuario, NumeroInner) VALUES ( @p0 , @p1)";
                        DefinirParametros(cmd, CodUsuarioBio, NumeroInner[i]);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is written to the console and rethrown for the caller to show. The
                // finally block closes the reader and the connection either way.
                Console.WriteLine(ex.Message);
                throw ex;
            }
            finally
            {
                if (rs != null) rs.Close();
                if (conn != null) conn.Close();
            }
        }

        private static void DefinirParametros(IDbCommand cmd, params object[] valores)
        {
            cmd.Parameters.Clear();
            for (int i = 0; i < valores.Length; i++)
            {
                IDbDataParameter parametro = cmd.CreateParameter();
                parametro.ParameterName = "@p" + i;
                parametro.Value = valores[i] ?? string.Empty;
                cmd.Parameters.Add(parametro);
            }
        }
    }
}
