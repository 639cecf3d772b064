/*
 * Sets the Windows Forms process defaults that Main applies before any form is created.
 */
namespace Norrira.Win.Monitor;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // net48 has no Application.SetHighDpiMode; there the DPI mode is set in the app manifest.
    }
}
