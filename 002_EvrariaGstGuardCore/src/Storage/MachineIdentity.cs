/*
 * Builds the lock identity from an id kept in the machine-id file, creating and saving a random id
 * when the file is missing or blank.
 */
namespace Evraria.GstGuard.Core.Storage;

/// <summary>Stable-per-install identity, used to name lock holders in messages.</summary>
public static class MachineIdentity
{
    public static LockIdentity Load(DataPaths paths)
    {
        string id;
        try
        {
            id = File.Exists(paths.MachineIdFile) ? File.ReadAllText(paths.MachineIdFile).Trim() : "";
            if (id.Length == 0)
            {
                id = Guid.NewGuid().ToString("N");
                AtomicFile.WriteAllText(paths.MachineIdFile, id);
            }
        }
        catch
        {
            // On any read or write error the machine name serves as the id; nothing is saved, so
            // the next load tries the file again.
            id = Environment.MachineName;
        }
        return new LockIdentity(id, Environment.MachineName, Environment.UserName);
    }
}
