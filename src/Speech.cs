/*
 * Speaks text for screen-reader users: through the NVDA controller library when NVDA answers,
 * otherwise as a UI Automation notification raised from Owner. Once a call into the library fails,
 * nvdaMissing stays set for the rest of the run, and every later call goes straight to
 * notifications. Until Owner holds a control with a created handle, notifications are dropped
 * without error.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RadioGo
{
    internal static class Speech
    {
        // Speaks through NVDA when it is running, otherwise through UI Automation notifications.
        [DllImport("nvdaControllerClient64.dll", CharSet = CharSet.Unicode)]
        private static extern int nvdaController_speakText(string text);

        [DllImport("nvdaControllerClient64.dll")]
        private static extern int nvdaController_cancelSpeech();

        [DllImport("nvdaControllerClient64.dll")]
        private static extern int nvdaController_testIfRunning();

        /// <summary>
        /// Set after any failed call into the library, such as a missing DLL; it is never cleared
        /// again.
        /// </summary>
        private static bool nvdaMissing;

        public static bool NvdaRunning()
        {
            if (nvdaMissing) return false;
            try
            {
                // The controller returns 0 when NVDA is running; any other value means it is not.
                return nvdaController_testIfRunning() == 0;
            }
            catch (Exception)
            {
                nvdaMissing = true;
                return false;
            }
        }

        /// <summary>
        /// Blank text is ignored. With interrupt, NVDA's current speech is cancelled, or the
        /// notification asks for only the most recent one to be read.
        /// </summary>
        public static void Say(string text, bool interrupt = true)
        {
            if (string.IsNullOrWhiteSpace(text)) return;

            if (NvdaRunning())
            {
                try
                {
                    if (interrupt) nvdaController_cancelSpeech();
                    nvdaController_speakText(text);
                    return;
                }
                catch (Exception)
                {
                    // fall through to winforms
                    nvdaMissing = true;
                }
            }

            Notify(text, interrupt);
        }

        /// <summary>
        /// Set by the caller. It is read once into a local in Notify so that checking and using it
        /// see the same control.
        /// </summary>
        public static Control Owner;

        private static void Notify(string text, bool interrupt)
        {
            Control owner = Owner;
            if (owner == null || owner.IsDisposed || !owner.IsHandleCreated) return;
            try
            {
                owner.AccessibilityObject.RaiseAutomationNotification(
                    System.Windows.Forms.Automation.AutomationNotificationKind.Other,
                    interrupt ? System.Windows.Forms.Automation.AutomationNotificationProcessing.ImportantMostRecent
                              : System.Windows.Forms.Automation.AutomationNotificationProcessing.All,
                    text);
            }
            catch (Exception) { }
        }
    }
}
