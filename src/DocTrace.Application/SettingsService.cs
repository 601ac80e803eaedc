/*
 * Keeps key/value application settings in the database, opening a fresh context per call, and uses
 * the stored language key to choose the interface language at startup.
 */
using DocTrace.Domain;
using DocTrace.Infrastructure;

namespace DocTrace.Application;

public sealed class SettingsService
{
    private readonly AppEnvironment _env;
    /// <summary>
    /// These constants are setting keys, not setting values.
    /// </summary>
    public const string DefaultOutputDirectory = "DefaultOutputDirectory";
    public const string DefaultTemplate = "DefaultFileNameTemplate";
    public const string UiLanguage = "UiLanguage";
    public SettingsService(AppEnvironment env) { _env = env; }

    /// <summary>
    /// Alkalmazza az indítási fordítást: a kért (vagy, parancssorból, a kiválasztottat
    /// felülíró) nyelvet; a legelső indításkor érzékeli a környezetből, és elmenti.
    /// </summary>
    public string ApplyUiLanguage(string? overrideCode = null)
    {
        // An override counts only if supported; otherwise the stored value is used, with an empty
        // fallback when nothing is stored.
        var code = Loc.IsSupported(overrideCode) ? overrideCode! : Get(UiLanguage, "");
        if (!Loc.IsSupported(code))
        {
            code = Loc.Detect();
            // Only a detected language is persisted, so a command-line override does not replace
            // the saved choice.
            Set(UiLanguage, code);
        }
        Loc.SetLanguage(code);
        return code;
    }
    public string Get(string key, string fallback = "")
    {
        using var db = _env.CreateDb();
        return db.ApplicationSettings.Find(key)?.Value ?? fallback;
    }
    public void Set(string key, string value)
    {
        using var db = _env.CreateDb();
        var s = db.ApplicationSettings.Find(key);
        // Upsert by key: a missing row is added, an existing one is overwritten.
        if (s is null) db.ApplicationSettings.Add(new ApplicationSetting { Key = key, Value = value });
        else s.Value = value;
        db.SaveChanges();
    }
}
