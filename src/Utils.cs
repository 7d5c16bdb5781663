/*
 * Looks up localized message texts by numeric id in one of four resource sets, chosen by the
 * static idioma value that Program sets at startup.
 */
using System;
using System.Resources;

namespace Captura_Leitor_USB_LM
{
    class Utils
    {
        public static int idioma = 1;
        public static string ResolveResString(int id)
        {
            try
            {
                ResourceManager rm = null;
                // Language 2 selects SPN, 3 selects ENG and 4 selects FRA. Any other value,
                // including the default 1, falls back to PT.
                switch (idioma)
                {
                    case 4:
                        rm = Properties.FRA.ResourceManager;
                        break;
                    case 2:
                        rm = Properties.SPN.ResourceManager;
                        break;
                    case 3:
                        rm = Properties.ENG.ResourceManager;
                        break;
                    default:
                        rm = Properties.PT.ResourceManager;
                        break;
                }
                try
                {
                    // Id 7 becomes the key "A007", and literal backslash-n sequences become real
                    // line breaks. A missing key returns null, so Replace throws and the fallback
                    // text is returned.
                    return rm.GetString("A" + string.Format("{0:D3}", id)).Replace(@"\n", "\n");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.StackTrace);
                    return "Não Traduzido";
                }
            }
            catch
            {
                return "Não Traduzido";
            }
        }
    }
}
