/*
 * Manages stamping profiles: it seeds built-in levels per document type, lists, loads, saves,
 * deletes and duplicates them, and converts them to and from the portable JSON form. Each database
 * method opens its own short-lived context from the environment and disposes it before returning,
 * so Get and GetAll hand back untracked entities. Factory profiles are refused by Save and Delete,
 * so user variants are made through Duplicate, which clones via a JSON round trip and then saves.
 * Both Save and FromJson call Validate, so bad repetition counts are rejected whether a profile
 * comes from an editor or an imported file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using DocTrace.Domain;
using DocTrace.Infrastructure;
using DocTrace.Watermark;
using Microsoft.EntityFrameworkCore;

namespace DocTrace.Application;

public sealed class ProfileService(AppEnvironment env)
{
    private readonly AppEnvironment _env = env;


    /// <summary>
    /// Sets the display order of factory profiles in GetAll. A factory profile whose name is not
    /// listed gets index -1 and sorts before the listed ones.
    /// </summary>
    public static readonly string[] FactoryNames = { "Gyors", "Standard", "Erős", "Maximális" };

    /// <summary>A négy gyári profil összeállítása.</summary>
    public static IEnumerable<StampProfile> BuildFactoryProfiles()
    {
        // (név, metaadat-ismétlés, strukturált ismétlés, hibajavítás)
        (string Name, int Meta, int Struct, bool Ecc)[] levels =
        {
            ("Gyors", 1, 0, false),
            ("Standard", 1, 2, false),
            ("Erős", 2, 5, true),
            ("Maximális", 3, 10, true)
        };
        // Each of the four levels yields a Word, an Excel and a PDF profile, twelve in total. A
        // strategy whose count is zero is still added, but CreateFactoryProfile disables it.
        foreach (var lv in levels)
        {
            // Word
            yield return CreateFactoryProfile(DocumentType.Word, lv.Name, lv.Ecc,
                ("Docx.Metadata", lv.Meta, 10), ("Docx.CustomXml", lv.Struct, 20));
            // Excel
            int xml = (lv.Struct + 1) / 2, range = lv.Struct / 2;
            // Excel splits the structured count between custom XML and named ranges, with the odd
            // one going to XML: Erős (5) gives 3 and 2, Maximális (10) gives 5 and 5, and Gyors
            // (0) gives 0 and 0.
            yield return CreateFactoryProfile(DocumentType.Excel, lv.Name, lv.Ecc,
                ("Xlsx.Metadata", lv.Meta, 10), ("Xlsx.CustomXml", xml, 20),
                ("Xlsx.NamedRange", range, 30));
            // PDF
            int xmp = lv.Name == "Gyors" ? 0 : Math.Min(3, Math.Max(1, lv.Struct / 3));
            // The XMP count computed above is the structured count divided by three and clamped to
            // 1..3, except for Gyors, which gets 0. Standard: 2/3=0, raised to 1. Erős: 5/3=1.
            // Maximális: 10/3=3.
            yield return CreateFactoryProfile(DocumentType.Pdf, lv.Name, lv.Ecc,
                ("Pdf.Info", lv.Meta, 10), ("Pdf.Xmp", xmp, 20));
        }
    }

    public void EnsureFactoryProfiles()
    {
        using var db = _env.CreateDb();
        // Seeds only when no factory profile exists at all. The presence of any single one skips
        // the whole set, so repeated start-ups do not add duplicates.
        if (db.StampProfiles.Any(p => p.IsFactory)) return;
        db.StampProfiles.AddRange(BuildFactoryProfiles());
        db.SaveChanges();
    }

    public List<StampProfile> GetAll(DocumentType? type = null)
    {
        using var db = _env.CreateDb();
        var q = db.StampProfiles.AsNoTracking().Include(p => p.Strategies).AsQueryable();
        if (type.HasValue) q = q.Where(p => p.DocumentType == type.Value);
        // The type filter runs in the query, but sorting happens in memory after ToList, so the
        // Array.IndexOf key never has to be translated. The order is document type, then factory
        // profiles by FactoryNames position, then user profiles (key 100), then name.
        return q.ToList()
            .OrderBy(p => p.DocumentType)
            .ThenBy(p => p.IsFactory ? Array.IndexOf(FactoryNames, p.Name) : 100)
            .ThenBy(p => p.Name).ToList();
    }

    public StampProfile? Get(Guid id)
    {
        using var db = _env.CreateDb();
        // Strategies are included so the caller gets the complete profile. The result is
        // untracked, so edits to it persist only through Save.
        return db.StampProfiles.AsNoTracking().Include(p => p.Strategies).FirstOrDefault(p => p.Id == id);
    }

    /// <summary>Új profil mentése vagy meglévő frissítése (a gyáriak módosíthatatlanok).</summary>
    public void Save(StampProfile profile)
    {
        // Factory profiles are rejected before validation. Callers edit a copy made with Duplicate
        // instead.
        if (profile.IsFactory)
            throw new InvalidOperationException(Loc.T("A gyári profil nem módosítható – készítsen másolatot."));
        Validate(profile);
        using var db = _env.CreateDb();
        // This tracked lookup by Id decides the path: no match means an insert, and a match means
        // replacing the stored profile.
        var existing = db.StampProfiles.Include(p => p.Strategies).FirstOrDefault(p => p.Id == profile.Id);
        if (existing == null)
        {
            // New profiles start at version 1 whatever the incoming value, and any strategy
            // without an Id gets one.
            profile.Version = 1;
            profile.UpdatedAt = DateTime.UtcNow;
            foreach (var s in profile.Strategies)
            {
                s.ProfileId = profile.Id;
                if (s.Id == Guid.Empty) s.Id = Guid.NewGuid();
            }
            db.StampProfiles.Add(profile);
        }
        else
        {
            // Strategies are replaced wholesale rather than merged. The old rows are removed and
            // each incoming strategy is re-added with a fresh Id, so strategy Ids change on every
            // update.
            db.StampProfileStrategies.RemoveRange(existing.Strategies);
            // SetValues copies the incoming scalar values onto the tracked profile, Version
            // included, and the increment below then builds on that value. A profile loaded at
            // version 3 is stored as 4.
            db.Entry(existing).CurrentValues.SetValues(profile);
            existing.Version += 1;
            existing.UpdatedAt = DateTime.UtcNow;
            foreach (var s in profile.Strategies)
            {
                db.StampProfileStrategies.Add(new StampProfileStrategy
                {
                    Id = Guid.NewGuid(), ProfileId = existing.Id, StrategyId = s.StrategyId, Version = s.Version,
                    Enabled = s.Enabled, Required = s.Required, RepetitionCount = s.RepetitionCount,
                    MinCount = s.MinCount, MaxCount = s.MaxCount, Scope = s.Scope, Distribution = s.Distribution,
                    ErrorCorrection = s.ErrorCorrection, AllowFallback = s.AllowFallback, Priority = s.Priority,
                    ParametersJson = s.ParametersJson
                });
            }
        }
        AppEnvironment.Audit(db, "ProfileSaved", profile.Name, "OK");
        db.SaveChanges();
    }

    public void Delete(Guid id)
    {
        using var db = _env.CreateDb();
        var p = db.StampProfiles.Find(id)
                ?? throw new InvalidOperationException(Loc.T("Nincs ilyen profil."));
        // Find yields null for an unknown id, which becomes an error above. Factory profiles are
        // refused only after they are found.
        if (p.IsFactory) throw new InvalidOperationException(Loc.T("Gyári profil nem törölhető."));
        db.StampProfiles.Remove(p);
        AppEnvironment.Audit(db, "ProfileDeleted", p.Name, "OK");
        db.SaveChanges();
    }

    public StampProfile Duplicate(StampProfile src, string newName)
    {
        // Clone keeps the source Id and factory flag, so both must be reset here. Otherwise Save
        // would overwrite the source or reject a copy of a factory profile.
        var copy = Clone(src);
        copy.Id = Guid.NewGuid();
        copy.Name = newName;
        copy.IsFactory = false;
        copy.Version = 1;
        // FromJson already gave the strategies fresh Ids pointing at the cloned Id. Here they are
        // re-pointed to the new profile Id.
        foreach (var s in copy.Strategies) { s.Id = Guid.NewGuid(); s.ProfileId = copy.Id; }
        // The new Id makes Save take the insert path, which also sets the version and timestamp.
        Save(copy);
        return copy;
    }

    /// <summary>Mélymásolat, hogy az eredeti bizonyosan ne sérüljön.</summary>
    public static StampProfile Clone(StampProfile src)
    {
        // The round trip produces new strategy objects. FromJson also assigns a fresh Id and
        // timestamp, so the identity fields are restored from the source afterwards. FromJson also
        // validates, so cloning a profile with invalid counts throws.
        var copy = FromJson(ToJson(src));   // a hordozható formán át
        copy.Id = src.Id; copy.IsFactory = src.IsFactory; copy.Version = src.Version; copy.UpdatedAt = src.UpdatedAt;
        return copy;
    }

    public static void Validate(StampProfile p)
    {
        // Only the name is required at profile level. An empty strategy list passes.
        if (string.IsNullOrWhiteSpace(p.Name))
            throw new ArgumentException(Loc.T("A profil neve kötelező."));
        // For each strategy, in order: neither count may be negative, the minimum may not exceed
        // the repetition count, and a maximum, if set, may not be below it. Repetition 2 with
        // minimum 3 fails, repetition 5 with maximum 4 fails, and a null maximum is unbounded.
        foreach (var s in p.Strategies)
        {
            if (s.RepetitionCount < 0 || s.MinCount < 0)
                throw new ArgumentException(Loc.F("{0}: negatív darabszám nem megengedett.", s.StrategyId));
            if (s.MinCount > s.RepetitionCount)
                throw new ArgumentException(Loc.F("{0}: a minimum nem lehet nagyobb az ismétlésszámnál.", s.StrategyId));
            if (s.MaxCount.HasValue && s.MaxCount < s.RepetitionCount)
                throw new ArgumentException(Loc.F("{0}: a maximum kisebb az ismétlésszámnál.", s.StrategyId));
        }
    }

    // DTO <-> entitás (a hordozható fájlhoz; a belső UUID-k nem szerepelnek benne)
    public static string ToJson(StampProfile p) => JsonSerializer.Serialize(new ProfileJson
    {
        Name = p.Name, DocumentType = p.DocumentType.ToString().ToUpperInvariant(),
        StrictContentValidation = p.StrictContent, StrictVisualValidation = p.StrictVisual,
        VerifyAfterStamping = p.VerifyAfterStamping, CapacityAction = p.CapacityAction.ToString(),
        Strategies = p.Strategies.OrderBy(s => s.Priority).Select(s => new ProfileJson.StrategyJson
        {
            StrategyId = s.StrategyId, Enabled = s.Enabled, Required = s.Required,
            RepetitionCount = s.RepetitionCount, MinimumRepetitionCount = s.MinCount, MaximumRepetitionCount = s.MaxCount,
            Scope = s.Scope.ToString(), Distribution = s.Distribution.ToString(), ErrorCorrection = s.ErrorCorrection.ToString(),
            AllowFallback = s.AllowFallback, Priority = s.Priority,
            Parameters = string.IsNullOrWhiteSpace(s.ParametersJson) || s.ParametersJson == "{}" ? null
                         : JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(s.ParametersJson)
        }).ToList()
    }, ProfileJson.Options);

    public static StampProfile FromJson(string json)
    {
        ProfileJson dto;
        // A JSON null literal deserializes to null and is reported as an empty profile. Any parse
        // error, including an unknown property rejected by the options, is rethrown as
        // InvalidDataException, so callers deal with one exception type.
        try { dto = JsonSerializer.Deserialize<ProfileJson>(json, ProfileJson.Options) ?? throw new InvalidDataException(Loc.T("Üres profil.")); }
        catch (JsonException e) { throw new InvalidDataException(Loc.F("Hibás profil-JSON: {0}", e.Message), e); }
        // Only schema version 1 is accepted. A file without the field gets the DTO default of 1.
        if (dto.SchemaVersion is not 1)
            throw new InvalidDataException(Loc.F("Nem támogatott sémaverzió: {0} (támogatott: 1).", dto.SchemaVersion));
        // Every import gets a new Id and the current time. IsFactory is never read from the file.
        var p = new StampProfile
        {
            Id = Guid.NewGuid(), Name = dto.Name,
            DocumentType = ParseEnum<DocumentType>(dto.DocumentType, "documentType"),
            StrictContent = dto.StrictContentValidation, StrictVisual = dto.StrictVisualValidation,
            VerifyAfterStamping = dto.VerifyAfterStamping,
            CapacityAction = ParseEnum<InsufficientCapacityAction>(dto.CapacityAction, "capacityAction"),
            UpdatedAt = DateTime.UtcNow
        };
        // Each entry needs a non-blank id. The id also prefixes field names in enum errors, as in
        // Docx.Metadata.scope.
        foreach (var s in dto.Strategies)
        {
            if (string.IsNullOrWhiteSpace(s.StrategyId))
                throw new InvalidDataException(Loc.T("Hiányzó strategyId."));
            // A missing parameters object is stored as {}, and ToJson writes {} back as no
            // parameters, so the two directions agree.
            p.Strategies.Add(new StampProfileStrategy
            {
                Id = Guid.NewGuid(), ProfileId = p.Id, StrategyId = s.StrategyId, Enabled = s.Enabled, Required = s.Required,
                RepetitionCount = s.RepetitionCount, MinCount = s.MinimumRepetitionCount, MaxCount = s.MaximumRepetitionCount,
                Scope = ParseEnum<RepetitionScope>(s.Scope, s.StrategyId + ".scope"),
                Distribution = ParseEnum<DistributionMode>(s.Distribution, s.StrategyId + ".distribution"),
                ErrorCorrection = ParseEnum<ErrorCorrectionLevel>(s.ErrorCorrection, s.StrategyId + ".errorCorrection"),
                AllowFallback = s.AllowFallback, Priority = s.Priority,
                ParametersJson = s.Parameters == null ? "{}" : JsonSerializer.Serialize(s.Parameters)
            });
        }
        // Validation runs last, so a file with valid enums but inconsistent counts is still
        // rejected.
        Validate(p);
        return p;
    }

    private static T ParseEnum<T>(string? value, string field) where T : struct, Enum
    {
        // TryParse matches names case-insensitively but also accepts numeric strings that need not
        // name a member. IsDefined rejects those, for example "99" when no member has that value.
        // The message lists the valid names.
        if (!Enum.TryParse<T>(value, ignoreCase: true, out var r) || !Enum.IsDefined<T>(r))
            throw new InvalidDataException(Loc.F("Érvénytelen érték a(z) '{0}' mezőben: '{1}'. Lehetséges: {2}.",
                field, value, string.Join(", ", Enum.GetNames<T>())));
        return r;
    }

    // --- gyári profilok ----------------------------------------------------------------------
    internal static StampProfile CreateFactoryProfile(DocumentType t, string name, bool ecc,
        params (string Id, int Count, int Priority)[] strategies)
    {
        // Every factory profile uses strict validation, verification after stamping and Abort on
        // insufficient capacity. Only the strategies and error correction vary by level.
        var p = new StampProfile
        {
            Id = Guid.NewGuid(), Name = name, DocumentType = t, IsFactory = true,
            StrictContent = true, StrictVisual = true, VerifyAfterStamping = true,
            CapacityAction = InsufficientCapacityAction.Abort, UpdatedAt = DateTime.UtcNow
        };
        foreach (var (id, count, prio) in strategies)
        {
            // A strategy is enabled only when its count is above zero. It is required when it is a
            // metadata strategy or Pdf.Info. MinCount is min(1, count), which gives 0 for a
            // disabled strategy and 1 otherwise, so Validate accepts every factory profile.
            p.Strategies.Add(new StampProfileStrategy
            {
                Id = Guid.NewGuid(), ProfileId = p.Id, StrategyId = id,
                Enabled = count > 0, Required = id.EndsWith(".Metadata") || id == "Pdf.Info",
                RepetitionCount = count, MinCount = Math.Min(1, count), Priority = prio,
                ErrorCorrection = ecc ? ErrorCorrectionLevel.Medium : ErrorCorrectionLevel.None
            });
        }
        return p;
    }
}
