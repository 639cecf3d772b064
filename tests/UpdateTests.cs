/*
 * Tests FormMonitor's update check. Its private static version comparison is called through
 * reflection. The private async check runs on FormsThread with a Norrira.ini, written before the
 * form is built, whose MonitorReleaseUrl points either at a LocalServer or at a port nothing
 * listens on. CheckForUpdates pumps messages while the task runs, and a form timer closes any
 * failure dialog and records the log path it showed.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Norrira.Tools;
using Norrira.Win.Monitor;
using Xunit;

namespace Norrira.Tests;

public class UpdateTests
{
    private static bool IsNewer(string latest, string current)
        => (bool)typeof(FormMonitor).GetMethod("IsNewerVersion", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { latest, current })!;

    /// <summary>
    /// Runs FormMonitor's update check and pumps the form's messages until it ends, as the
    /// program's message loop would.
    /// </summary>
    private static void CheckForUpdates(FormMonitor form, bool manual)
    {
        // The check's continuations are posted to this forms thread, so the loop has to pump them
        // with DoEvents; a plain wait on the task would never finish. GetResult then rethrows any
        // failure from the check.
        var check = (Task)typeof(FormMonitor).GetMethod("CheckForUpdatesAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(form, new object[] { manual })!;
        while (!check.IsCompleted)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        check.GetAwaiter().GetResult();
    }

    [Fact]
    public void VersionRules()
    {
        // Versions are compared part by part as numbers, so 0.9.12 is older than 1.0.0. A suffix
        // such as -beta makes 1.1.0-beta newer than 1.0.0, but 1.0.0-beta is not.
        Assert.True(IsNewer("1.0.1", "1.0.0"));
        Assert.False(IsNewer("1.0.0", "1.0.0"));
        Assert.False(IsNewer("0.9.12", "1.0.0"));
        Assert.True(IsNewer("1.1.0-beta", "1.0.0"));
        Assert.False(IsNewer("1.0.0-beta", "1.0.0"));
        // A latest version that cannot be read is never newer, while any readable one is newer
        // than a current version that cannot be read.
        Assert.False(IsNewer("neu", "1.0.0"));
        Assert.True(IsNewer("0.0.1", "unbekannt"));
    }

    [Fact]
    public void ACheckAgainstANewerReleaseOffersItsDownload()
    {
        FormsThread.Run(() =>
        {
            using var server = new LocalServer(path => (200, "{\"version\":\"9.0.0\",\"downloadUrl\":\"http://127.0.0.1/dl\"}"));
            MonitorIni.Write($"[Config]\r\nMonitorReleaseUrl={server.Url}NorriraWeb/download/monitor-release\r\n");
            using var form = new FormMonitor();

            CheckForUpdates(form, manual: false);
            Assert.Equal("/NorriraWeb/download/monitor-release", server.Requests.Single().Path);
            // The download URL from the reply is kept in the form's private field.
            Assert.Equal("http://127.0.0.1/dl", typeof(FormMonitor).GetField("_latestUpdateDownloadUrl", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(form));
            Assert.Contains("Update-Prüfung: installiert=1.0.0, verfügbar=9.0.0.", MonitorIni.Log());
        });
    }

    [Fact]
    public void AFailedCheckIsLoggedAndOnlyAManualOneShowsTheFailureDialog()
    {
        FormsThread.Run(() =>
        {
            // Nothing listens on the probed port, so the request fails.
            MonitorIni.Write($"[Config]\r\nMonitorReleaseUrl=http://127.0.0.1:{LocalServer.FreePort()}/NorriraWeb/download/monitor-release\r\n");
            using var form = new FormMonitor();
            var shownPaths = new System.Collections.Generic.List<string>();
            // The timer runs on this thread and ticks while CheckForUpdates pumps messages; it
            // closes each open failure dialog after noting the log path it shows.
            using var closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += (_, _) =>
            {
                foreach (var dialog in Application.OpenForms.OfType<UpdateFailureDialog>().ToList())
                {
                    shownPaths.Add(dialog.Controls.Find("logPathTextBox", false)[0].Text);
                    dialog.Close();
                }
            };
            closer.Start();

            CheckForUpdates(form, manual: false);
            // An automatic check only writes the failure to the log and shows no dialog.
            Assert.Empty(shownPaths);
            Assert.Contains("[####] Update-Prüfung fehlgeschlagen", MonitorIni.Log());
            CheckForUpdates(form, manual: true);
            // A manual check shows exactly one dialog, and it names the current log file.
            Assert.Equal(new[] { new LogManager().CurrentLogFile }, shownPaths);
        });
    }
}
