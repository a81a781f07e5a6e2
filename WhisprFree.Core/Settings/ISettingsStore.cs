namespace WhisprFree.Core.Settings;

/// <summary>Loads and saves <see cref="AppSettings"/>.</summary>
public interface ISettingsStore
{
    /// <summary>Loads the stored settings.</summary>
    AppSettings Load();
    /// <summary>
    /// Called with the settings object as given; pass a Clone to keep later edits from reaching the
    /// saved instance.
    /// </summary>
    void Save(AppSettings settings);
}
