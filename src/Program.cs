/*
 * Fills one shared Template from the command-line arguments or, when there are none, from the
 * application settings, then captures two fingerprints and stores them. Exceptions from reading
 * the arguments are shown with an "Erro" prefix, while capture and save errors are shown by
 * CapturarDigital.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Windows.Forms;

namespace Captura_Leitor_USB_LM
{
    static class Program
    {
        static Template digital = new Template(); 
        [STAThread]
        static void Main(string[] args)
        {
            try
            {
                digital.NumeroInner = new List<int>();
                // With no arguments, the connection values of the settings (App.config), language 1
                // and terminal 7 are used.
                if (args.Count() == 0)
                {
                    digital.tipoBanco = 1;
                    digital.banco = ConfigurationManager.AppSettings["banco"];
                    digital.usuario_banco = ConfigurationManager.AppSettings["usuario_banco"];
                    digital.senha = ConfigurationManager.AppSettings["senha"];
                    digital.numeroFisico = "9386";
                    Utils.idioma = 1;
                    digital.NumeroInner.Add(7);
                    CapturarDigital();
                }
                else if (args.Count() > 0)
                {
                    // Arguments are positional: storage type, language, server or folder, user,
                    // password, card number, then the terminal numbers. For example, "1 3
                    // My*Server sa pw 123 7 8" gives banco "My Server", language 3 and NumeroInner
                    // [7, 8]. With fewer than six arguments, an index throws and the catch below
                    // reports it.
                    digital.tipoBanco = Convert.ToInt32(args[0]);
                    Utils.idioma = Convert.ToInt32(args[1]);
                    digital.banco = args[2].Replace('*', ' ');
                    digital.usuario_banco = args[3];
                    digital.senha = args[4];
                    digital.numeroFisico = args[5];
                    for (int i = 6; i < args.Count(); i++)
                    {
                        digital.NumeroInner.Add(Convert.ToInt32(args[i]));
                    }
                    CapturarDigital();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro " + ex.Message);
            }
        }


        static void CapturarDigital()
        {
            try
            {
                // Data is saved only after both captures succeed. A failure in either one skips
                // SalvarDados and leaves the stored rows as they were.
                digital.Template1 = LeitoLM.CapturarBio();
                MessageBox.Show(Utils.ResolveResString(1));
                digital.Template2 = LeitoLM.CapturarBio();
                digital.SalvarDados();
                MessageBox.Show(Utils.ResolveResString(2));
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

    }
}
