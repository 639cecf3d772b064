/*
 * Starts the tray form only after taking an exclusive lock file in the user's local application
 * data folder, so each Windows user runs at most one instance. Any other start shows an
 * information box and exits.
 */
using System.IO;
using Norrira.Tools;

namespace Norrira.Win.Monitor;

internal static class Program
{
    /// <summary>
    /// Kept open for the whole process, since closing it releases the lock. The operating system
    /// releases it when the process ends.
    /// </summary>
    private static FileStream? _singleUserInstanceLock;

    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();

        if (!TryAcquireSingleUserInstanceLock())
        {
            MessageBox.Show(
                "Norrira Monitor läuft für diesen Windows-Benutzer bereits.",
                "Norrira Monitor",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        Application.Run(new FormMonitor());
    }

    private static bool TryAcquireSingleUserInstanceLock()
    {
        try
        {
            var logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Norrira", "Monitor");
            Directory.CreateDirectory(logFolder);
            var lockPath = Path.Combine(logFolder, "Norrira.WinMonitor.lock");

            // FileShare.None makes a second open of the same file throw IOException while this
            // stream is open, and that maps to false below.
            _singleUserInstanceLock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            _singleUserInstanceLock.SetLength(0);
            using var writer = new StreamWriter(_singleUserInstanceLock, new System.Text.UTF8Encoding(false), 1024, leaveOpen: true);
            writer.WriteLine(System.Diagnostics.Process.GetCurrentProcess().Id);
            writer.WriteLine($"{Environment.UserDomainName}\\{Environment.UserName}");
            writer.Flush();
            _singleUserInstanceLock.Position = 0;
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
    }
}
