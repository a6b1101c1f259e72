namespace Saftifikator.Core;

/// <summary>
/// Where the program keeps its files. The shared data folder (ProgramData) holds what every Windows user of
/// this computer shares: the licence, the company profiles, the logs and the downloaded updates.
/// </summary>
public static class AppPaths
{
    public static string Data => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Saftifikator");

    /// <summary>The company profiles kept on this computer.</summary>
    public static string Companies => Path.Combine(Data, "Companies");

    public static string Logs => Path.Combine(Data, "Logs");

    /// <summary>The company's subfolder (named by its EIK) of the output folder.</summary>
    public static string OutputFor(string outputFolder, string eik) => Path.Combine(outputFolder, eik);

    /// <summary>
    /// The profile file of one company: one file in a subfolder named by the EIK (by the database when there is
    /// no EIK). With a shared profiles folder that has no profile yet, the one from this computer is copied there first.
    /// </summary>
    public static string ProfileFor(string profilesFolder, string eik, string database)
    {
        var sub = eik.Length > 0 ? eik : database;
        var local = Path.Combine(Companies, sub, "profile.json");
        if (string.IsNullOrWhiteSpace(profilesFolder)) return local;

        var shared = Path.Combine(profilesFolder, sub, "profile.json");
        if (!File.Exists(shared) && File.Exists(local))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(shared)!);
            File.Copy(local, shared);
            AppLog.Info($"Профилът на {sub} е пренесен от този компютър в {profilesFolder}.");
        }
        return shared;
    }

    /// <summary>Can the current user create and delete a file in the folder?</summary>
    public static bool CanWriteTo(string folder)
    {
        try
        {
            Directory.CreateDirectory(folder);
            var probe = Path.Combine(folder, $".saftifikator-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(probe, "");
            File.Delete(probe);
            return true;
        }
        catch (Exception) { return false; }
    }
}
