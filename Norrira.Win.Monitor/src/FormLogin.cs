/*
 * Builds a fixed-size modal dialog entirely in code, with three text boxes filled from the
 * manager's MyConfig and null shown as empty. The OK handler copies all three boxes into MyConfig
 * and writes them before it sets DialogResult, and setting DialogResult closes a form shown with
 * ShowDialog. AcceptButton and CancelButton bind Enter to OK and Escape to Abbrechen.
 */
using System.Drawing;
using System.Windows.Forms;
using Norrira.Win.Monitor.Main;

namespace Norrira.Win.Monitor;

/// <summary>
/// Asks for Client-ID, user name and password, filled from MyConfig. OK stores the three values
/// through MyConfig.WriteConfig, which encrypts the password; Cancel stores nothing.
/// </summary>
internal sealed class FormLogin : Form
{
    public FormLogin(Manager manager)
    {
        Text = "Norrira Anmeldung";
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 180);

        TextBox clientIdTextBox = new()
        {
            Name = "clientIdTextBox",
            Location = new Point(140, 20),
            Size = new Size(260, 23),
            Text = manager.MyConfig.ClientId ?? ""
        };
        TextBox userNameTextBox = new()
        {
            Name = "userNameTextBox",
            Location = new Point(140, 55),
            Size = new Size(260, 23),
            Text = manager.MyConfig.UserName ?? ""
        };
        // The stored password goes into the box masked by UseSystemPasswordChar, so pressing OK
        // without typing writes the same text back.
        TextBox passwordTextBox = new()
        {
            Name = "passwordTextBox",
            Location = new Point(140, 90),
            Size = new Size(260, 23),
            UseSystemPasswordChar = true,
            Text = manager.MyConfig.Password ?? ""
        };

        Button okButton = new()
        {
            Name = "okButton",
            Location = new Point(180, 135),
            Size = new Size(105, 30),
            Text = "OK"
        };
        okButton.Click += (_, _) =>
        {
            // Boxes are copied as they stand, so an empty box is stored as an empty string, and a
            // null value read at start comes back as empty.
            manager.MyConfig.ClientId = clientIdTextBox.Text;
            manager.MyConfig.UserName = userNameTextBox.Text;
            manager.MyConfig.Password = passwordTextBox.Text;
            manager.MyConfig.WriteConfig();
            // This runs only after WriteConfig returns, so if WriteConfig throws the dialog stays
            // open while MyConfig already holds the new values.
            DialogResult = DialogResult.OK;
        };

        // Its DialogResult closes the modal dialog without a Click handler, so nothing is copied
        // into MyConfig.
        Button cancelButton = new()
        {
            Name = "cancelButton",
            DialogResult = DialogResult.Cancel,
            Location = new Point(295, 135),
            Size = new Size(105, 30),
            Text = "Abbrechen"
        };

        Controls.AddRange(
        [
            new Label { AutoSize = true, Location = new Point(20, 23), Text = "Client-ID:" },
            clientIdTextBox,
            new Label { AutoSize = true, Location = new Point(20, 58), Text = "Benutzername:" },
            userNameTextBox,
            new Label { AutoSize = true, Location = new Point(20, 93), Text = "Passwort:" },
            passwordTextBox,
            okButton,
            cancelButton
        ]);
        AcceptButton = okButton;
        CancelButton = cancelButton;
    }
}
