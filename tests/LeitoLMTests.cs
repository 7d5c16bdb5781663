/*
 * Scripts the reader through the MORPHO_READER file. Each test writes the lines that the captures
 * will take, then compares LeitoLM's result, or its exception message, with Utils.ResolveResString
 * for the expected message number.
 */
using System;
using System.IO;
using Xunit;

// The reader stand-in and Utils.idioma are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Captura_Leitor_USB_LM.Tests
{
    public class LeitoLMTests
    {
        // A new reader file with these lines, one per capture.
        internal static string Reader(params string[] lines)
        {
            // Each call gets a new path, and the reader counts lines per path. So the first
            // capture always takes the first line.
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            Environment.SetEnvironmentVariable("MORPHO_READER", file);
            return file;
        }

        static string Failure(Func<string> capture)
        {
            // Assert.Throws passes only for exactly System.Exception, not a subclass.
            return Assert.Throws<Exception>(() => capture()).Message;
        }

        [Fact]
        public void CapturarBio_returns_the_template_zero_padded_as_512_hex_characters()
        {
            Reader("0A1FFF");
            // "0A1FFF" is 6 characters, and 506 zeros bring it to 512.
            Assert.Equal("0A1FFF" + new string('0', 506), LeitoLM.CapturarBio());
        }

        [Fact]
        public void CapturarBio_without_a_reader_or_a_device_shows_messages_4_and_5()
        {
            // Unset means no component. A path that doesn't exist means a component but no
            // connected device.
            Environment.SetEnvironmentVariable("MORPHO_READER", null);
            Assert.Equal(Utils.ResolveResString(4), Failure(LeitoLM.CapturarBio));

            Environment.SetEnvironmentVariable("MORPHO_READER", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
            Assert.Equal(Utils.ResolveResString(5), Failure(LeitoLM.CapturarBio));
        }

        [Theory]
        [InlineData("MORPHO_CAPTURE_TIMEOUT", 6)]
        [InlineData("MORPHO_NO_HIT_FOUND", 7)]
        [InlineData("MORPHO_USER_CANCEL", 8)]
        [InlineData("MORPHO_TIMEOUT", 9)]
        [InlineData("-1", 10)]
        public void CapturarBio_shows_the_message_of_each_failed_status(string status, int message)
        {
            Reader(status);
            Assert.Equal(Utils.ResolveResString(message), Failure(LeitoLM.CapturarBio));
        }

        [Fact]
        public void VerificaDispositivos_names_the_component_type_or_shows_message_3()
        {
            // No lines are needed: the file only has to exist, because checking devices takes no
            // capture.
            Reader();
            Assert.Equal("USB_READER", LeitoLM.VerificaDispositivos());

            Environment.SetEnvironmentVariable("MORPHO_READER", null);
            Assert.Equal(Utils.ResolveResString(3), Failure(LeitoLM.VerificaDispositivos));
        }
    }
}
