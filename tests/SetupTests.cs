/*
 * Drives the installer through its window and its entry point, then checks the files, shortcuts
 * and current-user registry values it leaves behind. RunMain calls the private Main by reflection
 * while a 300 ms WinForms timer hands the newest open form to a callback that reads or clicks it.
 * ShowForm instead builds the setup window directly, so its button clicks run synchronously inside
 * the test. Eventually polls for effects of work that carries on after a call returns. Each
 * uninstall test calls Install itself, so it doesn't rely on what another test left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// All tests share the temporary HOME, its registry and the install folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SetupTests
{
    /// <summary>
    /// The uninstall tests check this key's presence by its full path.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MiceRaid";

    /// <summary>
    /// These are read once, when the class loads, so they follow whatever HOME is set when the
    /// tests start.
    /// </summary>
    private static readonly string LocalData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    private static readonly string InstallDir = Path.Combine(LocalData, "Programs", "MiceRaid");
    private static readonly string GameExe = Path.Combine(InstallDir, "MiceRaid.exe");
    private static readonly string GameData = Path.Combine(LocalData, "MiceRaidGame");
    private static readonly string Desktop =
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    private static readonly string DesktopLink = Path.Combine(Desktop, "MiceRaid.lnk");

    public SetupTests()
    {
        // The Start Menu link lands in the working directory under Mono: keep it in the test HOME.
        Environment.CurrentDirectory = Environment.GetEnvironmentVariable("HOME");
        // One test deletes the Desktop folder, so it is recreated before every test for the
        // desktop link to have somewhere to go.
        Directory.CreateDirectory(Desktop);
    }

    /// <summary>Starts Main as the program is started; each timer tick hands the newest open form to act.</summary>
    private static void RunMain(string argument, Action<Form> act)
    {
        // Tick is raised on the thread that pumps messages, inside Main's own loop, so the
        // callback touches forms on their own thread; disposing after Invoke returns stops further
        // ticks.
        using (var timer = new System.Windows.Forms.Timer { Interval = 300 })
        {
            // The callback runs again on every tick, so it must close or answer the form, or it
            // will be handed the same one 300 ms later.
            timer.Tick += (s, e) => act(Application.OpenForms.Cast<Form>().Last());
            timer.Start();
            // Main is private, hence NonPublic; a null argument becomes an empty array, and Invoke
            // blocks until Main returns.
            typeof(Setup).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { argument == null ? new string[0] : new[] { argument } });
        }
    }

    private static Form ShowForm(bool desktop, bool launch)
    {
        var form = new SetupForm();
        form.Show();
        // The first check box is set as the desktop-shortcut option and the last as the launch
        // option.
        form.Controls.OfType<CheckBox>().First().Checked = desktop;
        form.Controls.OfType<CheckBox>().Last().Checked = launch;
        return form;
    }

    private static void Click(Form form, string text)
    {
        // Single throws when no button, or more than one, carries the text, so a renamed button
        // fails the test here.
        form.Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
    }

    private static string Status(Form form)
    {
        // The last label is read as the status line, which starts as the empty third label.
        return form.Controls.OfType<Label>().Last().Text;
    }

    private static bool Eventually(Func<bool> condition)
    {
        // Up to 100 tries 100 ms apart, about ten seconds; the final check is returned, so a
        // condition that turns true during the last sleep still counts.
        for (var i = 0; i < 100 && !condition(); i++)
        {
            Thread.Sleep(100);
        }
        return condition();
    }

    [Fact]
    public void MainOpensTheSetupWindow()
    {
        string title = null;
        Control[] controls = null;
        var logo = false;
        RunMain(null, form =>
        {
            title = form.Text;
            controls = form.Controls.Cast<Control>().ToArray();
            // Closing the window disposes the image, so it is looked at while open.
            logo = controls.OfType<PictureBox>().Single().Image != null;
            // Closing the only form ends the message loop, letting RunMain return before the
            // assertions run.
            form.Close();
        });

        Assert.Equal("Instalar MiceRaid", title);
        Assert.True(logo);
        Assert.Equal(new[] { "MiceRaid", "Servidor Privado", "" }, controls.OfType<Label>().Select(l => l.Text));
        Assert.All(controls.OfType<CheckBox>(), option => Assert.True(option.Checked));
        Assert.Equal("Instalar", controls.OfType<Button>().Single().Text);
    }

    [Fact]
    public void InstallCopiesTheGameAndRegistersIt()
    {
        var form = ShowForm(desktop: true, launch: false);
        Click(form, "Instalar");

        Assert.Equal("¡MiceRaid está instalado!", Status(form));
        Assert.True(File.Exists(GameExe));
        Assert.True(File.Exists(Path.Combine(InstallDir, "Desinstalar MiceRaid.exe")));
        foreach (var link in new[] { DesktopLink, "MiceRaid.lnk" })
        {
            Assert.Contains("TargetPath=" + GameExe, File.ReadAllLines(link));
        }
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal("MiceRaid", key.GetValue("DisplayName"));
            Assert.Equal(GameExe, key.GetValue("DisplayIcon"));
            Assert.Equal(InstallDir, key.GetValue("InstallLocation"));
            Assert.Equal("\"" + Path.Combine(InstallDir, "Desinstalar MiceRaid.exe") + "\" /uninstall",
                key.GetValue("UninstallString"));
            // Integer division by 1024: a 5000-byte executable gives 4.
            Assert.Equal((int)(new FileInfo(GameExe).Length / 1024), key.GetValue("EstimatedSize"));
            Assert.Equal(1, key.GetValue("NoModify"));
        }

        Click(form, "Cerrar");
        Assert.True(form.IsDisposed);
    }

    [Fact]
    public void InstallErrorLeavesTheButtonForARetry()
    {
        // Without the Desktop folder the desktop link can't be written, which forces an install
        // error.
        Directory.Delete(Desktop, recursive: true);
        var form = ShowForm(desktop: true, launch: false);
        Click(form, "Instalar");

        Assert.StartsWith("Error: ", Status(form));
        Assert.True(form.Controls.OfType<Button>().Single().Enabled);

        Directory.CreateDirectory(Desktop);
        Click(form, "Instalar");
        Assert.Equal("¡MiceRaid está instalado!", Status(form));
        form.Close();
    }

    [Fact]
    public void InstallStartsTheGameWhenAsked()
    {
        // The game creates this folder when it runs, so removing it first makes its reappearance
        // show the game was started.
        if (Directory.Exists(GameData))
        {
            Directory.Delete(GameData, recursive: true);
        }
        var form = ShowForm(desktop: false, launch: true);
        Click(form, "Instalar");
        form.Close();

        // The game runs on after the click, so its folder is polled for rather than checked at
        // once.
        Assert.True(Eventually(() => Directory.Exists(GameData)));
    }

    [Fact]
    public void UninstallRemovesAllThatTheInstallMade()
    {
        Setup.Install(desktopShortcut: true);
        // Gives the uninstaller game data to remove as well.
        Directory.CreateDirectory(GameData);
        var answers = "";
        var keptWhileRunning = false;
        RunMain("/UNINSTALL", box =>
        {
            // The question offers Yes and No; the closing message only OK.
            answers += box.Controls.OfType<Button>().Any(b => b.Text == "Yes") ? "Yes" : "OK";
            if (answers.EndsWith("OK"))
            {
                // Left open past cmd's two-second wait, the uninstaller still runs from its folder.
                Thread.Sleep(2500);
                // True only if the install folder survives while the closing message is still
                // open.
                keptWhileRunning = Directory.Exists(InstallDir);
            }
            Click(box, answers.EndsWith("Yes") ? "Yes" : "OK");
        });

        Assert.False(File.Exists(DesktopLink) || File.Exists("MiceRaid.lnk"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        // Exactly one question and then one closing message, in that order.
        Assert.Equal("YesOK", answers);
        Assert.True(keptWhileRunning);
        // Removal finishes after the uninstaller has returned, so it is polled for.
        Assert.True(Eventually(() => !Directory.Exists(InstallDir) && !Directory.Exists(GameData)));
    }

    [Fact]
    public void UninstallAnsweredNoRemovesNothing()
    {
        Setup.Install(desktopShortcut: true);
        // Together with the upper-case switch above, this expects the switch to be matched
        // regardless of case.
        RunMain("/uninstall", box => Click(box, "No"));

        Assert.True(File.Exists(DesktopLink) && File.Exists("MiceRaid.lnk") && File.Exists(GameExe));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }
}
