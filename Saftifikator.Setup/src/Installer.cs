using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using Microsoft.Win32;
using Saftifikator.Core;

namespace Saftifikator.Setup
{
    /// <summary>
    /// Installs the program embedded in the setup (payload.zip, the App's build output) into a folder of the user's
    /// own, with no administrator rights. The licence, the company profiles and the settings live elsewhere (the
    /// shared data folder, the user's settings), so a new install over an old one keeps them.
    /// </summary>
    internal static class Installer
    {
        private const string Exe = "Saftifikator.exe";

        public static string LogPath => Path.Combine(Path.GetTempPath(), "Saftifikator.Setup.log");

        /// <summary>The record a previous install left: its folder, then its version.</summary>
        private static string RecordPath => Path.Combine(AppPaths.Data, "installed.txt");

        public static bool HasPayload => typeof(Installer).Assembly.GetManifestResourceInfo("payload.zip") != null;

        /// <summary>The setup and the program it carries are built together, with one version.</summary>
        public static string PayloadVersion => HasPayload ? SaftifikatorProduct.Version : null;

        public static string InstalledDir => Record(0);

        public static string InstalledVersion => Record(1);

        public static string SuggestedDir => InstalledDir ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zalvavia", "Saftifikator");

        /// <summary>Null when this computer can run the program: .NET Framework 4.8 (release 528040), or Mono.</summary>
        public static string UnsupportedReason =>
            Type.GetType("Mono.Runtime") != null
            || (Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")?.GetValue("Release") as int? ?? 0) >= 528040
                ? null
                : "Програмата иска .NET Framework 4.8 — инсталирайте го от Windows Update и пуснете инсталатора отново.";

        private static string Record(int line)
        {
            var lines = File.Exists(RecordPath) ? File.ReadAllLines(RecordPath) : new string[0];
            return lines.Length > line && lines[line].Length > 0 ? lines[line] : null;
        }

        public static void Install(string dir, bool desktopShortcut, Action<string> progress)
        {
            void Step(string text) { Log(text); progress(text); }

            Step("Папка за данните: " + AppPaths.Data);
            Directory.CreateDirectory(AppPaths.Data);
            if (!DataAccess.TryGrantUsers(AppPaths.Data))
                Step("Потребителите на компютъра нямат право да пишат в папката за данните. Изпълнете като администратор: "
                     + DataAccess.ManualCommand(AppPaths.Data));

            Step("Разопаковам програмата в " + dir + "…");
            Directory.CreateDirectory(dir);
            using (var zip = new ZipArchive(typeof(Installer).Assembly.GetManifestResourceStream("payload.zip")))
                foreach (var entry in zip.Entries)
                {
                    var target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
                    if (entry.Name.Length == 0) { Directory.CreateDirectory(target); continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }

            File.WriteAllLines(RecordPath, new[] { Path.GetFullPath(dir), PayloadVersion });
            Step("Записана е версия " + PayloadVersion + " в " + dir + ".");

            if (desktopShortcut)
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                Directory.CreateDirectory(desktop);
                var exe = Path.Combine(Path.GetFullPath(dir), Exe);
                File.WriteAllText(Path.Combine(desktop, "Сафтификатор.url"),
                    "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri + "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
                Step("Пряк път на работния плот: " + desktop);
            }
        }

        public static void Launch(string dir)
        {
            Log("Пускам " + Path.Combine(dir, Exe));
            Process.Start(new ProcessStartInfo(Path.Combine(dir, Exe)) { WorkingDirectory = dir, UseShellExecute = false });
        }

        public static void Log(string text)
        {
            try { File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine); }
            catch (IOException) { /* a log that cannot be written is no reason to stop the install */ }
        }
    }
}
