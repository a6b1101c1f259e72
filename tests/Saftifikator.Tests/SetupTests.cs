/*
 * Runs Installer.Install into a fresh temp folder and checks the unpacked files and the recorded
 * folder and version. It then checks that a second install overwrites a damaged exe. Install
 * records to installed.txt under AppPaths.Data, so the test keeps any earlier record and restores
 * it, or deletes the new one, in finally.
 */
using Saftifikator.Core;
using Saftifikator.Setup;

namespace Saftifikator.Tests;

public class SetupTests
{
    [Fact]
    public void Install_unpacks_the_payload_records_folder_and_version_and_a_second_install_replaces_the_files()
    {
        var dir = Path.Combine(Path.GetTempPath(), "saft-install-" + Guid.NewGuid().ToString("N"), "Saftifikator");
        var record = Path.Combine(AppPaths.Data, "installed.txt");
        var earlier = File.Exists(record) ? File.ReadAllText(record) : null;
        try { Check(dir); }
        finally { if (earlier is null) File.Delete(record); else File.WriteAllText(record, earlier); }
    }

    static void Check(string dir)
    {
        var steps = new List<string>();
        Installer.Install(dir, false, steps.Add);

        var exe = Path.Combine(dir, "Saftifikator.exe");
        Assert.True(File.Exists(exe));
        Assert.True(File.Exists(Path.Combine(dir, "Saftifikator.Core.dll")));
        Assert.Equal((Path.GetFullPath(dir), SaftifikatorProduct.Version), (Installer.InstalledDir, Installer.InstalledVersion));
        Assert.Equal(dir, Installer.SuggestedDir);
        Assert.Contains(steps, s => s.Contains(AppPaths.Data));

        var size = new FileInfo(exe).Length;
        // After the exe is overwritten with text, reinstalling must bring back its original size.
        File.WriteAllText(exe, "damaged");
        Installer.Install(dir, false, _ => { });
        Assert.Equal(size, new FileInfo(exe).Length);
    }
}
