/*
 * Creates a support bundle through SupportBundleService and reports the result to the user. On
 * success the chat shows the bundle file name and a dialog shows the full path. On failure the
 * exception is logged and a warning dialog is shown instead, so no exception leaves this method.
 */
using System;
using System.IO;

namespace ObneBex
{
    public partial class MainWindow
    {
        private void CreatePrivacySafeSupportBundle()
        {
            try
            {
                string bundle = ObneBex.Services.Diagnostics.SupportBundleService.CreateBundle();
                // Only the file name goes into the chat log, while the dialog below shows the full
                // path.
                AddSystemMessage("Privacy-safe support bundle created: " + Path.GetFileName(bundle));
                RczMessageBox.Show(
                    "Support bundle created successfully.\n\n" + bundle + "\n\nReview the files before sharing them.",
                    "Support Bundle Ready",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLogger.Error("Support bundle creation failed safely.", ex);
                RczMessageBox.Show(
                    "The support bundle could not be created. No files were uploaded or shared.",
                    "Support Bundle Failed",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
    }
}
