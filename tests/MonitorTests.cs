/*
 * Tests the login dialog, the Manager's reading of Norrira.ini and the single-instance lock. Each
 * test writes a fresh Norrira.ini through MonitorIni and builds a Manager, or a FormLogin on a
 * Manager, from it. It then checks the values in memory and what MonitorIni.Read finds in the file
 * afterwards. The form tests run on FormsThread, and the lock test reaches a private method of
 * Program through reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Norrira.Win.Monitor;
using Norrira.Win.Monitor.Main;
using Xunit;

namespace Norrira.Tests;

public class MonitorTests
{
    /// <summary>
    /// The search includes nested controls; the index throws when no control has the name.
    /// </summary>
    private static T Find<T>(Form form, string name) where T : Control => (T)form.Controls.Find(name, true)[0];

    /// <summary>
    /// A stored password carries the "$crypt$" prefix and must decrypt to the plain text through
    /// the same manager's EncodeDecode.
    /// </summary>
    private static void AssertStoredPassword(Manager manager, string password)
    {
        var stored = MonitorIni.Read(MonitorIni.UserSection, "Password");
        Assert.StartsWith("$crypt$", stored);
        Assert.Equal(password, manager.EncodeDecode.GetDecryptValue(stored));
    }

    [Fact]
    public void LoginOkStoresCredentialsWithEncryptedPassword()
    {
        FormsThread.Run(() =>
        {
            var manager = MonitorIni.Start("[Config]\r\n");
            using var dialog = new FormLogin(manager);
            dialog.Show();
            Find<TextBox>(dialog, "clientIdTextBox").Text = "monitor-1";
            Find<TextBox>(dialog, "userNameTextBox").Text = "anna";
            Find<TextBox>(dialog, "passwordTextBox").Text = "geheim";
            // The click runs the dialog's OK handler, which writes the three values into the user
            // section.
            Find<Button>(dialog, "okButton").PerformClick();

            Assert.Equal(DialogResult.OK, dialog.DialogResult);
            Assert.Equal("monitor-1", MonitorIni.Read(MonitorIni.UserSection, "ClientId"));
            Assert.Equal("anna", MonitorIni.Read(MonitorIni.UserSection, "UserName"));
            AssertStoredPassword(manager, "geheim");
        });
    }

    [Fact]
    public void LoginCancelStoresNothing()
    {
        FormsThread.Run(() =>
        {
            // The user name from the file must appear in the dialog; after it is changed, Cancel
            // must leave the file as it was.
            var manager = MonitorIni.Start("[{user}]\r\nUserName=anna\r\n");
            using var dialog = new FormLogin(manager);
            dialog.Show();
            Assert.Equal("anna", Find<TextBox>(dialog, "userNameTextBox").Text);
            Find<TextBox>(dialog, "userNameTextBox").Text = "bernd";
            Find<Button>(dialog, "cancelButton").PerformClick();

            Assert.Equal(DialogResult.Cancel, dialog.DialogResult);
            Assert.Equal("anna", MonitorIni.Read(MonitorIni.UserSection, "UserName"));
            // A key that was never written reads as "", the default that MonitorIni.Read passes.
            Assert.Equal("", MonitorIni.Read(MonitorIni.UserSection, "ClientId"));
        });
    }

    [Fact]
    public void ReadConfigEncryptsAPlainPasswordAndKeepsItPlainInMemory()
    {
        // A plain password in the file is encrypted in the file while MyConfig keeps the plain
        // value.
        var manager = MonitorIni.Start("[{user}]\r\nClientId=c\r\nUserName=anna\r\nPassword=geheim\r\n");

        Assert.Equal("geheim", manager.MyConfig.Password);
        AssertStoredPassword(manager, "geheim");
    }

    [Fact]
    public void ReadConfigGivesAnEmptyPasswordAndAnErrorForAValueItCannotDecrypt()
    {
        // A "$crypt$" value that cannot be decrypted gives an empty password and a log entry, and
        // the file keeps the value unchanged.
        var manager = MonitorIni.Start("[{user}]\r\nClientId=c\r\nUserName=anna\r\nPassword=$crypt$dGVzdA==\r\n");

        Assert.Equal("", manager.MyConfig.Password);
        Assert.Contains("Password: verschlüsselter Wert kann für Windows-Benutzer", MonitorIni.Log());
        Assert.Equal("$crypt$dGVzdA==", MonitorIni.Read(MonitorIni.UserSection, "Password"));
    }

    [Fact]
    public void ReadConfigTakesInstallerValuesOnlyForAnEmptyUserSection()
    {
        const string installer = "[User_Installer]\r\nClientId=inst\r\nUserName=setup\r\nPassword=pw\r\nWebSocketUrl=ws://127.0.0.1:5080/ws/monitor\r\nWebSocketSecret=s3\r\n";
        // With no user section, the values come from User_Installer. WebSocketSecret is written
        // into the user section and the password is stored encrypted.
        var filled = MonitorIni.Start(installer);
        Assert.Equal("inst", filled.MyConfig.ClientId);
        Assert.Equal("setup", filled.MyConfig.UserName);
        Assert.Equal("pw", filled.MyConfig.Password);
        Assert.Equal("ws://127.0.0.1:5080/ws/monitor", filled.MyConfig.WebSocketUrl);
        Assert.Equal("s3", MonitorIni.Read(MonitorIni.UserSection, "WebSocketSecret"));
        Assert.StartsWith("$crypt$", MonitorIni.Read(MonitorIni.UserSection, "Password"));

        // Once the user section has its own values, the installer's values are not taken, not even
        // its WebSocketUrl; the default URL is used instead.
        var own = MonitorIni.Start(installer + "[{user}]\r\nClientId=mine\r\nUserName=anna\r\nPassword=geheim\r\n");
        Assert.Equal("mine", own.MyConfig.ClientId);
        Assert.Equal("anna", own.MyConfig.UserName);
        Assert.Equal("wss://norrira.example/ws/monitor", own.MyConfig.WebSocketUrl);
    }

    [Fact]
    public void ReadConfigRewritesOlderQueueAndWebShellAddressesToQueueLite()
    {
        // The old queue address is rewritten to the queue-lite form and written back to [Config].
        var queue = MonitorIni.Start("[Config]\r\nWebSiteUrl=http://127.0.0.1:5080/norriraqueue/queue\r\n");
        Assert.Equal("http://127.0.0.1:5080/norriraqueue/queue-lite/", queue.MyConfig.WebSiteUrl);
        Assert.Equal(queue.MyConfig.WebSiteUrl, MonitorIni.Read("Config", "WebSiteUrl"));

        var shell = MonitorIni.Start("[Config]\r\nWebSiteUrl=http://127.0.0.1:5080/NorriraWeb/Monitor/\r\n");
        Assert.Equal("http://127.0.0.1:5080/norriraqueue/queue-lite/", shell.MyConfig.WebSiteUrl);
    }

    [Fact]
    public void ReadConfigWritesWebSocketDefaultsWhenMissing()
    {
        // A WebSocketUrl of this older form is replaced by the default, and the placeholder secret
        // is written when the key is missing.
        var manager = MonitorIni.Start("[{user}]\r\nWebSocketUrl=wss://alt.example/NorriraWeb/ws/monitor\r\n");

        Assert.Equal("wss://norrira.example/ws/monitor", manager.MyConfig.WebSocketUrl);
        Assert.Equal("wss://norrira.example/ws/monitor", MonitorIni.Read(MonitorIni.UserSection, "WebSocketUrl"));
        Assert.Equal("YOUR_WEBSOCKET_SECRET", MonitorIni.Read(MonitorIni.UserSection, "WebSocketSecret"));
    }

    [Fact]
    public void InstanceLockRefusesASecondAcquireInTheSameProcess()
    {
        var acquire = typeof(FormMonitor).Assembly.GetType("Norrira.Win.Monitor.Program")!
            .GetMethod("TryAcquireSingleUserInstanceLock", BindingFlags.NonPublic | BindingFlags.Static)!;

        // The first acquire succeeds and the lock stays held, so a second attempt from the same
        // process is refused.
        Assert.True((bool)acquire.Invoke(null, null)!);
        Assert.False((bool)acquire.Invoke(null, null)!);
    }
}
