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
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
