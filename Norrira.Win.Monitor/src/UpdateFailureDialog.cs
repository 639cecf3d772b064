/*
 * Builds the window shown when an update check fails. It shows the log path in a read-only text
 * box that can be copied, plus buttons that run caller-supplied callbacks to open the log (or its
 * folder) or the download. Each callback runs through InvokeAction, which catches any exception
 * and puts a per-button message into a red status label instead of letting it escape. A later
 * successful run clears that label again. The close button is also the form's CancelButton, so
 * pressing Escape closes the window the same way as clicking it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;

namespace Norrira.Win.Monitor;

/// <summary>
/// The catch-all in InvokeAction is deliberate, and this attribute silences the analyzer warning
/// for the whole class.
/// </summary>
[SuppressMessage(
    "Design",
    "CA1031:Do not catch general exception types",
    Justification = "External helper processes must not crash the fallback dialog.")]
internal sealed class UpdateFailureDialog : Form
{
    public UpdateFailureDialog(
        string logPath,
        bool isLogFile,
        bool canOpenLog,
        Action openLog,
        Action openDownload,
        string? failureMessage = null)
    {
        Text = "Norrira Monitor Update";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(620, 310);

        Label messageLabel = new()
        {
            AutoSize = false,
            Location = new Point(20, 18),
            Size = new Size(580, 55),
            Text = failureMessage ?? (isLogFile
                ? "Die Update-Prüfung ist fehlgeschlagen. Öffnen Sie bei Bedarf das Monitor-Protokoll oder den aktuellen Download im Browser."
                : "Die Update-Prüfung ist fehlgeschlagen. Die Protokolldatei ist noch nicht vorhanden; bei Bedarf können Sie den Logordner oder den aktuellen Download im Browser öffnen.")
        };

        Label pathLabel = new()
        {
            AutoSize = true,
            Location = new Point(20, 87),
            Text = "Protokollpfad (kopierbar):"
        };

        // Multiline with a vertical scroll bar lets a long path wrap instead of being cut off.
        // ReadOnly blocks edits but keeps the text selectable for copying, and TabStop lets the
        // keyboard reach it.
        TextBox pathTextBox = new()
        {
            Name = "logPathTextBox",
            Location = new Point(20, 110),
            Size = new Size(580, 54),
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = logPath,
            TabStop = true
        };

        // Starts empty and is shared by both action buttons, so it only ever shows the outcome of
        // the most recent click.
        Label actionStatusLabel = new()
        {
            Name = "actionStatusLabel",
            AutoSize = false,
            ForeColor = Color.Firebrick,
            Location = new Point(20, 174),
            Size = new Size(580, 34)
        };

        Button openLogButton = new()
        {
            Name = "openLogButton",
            Location = new Point(20, 212),
            Size = new Size(150, 32),
            Text = isLogFile ? "Protokoll öffnen" : "Logordner öffnen",
            Enabled = canOpenLog
        };
        openLogButton.Click += (_, _) =>
            InvokeAction(
                openLog,
                actionStatusLabel,
                "Das Monitor-Protokoll konnte nicht geöffnet werden.");

        Button openDownloadButton = new()
        {
            Name = "openDownloadButton",
            Location = new Point(180, 212),
            Size = new Size(150, 32),
            Text = "Download öffnen"
        };
        openDownloadButton.Click += (_, _) =>
            InvokeAction(
                openDownload,
                actionStatusLabel,
                "Der Download konnte nicht geöffnet werden. Prüfen Sie die Browserzuordnung und versuchen Sie es erneut.");

        Button closeButton = new()
        {
            Name = "closeButton",
            DialogResult = DialogResult.Cancel,
            Location = new Point(450, 212),
            Size = new Size(150, 32),
            Text = "Schließen"
        };

        Controls.AddRange(
        [
            messageLabel,
            pathLabel,
            pathTextBox,
            actionStatusLabel,
            openLogButton,
            openDownloadButton,
            closeButton
        ]);
        // Maps the Escape key to a click on closeButton.
        CancelButton = closeButton;
    }

    /// <summary>
    /// Runs one button's callback and reports the result only through the label: text is cleared on
    /// success and replaced on failure. Nothing is rethrown, so the dialog stays open and usable
    /// after a failure.
    /// </summary>
    private static void InvokeAction(
        Action action,
        Label actionStatusLabel,
        string failureMessage)
    {
        try
        {
            action();
            // Clearing after a success removes a failure message left by an earlier click of
            // either button.
            actionStatusLabel.Text = string.Empty;
        }
        catch
        {
            // The exception itself is discarded, so the user sees only this fixed text and never
            // the underlying error details.
            actionStatusLabel.Text = failureMessage;
        }
    }
}
