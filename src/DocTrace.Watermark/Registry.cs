/*
 * Indexes watermark strategies by id, lists a catalog of planned methods, maps strategy families
 * to localized display names, and declares IDocumentSession and IKeyProvider. StrategyRegistry
 * builds a case-insensitive dictionary once from the injected strategies, and every lookup or
 * filter then reads that dictionary. ExtractedStamp pairs a code string with the id of a strategy
 * and an optional locator.
 */
using DocTrace.Domain;

namespace DocTrace.Watermark;

public sealed record ExtractedStamp(string StrategyId, string? Locator, string Code);

public sealed class StrategyRegistry
{
    private readonly Dictionary<string, IWatermarkStrategy> _map;
    /// <summary>
    /// ToDictionary throws ArgumentException on duplicate ids, including ids that differ only in
    /// letter case, so each strategy needs a distinct id.
    /// </summary>
    public StrategyRegistry(IEnumerable<IWatermarkStrategy> strategies) => _map = strategies.ToDictionary(s => s.StrategyId, StringComparer.OrdinalIgnoreCase);
    public IReadOnlyCollection<IWatermarkStrategy> All => _map.Values;
    /// <summary>
    /// An unknown id returns null instead of throwing.
    /// </summary>
    public IWatermarkStrategy? Find(string id) => _map.GetValueOrDefault(id);
    /// <summary>
    /// The filter is lazy and reruns over the dictionary values on each enumeration.
    /// </summary>
    public IEnumerable<IWatermarkStrategy> For(DocumentType t) => _map.Values.Where(s => s.DocumentType == t);
}

public static class PlannedMethodCatalog
{
    public sealed record PlannedMethod(DocumentType Type, string Name, StrategyFamily Family, string Phase, string Note);
    /// <summary>
    /// Phase is free text, either a single value or a range such as "3–5", and Note may be empty.
    /// </summary>
    public static readonly IReadOnlyList<PlannedMethod> Items = [
        new PlannedMethod(DocumentType.Word,  "Szövegblokk-felosztás (run)",   StrategyFamily.Structural,        "2", "Word újramentéskor összevonhatja."),
        new PlannedMethod(DocumentType.Word,  "Szóközmintázat",                 StrategyFamily.SpacePattern,       "3", "Sortörés és keresés változhat."),
        new PlannedMethod(DocumentType.Word,  "Nulla szélességű karakter",       StrategyFamily.SpacePattern,       "3", "Kísérleti."),
        new PlannedMethod(DocumentType.Word,  "Karaktertávolság",                StrategyFamily.CharacterPosition, "3", "Render-ellenőrzés szükséges."),
        new PlannedMethod(DocumentType.Word,  "Szín / rejtett szöveg",           StrategyFamily.Visual,             "3–5", ""),
        new PlannedMethod(DocumentType.Excel, "Cellastílus",                    StrategyFamily.Structural,        "2", "Újramentéskor összevonható."),
        new PlannedMethod(DocumentType.Excel, "Rejtett munkalap",                StrategyFamily.Structural,        "3", "Szigorú módban tiltott."),
        new PlannedMethod(DocumentType.Excel, "Szín / oszlopszélesség",          StrategyFamily.Visual,             "3–5", ""),
        new PlannedMethod(DocumentType.PowerPoint,"Belső objektum",              StrategyFamily.Structural,        "2", ""),
        new PlannedMethod(DocumentType.PowerPoint,"Láthatatlan grafika / szöveg", StrategyFamily.SpacePattern,       "2–3", ""),
        new PlannedMethod(DocumentType.PowerPoint,"Karakterpozíció / szín",       StrategyFamily.CharacterPosition, "3", ""),
        new PlannedMethod(DocumentType.PowerPoint,"Mikropont / képvízjel",       StrategyFamily.Visual,             "5", ""),
    ];
}

public static class FamilyNames
{
    /// <summary>
    /// Families without a case here fall back to the enum member's name, unlocalized.
    /// </summary>
    public static string Name(StrategyFamily f) => f switch
    {
        StrategyFamily.Metadata => Loc.T("Metaadat"),
        StrategyFamily.Structural => Loc.T("Szerkezeti"),
        StrategyFamily.SpacePattern => Loc.T("Szóköz / szöveg"),
        StrategyFamily.CharacterPosition => Loc.T("Karakterpozíció"),
        StrategyFamily.Visual => Loc.T("Vizuális"),
        _ => f.ToString(),
    };
}

// ===== Base interfaces =====
public interface IDocumentSession : IDisposable
{
    DocumentType Type { get; }
    bool Writable { get; }
    void Save();
}

public interface IKeyProvider
{
    string ActiveKeyId { get; }
    /// <summary>
    /// Returning null is how Decode learns a key is unknown: it then reports KeyKnown false instead
    /// of throwing.
    /// </summary>
    byte[]? TryGetKey(string keyId);
}
