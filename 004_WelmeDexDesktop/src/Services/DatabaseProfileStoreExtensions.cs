namespace WelmeDex.Desktop;

public static class DatabaseProfileStoreExtensions
{
    /// <summary>
    /// Stamps the profile of this database as used now, adding it when the list lacks it, so the
    /// chooser lists it first.
    /// </summary>
    public static void MarkUsed(this Services.DatabaseProfileStore store, string path)
    {
        var profiles = store.Load();
        var profile = profiles.FirstOrDefault(p => p.FilePath.Equals(path, StringComparison.OrdinalIgnoreCase));
        if (profile is null)
        {
            profile = new Core.Models.DatabaseProfile { Name = Path.GetFileNameWithoutExtension(path), FilePath = path };
            profiles.Add(profile);
        }

        profile.LastUsed = DateTime.Now;
        store.Save(profiles);
    }
}
