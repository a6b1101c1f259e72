using System.Security.AccessControl;
using System.Security.Principal;

namespace Saftifikator.Core;

/// <summary>
/// Достъп до общата папка с данни (ProgramData): групата „Потребители“ получава право МОДИФИКИРАНЕ.
/// </summary>
public static class DataAccess
{
    /// <summary>
    /// The group is matched by SID, not by its localized name, and is the same group the icacls
    /// command grants to.
    /// </summary>
    static readonly SecurityIdentifier Users = new(WellKnownSidType.BuiltinUsersSid, null);

    // ReadAndExecute + Write + Delete + Synchronize: „Потребители“ могат да създават, презаписват и трият.
    const FileSystemRights Modify =
        FileSystemRights.ListDirectory | FileSystemRights.CreateFiles |
        FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes |
        FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile |
        FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete |
        FileSystemRights.ReadPermissions | FileSystemRights.Synchronize;

    /// <summary>Какво да се изпълни с ПРАВА (за съобщението, когато автоматиката не стигне).</summary>
    public static string ManualCommand(string dir) =>
        $"icacls \"{dir.TrimEnd('\\')}\" /grant *S-1-5-32-545:(OI)(CI)M /T";

    /// <summary>Имат ли Потребители МОДИФИКИРАНЕ върху папката (с унаследяване към папки и файлове)
    /// и без забрана за запис (Deny има предимство над Allow)?</summary>
    public static bool UsersCanModify(string dir)
    {
        // Any failure here, such as a missing folder or no right to read the ACL, is reported as
        // "no access".
        try
        {
            var acl = new DirectoryInfo(dir).GetAccessControl(AccessControlSections.Access)
                .GetAccessRules(true, true, typeof(SecurityIdentifier))
                .OfType<FileSystemAccessRule>();
            FileSystemRights allowed = 0, denied = 0;
            foreach (var r in acl)
            {
                if (!Users.Equals(r.IdentityReference)) continue;
                // Only Allow rules that reach both subfolders and files count. InheritOnly rules
                // are skipped because they do not apply to the folder itself.
                bool inherits = r.InheritanceFlags.HasFlag(InheritanceFlags.ContainerInherit)
                             && r.InheritanceFlags.HasFlag(InheritanceFlags.ObjectInherit);
                // Deny rules count whatever their inheritance flags are, so a deny on subitems
                // alone still fails the check.
                if (r.AccessControlType == AccessControlType.Deny) denied |= r.FileSystemRights;
                else if (inherits && !r.PropagationFlags.HasFlag(PropagationFlags.InheritOnly))
                    allowed |= r.FileSystemRights;
            }
            // Deny wins over Allow, so any denied Write bit fails the check even when Users hold
            // the full Modify set.
            return (allowed & FileSystemRights.Modify) == FileSystemRights.Modify && (denied & FileSystemRights.Write) == 0;
        }
        catch { return false; }
    }

    /// <summary>Дава на „Потребители“ достъп за промяна върху папката (наследява се към файла вътре).
    /// false = няма право — изпълнява се <see cref="ManualCommand"/> от администратор.</summary>
    public static bool TryGrantUsers(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            // Skip the write when access is already there, so repeated runs add no duplicate rules
            // and need no rights to change the ACL.
            if (UsersCanModify(dir)) return true; // вече е така — не пипаме

            var info = new DirectoryInfo(dir);
            var acl = info.GetAccessControl(AccessControlSections.Access);
            acl.AddAccessRule(new FileSystemAccessRule(Users, Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            info.SetAccessControl(acl);
            // Check again after saving the rule, because an existing Deny can still block writes.
            return UsersCanModify(dir);
        }
        catch { return false; }
    }
}
