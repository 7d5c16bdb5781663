/*
 * Captures one fingerprint template from the first connected reader through the Morpho acquisition
 * library. Both public methods discover the reader the same way: list the available component
 * types, rebuild the component for the first type, then list its connected devices. A failure at
 * any step throws an exception whose message comes from Utils.ResolveResString. CapturarBio then
 * applies fixed settings, enrolls, and returns the template as an uppercase hex string.
 */
using System;
using Morpho.MorphoAcquisition;

namespace Captura_Leitor_USB_LM
{
    public class LeitoLM
    {
          /// <summary>
          /// Returns the name of the first available component type once at least one type exists
          /// and the device list is not null; otherwise it throws with message 3.
          /// </summary>
          public static string VerificaDispositivos()
          {
              MorphoAcquisitionComponent dispositivo = new MorphoAcquisitionComponent();
              DeviceType[] dispos = dispositivo.CheckAvailableComponents();
              if (dispos == null || dispos.Length == 0)
                  throw new Exception(Utils.ResolveResString(3));

              // The parameterless instance only lists component types, so the device list comes
              // from an instance built for a specific type, here the first one.
              dispositivo = new MorphoAcquisitionComponent(dispos[0]);
              String[] devs = dispositivo.GetConnectedDevices();
              if (devs == null)
                  throw new Exception(Utils.ResolveResString(3));

              foreach (DeviceType deviceType in dispos)
                  return deviceType.ToString();

              throw new Exception(Utils.ResolveResString(3));
          }

          public static string CapturarBio()
        {
            MorphoAcquisitionComponent dispositivo = new MorphoAcquisitionComponent();
            DeviceType[] dispos = dispositivo.CheckAvailableComponents();
            if (dispos == null || dispos.Length == 0)
                throw new Exception(Utils.ResolveResString(4));

            dispositivo = new MorphoAcquisitionComponent(dispos[0]);
            String[] devs = dispositivo.GetConnectedDevices();
            if (devs == null || devs.Length == 0)
                throw new Exception(Utils.ResolveResString(5));

            // When several readers are attached, only the first listed name is used.
            dispositivo.DeviceName = devs[0];
            ConfiguraComponente(ref dispositivo);
            EnrollmentResult result = dispositivo.RunEnroll();

            if (result == null)
                throw new Exception(Utils.ResolveResString(4));
            // Each known failure status has its own message: capture timeout gives 6, no hit 7,
            // user cancel 8 and general timeout 9. Any other status that is not OK gives 10.
            if (result.Status == ErrorCodes.MORPHO_CAPTURE_TIMEOUT)
                throw new Exception(Utils.ResolveResString(6));
            if (result.Status == ErrorCodes.MORPHO_NO_HIT_FOUND)
                throw new Exception(Utils.ResolveResString(7));
            if (result.Status == ErrorCodes.MORPHO_USER_CANCEL)
                throw new Exception(Utils.ResolveResString(8));
            if (result.Status == ErrorCodes.MORPHO_TIMEOUT)
                throw new Exception(Utils.ResolveResString(9));
            if (result.Status != ErrorCodes.MORPHO_OK)
                throw new Exception(Utils.ResolveResString(10));

            // The template is copied into a fixed 256-byte buffer, so a shorter one is
            // zero-padded; a 200-byte template gives 512 hex characters, and the last 112 of them
            // are '0'.
            Byte[] template = new Byte[256];
            Array.Copy(result.Template, template, result.Template.Length);

            return BitConverter.ToString(template).Replace("-", "");
        }

        private static void ConfiguraComponente(ref MorphoAcquisitionComponent AcqComponent)
        {
            AcqComponent.CoderAlgorithm = CoderAlgorithm.MPC512;
            AcqComponent.TemplateFormat = TemplateFormat.MORPHO_PK_COMP_NS;
            AcqComponent.JuvenileMode = false;
            AcqComponent.LiveQualityThreshold = 60;
            AcqComponent.RetryAcquisition = true;
            AcqComponent.AcceptBadQualityEnrollment = false;
            AcqComponent.ShowLiveQualityBar = false;
            AcqComponent.ShowLiveQualityThreshold = false;
            AcqComponent.Timeout = 15;
            AcqComponent.TimeoutQualityCoder = 500;
            AcqComponent.SecurityLevel = SecurityLevel.NORMAL;
            AcqComponent.LiveImage = true;
            AcqComponent.SetCulture("pt-PT");
            AcqComponent.Consolidation = true;
        }

    }
}
