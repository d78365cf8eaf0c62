/*
 * Drives the login dialog end to end. Each test gets a StandIn service and its own config folder.
 * Login attaches a Shown handler that fills controls and presses OK, and the test then checks the
 * client's state and what SavedAccountSettings holds. The second test logs in twice: first with
 * Remember checked, then with nothing typed, reading back what the dialog filled in itself.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CalvoLio.libCalvoLio.Tools;
using Xunit;
using CalvoLioClient = CalvoLio.libCalvoLio.CalvoLio;

// The login dialog, under Xvfb, against the stand-in, with its saved accounts in a new folder.
[Collection("CalvoLio stand-in")]
public class LoginFormTests : IDisposable
{
    private readonly StandIn standIn = new StandIn();

    public LoginFormTests()
    {
        // xUnit builds a new instance per test, so each test gets its own random folder name.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
    }

    public void Dispose()
    {
        standIn.Dispose();
    }

    // Opens the dialog, lets fill set its controls once it is shown, then presses OK.
    private static bool Login(CalvoLioClient calvoLio, Action<Control.ControlCollection> fill)
    {
        using (var form = new LoginForm(calvoLio)) {
            // The handler must be attached before Login runs, since Shown fires during Login and
            // the handler is what presses OK.
            form.Shown += (sender, e) => {
                fill(form.Controls);
                ((Button)form.Controls["buttonOK"]).PerformClick();
            };
            return form.Login();
        }
    }

    private static CalvoLioClient LoginWithPassword(bool remember)
    {
        var calvoLio = new CalvoLioClient("test-key", "tests");
        Assert.True(Login(calvoLio, controls => {
            controls["comboBoxEmail"].Text = "ana@example.com";
            controls["textBoxPassword"].Text = "secret";
            ((CheckBox)controls["checkBoxRemember"]).Checked = remember;
        }));
        return calvoLio;
    }

    [Fact]
    public void PasswordLoginSavesTheAccount()
    {
        CalvoLioClient calvoLio = LoginWithPassword(false);
        Assert.True(calvoLio.connected);
        SavedAccount saved = SavedAccountSettings.getSavedAccount("ana@example.com");
        Assert.Equal(1, saved.userID);
        // Without Remember checked, no password hash is stored.
        Assert.False(saved.hasSavedHash());
    }

    [Fact]
    public void RememberedAccountLogsInByHashNextTime()
    {
        string hash = LoginWithPassword(true).passwordHash;
        // With Remember checked, the stored hash equals the client's own.
        Assert.Equal(hash, SavedAccountSettings.getAllSavedAccounts()[0].passwordHash);

        var calvoLio = new CalvoLioClient("test-key", "tests");
        string email = null, password = null;
        Assert.True(Login(calvoLio, controls => {
            email = controls["comboBoxEmail"].Text;
            password = controls["textBoxPassword"].Text;
        }));
        // The dialog fills the saved email and a fixed password text, not the real password.
        Assert.Equal(new[] { "ana@example.com", "JUNK PASSWORD" }, new[] { email, password });
        // The second login goes through with the saved hash.
        Assert.Equal(hash, calvoLio.passwordHash);
        Assert.Equal("Ana Lima", calvoLio.displayname);
    }
}
