/*
 * Checks Utils.ResolveResString: the static Utils.idioma picks the language, a literal backslash-n
 * becomes a line break, and a missing key gives a fixed text.
 */
using Xunit;

namespace Captura_Leitor_USB_LM.Tests
{
    public class UtilsTests
    {
        [Theory]
        [InlineData(1, "Digital gravada com sucesso.")]
        [InlineData(2, "Huella digital guardada con éxito.")]
        [InlineData(3, "Fingerprint saved.")]
        [InlineData(4, "Empreinte digitale enregistrée.")]
        [InlineData(9, "Digital gravada com sucesso.")]
        public void ResolveResString_reads_the_language_that_idioma_selects(int idioma, string text)
        {
            // idioma is process-wide, so finally restores 1, the Portuguese that the other tests
            // expect.
            Utils.idioma = idioma;
            try { Assert.Equal(text, Utils.ResolveResString(2)); }
            finally { Utils.idioma = 1; }
        }

        [Fact]
        public void ResolveResString_turns_a_literal_backslash_n_into_a_line_break_and_names_a_missing_key()
        {
            // Key 1 holds a literal backslash-n, and the method returns a real line break.
            Assert.Equal("Primeira leitura concluída.\nColoque o mesmo dedo no leitor novamente.", Utils.ResolveResString(1));
            // Key 11 is missing, so the method returns this text instead of throwing.
            Assert.Equal("Não Traduzido", Utils.ResolveResString(11));
        }
    }
}
