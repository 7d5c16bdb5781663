// STAND-IN for the USB fingerprint reader's SDK (a device), written for this project from its callers;
// it is not the maker's code and its values are its own. The reader is a text file named by the
// environment variable MORPHO_READER: unset, no component is available; file missing, no device is
// connected; otherwise one device, and each RunEnroll in the process takes the file's next line:
// hex digits are the template the finger gives (MORPHO_OK), an ErrorCodes name or a number is that
// status with no template, and past the last line the capture times out (MORPHO_CAPTURE_TIMEOUT).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Morpho.MorphoAcquisition
{
    public enum DeviceType { USB_READER = 1 }

    public enum ErrorCodes { MORPHO_OK = 0, MORPHO_CAPTURE_TIMEOUT = 1, MORPHO_NO_HIT_FOUND = 2, MORPHO_USER_CANCEL = 3, MORPHO_TIMEOUT = 4 }

    public enum CoderAlgorithm { MPC512 = 1 }

    public enum TemplateFormat { MORPHO_PK_COMP_NS = 1 }

    public enum SecurityLevel { NORMAL = 1 }

    public class EnrollmentResult
    {
        public ErrorCodes Status { get; set; }
        public byte[] Template { get; set; }
    }

    public class MorphoAcquisitionComponent
    {
        // Lines already taken from each reader file in this process.
        private static readonly Dictionary<string, int> linesTaken = new Dictionary<string, int>();

        public MorphoAcquisitionComponent() { }
        // One reader only, so the component type chooses nothing.
        public MorphoAcquisitionComponent(DeviceType type) { }

        public string DeviceName { get; set; }
        public CoderAlgorithm CoderAlgorithm { get; set; }
        public TemplateFormat TemplateFormat { get; set; }
        public bool JuvenileMode { get; set; }
        public int LiveQualityThreshold { get; set; }
        public bool RetryAcquisition { get; set; }
        public bool AcceptBadQualityEnrollment { get; set; }
        public bool ShowLiveQualityBar { get; set; }
        public bool ShowLiveQualityThreshold { get; set; }
        public int Timeout { get; set; }
        public int TimeoutQualityCoder { get; set; }
        public SecurityLevel SecurityLevel { get; set; }
        public bool LiveImage { get; set; }
        public bool Consolidation { get; set; }

        private static string ReaderFile { get { return Environment.GetEnvironmentVariable("MORPHO_READER"); } }

        // The stand-in shows no text of its own.
        public void SetCulture(string culture) { }

        public DeviceType[] CheckAvailableComponents()
        {
            return ReaderFile == null ? new DeviceType[0] : new[] { DeviceType.USB_READER };
        }

        public string[] GetConnectedDevices()
        {
            string file = ReaderFile;
            return file != null && File.Exists(file) ? new[] { Path.GetFileName(file) } : new string[0];
        }

        public EnrollmentResult RunEnroll()
        {
            string file = Path.GetFullPath(ReaderFile);
            string[] lines = File.ReadAllLines(file);
            int taken;
            lock (linesTaken)
            {
                linesTaken.TryGetValue(file, out taken);
                linesTaken[file] = taken + 1;
            }
            if (taken >= lines.Length)
                return new EnrollmentResult { Status = ErrorCodes.MORPHO_CAPTURE_TIMEOUT };

            string line = lines[taken].Trim();
            if (line.Length > 0 && line.Length % 2 == 0 && line.All(Uri.IsHexDigit))
            {
                byte[] template = new byte[line.Length / 2];
                for (int i = 0; i < template.Length; i++)
                    template[i] = Convert.ToByte(line.Substring(2 * i, 2), 16);
                return new EnrollmentResult { Status = ErrorCodes.MORPHO_OK, Template = template };
            }
            return new EnrollmentResult { Status = (ErrorCodes)Enum.Parse(typeof(ErrorCodes), line) };
        }
    }
}
