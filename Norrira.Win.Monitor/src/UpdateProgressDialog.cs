/*
 * Shows download progress for an update and routes cancellation to a caller-supplied callback.
 * ShowProgress maps each MonitorUpdateProgress stage onto the bar and the status text. Two flags
 * decide whether the window may close: _installerStarted is set by the StartingInstaller stage,
 * and _operationFinished by CloseWhenOperationFinished. Until one of them is set, every close
 * attempt except a Windows shutdown is vetoed and turned into a cancel request. The owner
 * therefore has to call CloseWhenOperationFinished once the operation ends, or the window cannot
 * be closed.
 */
using System.Drawing;
using System.Windows.Forms;
using Norrira.Win.Monitor.Updates;

namespace Norrira.Win.Monitor;

internal sealed class UpdateProgressDialog : Form
{
    private readonly Label _statusLabel;
    private readonly ProgressBar _progressBar;
    private readonly Button _cancelButton;
    /// <summary>
    /// Once set, closing is no longer vetoed and the cancel button stays disabled.
    /// </summary>
    private bool _installerStarted;
    private bool _operationFinished;

    public UpdateProgressDialog(Action cancel)
    {
        Text = "Norrira Monitor Update";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(510, 145);

        _statusLabel = new Label
        {
            Name = "updateStatusLabel",
            AutoSize = false,
            Location = new Point(20, 20),
            Size = new Size(470, 48),
            Text = "Update wird vorbereitet."
        };
        _progressBar = new ProgressBar
        {
            Name = "updateProgressBar",
            Location = new Point(20, 76),
            Size = new Size(470, 23),
            Minimum = 0,
            Maximum = 100
        };
        _cancelButton = new Button
        {
            Name = "cancelUpdateButton",
            Text = "Abbrechen",
            Location = new Point(370, 108),
            Size = new Size(120, 28)
        };
        // Disables the button first so it cannot fire cancel twice. The form stays open until the
        // owner closes it.
        _cancelButton.Click += (_, _) =>
        {
            _cancelButton.Enabled = false;
            _statusLabel.Text = "Download wird abgebrochen.";
            cancel();
        };
        // For example, if the user clicks the title-bar close box during a download, the reason is
        // UserClosing and both flags are false, so the close is cancelled and cancel() runs. Each
        // further attempt calls cancel() again.
        FormClosing += (_, eventArgs) =>
        {
            if (eventArgs.CloseReason != CloseReason.WindowsShutDown &&
                !_installerStarted &&
                !_operationFinished)
            {
                eventArgs.Cancel = true;
                _cancelButton.Enabled = false;
                _statusLabel.Text = "Download wird abgebrochen.";
                cancel();
            }
        };
        Controls.AddRange(
        [
            _statusLabel,
            _progressBar,
            _cancelButton
        ]);
    }

    public void ShowProgress(MonitorUpdateProgress progress)
    {
        // Progress reported after the form is disposed is ignored. Stages not listed in the switch
        // also change nothing.
        if (IsDisposed)
        {
            return;
        }

        switch (progress.Stage)
        {
            case MonitorUpdateStage.Downloading:
                // A total of zero gives 0 and avoids dividing by zero. Min caps the value at 100
                // if more bytes arrive than announced. For example, 5,242,880 of 20,971,520 bytes
                // gives 524,288,000 / 20,971,520 = 25.
                var percentage = progress.TotalBytes == 0
                    ? 0
                    : (int)Math.Min(
                        100L,
                        progress.DownloadedBytes * 100L / progress.TotalBytes);
                _progressBar.Value = percentage;
                _statusLabel.Text =
                    $"Download: {percentage} % " +
                    $"({ToMegabytes(progress.DownloadedBytes):0.0} von {ToMegabytes(progress.TotalBytes):0.0} MB)";
                break;
            case MonitorUpdateStage.Verifying:
                _progressBar.Value = 100;
                _statusLabel.Text = "Installationsdatei wird geprüft.";
                break;
            case MonitorUpdateStage.StartingInstaller:
                _installerStarted = true;
                _progressBar.Value = 100;
                // Cancelling is no longer offered once the installer is being started.
                _cancelButton.Enabled = false;
                _statusLabel.Text = "Installation wird gestartet. Bestätigen Sie Windows bei Bedarf.";
                break;
        }
    }

    public void CloseWhenOperationFinished()
    {
        // The flag must be set before Close, or the FormClosing handler would veto the close and
        // call cancel.
        _operationFinished = true;
        Close();
    }

    /// <summary>
    /// Uses 1,024-based units, so 1,572,864 bytes becomes 1.5.
    /// </summary>
    private static double ToMegabytes(long bytes) => bytes / 1024d / 1024d;
}
