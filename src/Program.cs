using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

/// <summary>
/// Small installer. It copies the embedded game, creates a Start Menu
/// entry, an optional desktop shortcut and an uninstaller, and registers it
/// under the standard Windows "Apps" list.
/// </summary>
internal static class Setup
{
    private const string AppName = "MiceRaid";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MiceRaid";

    /// <summary>
    /// Per-user folder, matching the CurrentUser uninstall key, so each Windows account gets its
    /// own copy and entry.
    /// </summary>
    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "MiceRaid");

    private static readonly string DesktopLink = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MiceRaid.lnk");

    private static readonly string MenuLink = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MiceRaid.lnk");

    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();

        // Only the first argument is checked, ignoring case.
        if (args.Length > 0 && args[0].Equals("/uninstall", StringComparison.OrdinalIgnoreCase))
        {
            Uninstall();
            return;
        }

        Application.Run(new SetupForm());
    }

    /// <summary>
    /// Copies the embedded game to the install folder, places a copy of this
    /// setup there as the uninstaller, then creates the shortcuts and the
    /// registry entries.
    /// </summary>
    internal static void Install(bool desktopShortcut)
    {
        Directory.CreateDirectory(InstallDir);

        var assembly = Assembly.GetExecutingAssembly();
        var gameExe = Path.Combine(InstallDir, "MiceRaid.exe");
        // The resource name must match the embedded name exactly. If it is missing the stream is
        // null, CopyTo throws, and OnInstall shows the error.
        using (var source = assembly.GetManifestResourceStream("MiceRaid.exe"))
        using (var destination = File.Create(gameExe))
        {
            source.CopyTo(destination);
        }

        var uninstaller = Path.Combine(InstallDir, "Desinstalar MiceRaid.exe");
        // The running setup copies itself as the uninstaller, so the same executable serves both
        // roles depending on its arguments.
        File.Copy(Application.ExecutablePath, uninstaller, overwrite: true);

        CreateShortcut(MenuLink, gameExe);
        if (desktopShortcut)
        {
            CreateShortcut(DesktopLink, gameExe);
        }

        using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayIcon", gameExe);
            key.SetValue("Publisher", AppName);
            key.SetValue("DisplayVersion", "1.0");
            key.SetValue("InstallLocation", InstallDir);
            // The uninstaller's file name contains a space, so the path is quoted. The /uninstall
            // switch is what Main checks to skip the setup window.
            key.SetValue("UninstallString", "\"" + uninstaller + "\" /uninstall");
            key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
            // The value is in kilobytes and counts only the game executable, e.g. 5,242,880 bytes
            // gives 5120.
            key.SetValue("EstimatedSize", (int)(new FileInfo(gameExe).Length / 1024),
                Microsoft.Win32.RegistryValueKind.DWord);
        }
    }

    internal static string GamePath
    {
        // Must build the same path as gameExe in Install, or the launch after setup points
        // elsewhere.
        get { return Path.Combine(InstallDir, "MiceRaid.exe"); }
    }

    /// <summary>
    /// Shortcuts need the WScript shell object; it is a stable Windows
    /// component and avoids pulling in a third-party COM wrapper.
    /// </summary>
    private static void CreateShortcut(string link, string target)
    {
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic shortcut = shell.CreateShortcut(link);
        shortcut.TargetPath = target;
        shortcut.WorkingDirectory = Path.GetDirectoryName(target);
        // Index 0 uses the first icon in the game executable.
        shortcut.IconLocation = target + ",0";
        shortcut.Description = AppName;
        shortcut.Save();
    }

    private static void Uninstall()
    {
        // Only an explicit Yes proceeds; closing the dialog counts as No.
        if (MessageBox.Show("¿Desinstalar MiceRaid de este equipo?", AppName,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
        {
            return;
        }

        // Processes are closed before any deletion so their files are not held open. A Kill that
        // throws is ignored and the uninstall continues.
        foreach (var process in Process.GetProcessesByName(AppName))
        {
            try { process.Kill(); } catch { /* Already gone. */ }
        }

        // The game also runs as a separate process and keeps its data outside
        // the install folder, so both are cleaned up as well.
        foreach (var process in Process.GetProcessesByName("MiceRaidGame"))
        {
            try { process.Kill(); } catch { /* Already gone. */ }
        }

        foreach (var link in new[] { DesktopLink, MenuLink })
        {
            if (File.Exists(link))
            {
                File.Delete(link);
            }
        }

        // No exception if the key is already gone, so running the uninstaller twice still
        // completes.
        Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

        var gameData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MiceRaidGame");

        // cmd deletes the folders after a short wait, so the uninstaller
        // can still remove the folder it is running from.
        var script = new ProcessStartInfo("cmd.exe")
        {
            Arguments = "/c timeout /t 2 /nobreak >nul & rmdir /s /q \"" + InstallDir +
                "\" & rmdir /s /q \"" + gameData + "\"",
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        };
        MessageBox.Show("MiceRaid se ha desinstalado.", AppName, MessageBoxButtons.OK,
            MessageBoxIcon.Information);

        // cmd starts only once the message above is closed, so its wait outlasts this process
        // however long the message stays open. With cmd's "&", each rmdir runs whatever the
        // previous command's result, so the data folder is still removed if the install folder
        // is not.
        Process.Start(script);
    }
}

internal class SetupForm : Form
{
    private readonly CheckBox desktop = new CheckBox
    {
        Text = "Crear acceso directo en el escritorio",
        Checked = true,
        AutoSize = true,
        ForeColor = Color.White
    };

    private readonly CheckBox launch = new CheckBox
    {
        Text = "Abrir MiceRaid al terminar",
        Checked = true,
        AutoSize = true,
        ForeColor = Color.White
    };

    private readonly Button install = new Button
    {
        Text = "Instalar",
        Width = 160,
        Height = 40
    };

    private readonly Label status = new Label
    {
        AutoSize = false,
        Width = 380,
        Height = 22,
        ForeColor = Color.FromArgb(242, 201, 76),
        TextAlign = ContentAlignment.MiddleCenter
    };

    public SetupForm()
    {
        Text = "Instalar MiceRaid";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(420, 470);
        BackColor = Color.FromArgb(18, 18, 22);

        var logo = new PictureBox { Width = 220, Height = 220, Left = 100, Top = 18, SizeMode = PictureBoxSizeMode.Zoom };
        // The copy no longer needs the stream, which is closed here.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
        using (var image = Image.FromStream(stream))
        {
            logo.Image = new Bitmap(image);
        }

        var title = new Label
        {
            Text = "MiceRaid",
            Font = new Font("Segoe UI", 20, FontStyle.Bold),
            ForeColor = Color.FromArgb(242, 201, 76),
            AutoSize = false,
            Width = 420,
            Height = 40,
            Top = 244,
            TextAlign = ContentAlignment.MiddleCenter
        };

        var subtitle = new Label
        {
            Text = "Servidor Privado",
            Font = new Font("Segoe UI", 10),
            ForeColor = Color.Silver,
            AutoSize = false,
            Width = 420,
            Height = 22,
            Top = 282,
            TextAlign = ContentAlignment.MiddleCenter
        };

        desktop.Location = new Point(110, 318);
        launch.Location = new Point(110, 344);
        install.Location = new Point(130, 380);
        install.BackColor = Color.FromArgb(242, 201, 76);
        install.ForeColor = Color.Black;
        install.FlatStyle = FlatStyle.Flat;
        install.Font = new Font("Segoe UI", 11, FontStyle.Bold);
        status.Location = new Point(20, 430);

        install.Click += OnInstall;

        Controls.AddRange(new Control[] { logo, title, subtitle, desktop, launch, install, status });
    }

    private void OnInstall(object sender, EventArgs e)
    {
        install.Enabled = false;
        status.Text = "Instalando...";
        // Install runs on the UI thread and blocks it, so the repaint is forced here or the status
        // text would not appear first.
        Refresh();

        try
        {
            Setup.Install(desktop.Checked);
            status.Text = "¡MiceRaid está instalado!";

            if (launch.Checked)
            {
                var start = new ProcessStartInfo(Setup.GamePath)
                {
                    WorkingDirectory = Path.GetDirectoryName(Setup.GamePath)
                };
                Process.Start(start);
            }

            install.Text = "Cerrar";
            install.Enabled = true;
            // The handler is swapped so a second click closes the window instead of installing
            // again.
            install.Click -= OnInstall;
            install.Click += (s, a) => Close();
        }
        catch (Exception ex)
        {
            status.Text = "Error: " + ex.Message;
            // Re-enabled for a retry. A second run overwrites the game, the uninstaller and the
            // shortcuts and reopens the existing key.
            install.Enabled = true;
        }
    }
}
