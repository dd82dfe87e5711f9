// Stand-in for the MiceRaid game, which is not part of this repository: it opens a window titled
// with the game's name and creates the game's data folder, nothing more.
using System;
using System.IO;
using System.Windows.Forms;

internal static class Game
{
    [STAThread]
    private static void Main()
    {
        Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiceRaidGame"));
        Application.Run(new Form { Text = "MiceRaid" });
    }
}
