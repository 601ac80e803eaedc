/*
 * Pre-checks a file and returns an InspectionResult that is either a failure with a localized
 * message or a success with the detected type and any warnings. The checks run in order:
 * existence, extension, size and leading bytes. For Office packages a pass over the ZIP directory
 * follows, covering entry count, summed uncompressed size, path form, and required or forbidden
 * entries. The extension decides the claimed type, and the leading bytes must agree with it.
 */
using System.IO.Compression;
using DocTrace.Domain;

namespace DocTrace.Processing;

public static class FileInspector
{
    /// <summary>
    /// Limits: 500 MiB on disk, 2 GiB of summed uncompressed entry lengths, and 20,000 entries.
    /// </summary>
    public const long MaxFileSize = 500L * 1024 * 1024;
    public const long MaxUncompressed = 2L * 1024 * 1024 * 1024;
    public const int MaxZipEntries = 20_000;

    /// <summary>
    /// The extension comparison ignores case; any other extension, or none, gives null.
    /// </summary>
    public static DocumentType? TypeFromExtension(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".docx" => DocumentType.Word,
            ".xlsx" => DocumentType.Excel,
            ".pdf" => DocumentType.Pdf,
            _ => null,
        };

    public static InspectionResult Inspect(string path)
    {
        var warnings = new List<string>();
        if (!File.Exists(path))
            return Fail(Loc.T("A fájl nem található."));
        var fi = new FileInfo(path);
        var declared = TypeFromExtension(path);
        if (declared is null)
            return Fail(Loc.T("Nem támogatott kiterjesztés (csak .docx, .xlsx, .pdf)."), fi.Length);
        if (fi.Length == 0) return Fail(Loc.T("A fájl üres."));
        if (fi.Length > MaxFileSize)
            return Fail(Loc.F("A fájl túl nagy (max. {0} MB).", MaxFileSize / 1024 / 1024), fi.Length);

        // Magic-byte ellenőrzés – a kiterjesztésnél ez számít.
        var head = new byte[8];
        try
        {
            using var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // A single Read fills up to 8 bytes. In a shorter file the rest of head stays zero,
            // and the signature tests then report no match.
            s.Read(head, 0, head.Length);
        }
        catch (IOException ex) { return Fail(Loc.T("A fájl nem olvasható (zárolt?): ") + ex.Message, fi.Length); }
        catch (UnauthorizedAccessException) { return Fail(Loc.T("Nincs olvasási jogosultság."), fi.Length); }
        bool isZip = head[0] == 0x50 && head[1] == 0x4B;                       // PK..
        bool isPdf = head[0] == 0x25 && head[1] == 0x50 && head[2] == 0x44 && head[3] == 0x46; // %PDF
        bool isCfb = head[0] == 0xD0 && head[1] == 0xCF && head[2] == 0x11 && head[3] == 0xE0; // régi bináris Office / titkosított

        // PDFs need only the signature check; the ZIP checks below apply to .docx and .xlsx only.
        if (declared == DocumentType.Pdf)
        {
            if (!isPdf) return Fail(Loc.T("A fájl kiterjesztése .pdf, de a tartalma nem PDF."), fi.Length);
            return new InspectionResult(true, DocumentType.Pdf, fi.Length, null, warnings);
        }

        // CFB is tested before the ZIP signature so encrypted or legacy Office files get their own
        // message.
        if (isCfb) return Fail(Loc.T("Jelszóval titkosított vagy régi bináris Office-fájl – nem támogatott."), fi.Length);
        if (!isZip) return Fail(Loc.T("A fájl nem érvényes Office Open XML csomag."), fi.Length);

        try
        {
            using var zip = ZipFile.OpenRead(path);
            if (zip.Entries.Count > MaxZipEntries)
                return Fail(Loc.T("Túl sok csomagelem (ZIP-korlát)."), fi.Length);
            // Sums the uncompressed lengths recorded in the directory and fails as soon as the
            // running total passes the limit. For example, three 800 MiB entries pass after two
            // (1600 MiB) and fail on the third (2400 MiB).
            long total = 0;
            foreach (var e in zip.Entries)
            {
                total += e.Length;
                if (total > MaxUncompressed)
                    return Fail(Loc.T("A kibontott méret meghaladja a korlátot (ZIP-bomba védelem)."), fi.Length);
                // Backslashes are normalised first so "..\" is caught as well. Any name containing
                // "../" or starting with "/" fails.
                var name = e.FullName.Replace('\\', '/');
                if (name.Contains("../") || name.StartsWith('/'))
                    return Fail(Loc.T("Érvénytelen útvonal a csomagban."), fi.Length);
            }
            if (zip.GetEntry("[Content_Types].xml") is null)
                return Fail(Loc.T("Hiányzik a [Content_Types].xml – sérült csomag."), fi.Length);
            // Signature and macro detection rely on entry names only, without opening the entries.
            if (zip.Entries.Any(e => e.FullName.StartsWith("_xmlsignatures/", StringComparison.OrdinalIgnoreCase)))
                return Fail(Loc.T("Digitálisan aláírt dokumentum – a pecsételés az aláírást érvénytelenítené, ezért alapból tiltott."), fi.Length);
            if (zip.Entries.Any(e => e.FullName.EndsWith("vbaProject.bin", StringComparison.OrdinalIgnoreCase)))
                return Fail(Loc.T("Makrót tartalmazó dokumentum – nem támogatott."), fi.Length);
            if (declared == DocumentType.Word && zip.GetEntry("word/document.xml") is null)
                return Fail(Loc.T("A fájl nem Word dokumentum (hiányzik a word/document.xml)."), fi.Length);
            if (declared == DocumentType.Excel && zip.GetEntry("xl/workbook.xml") is null)
                return Fail(Loc.T("A fájl nem Excel munkafüzet (hiányzik az xl/workbook.xml)."), fi.Length);
            // External links only add a warning; the result still succeeds.
            if (zip.Entries.Any(e => e.FullName.Contains("externalLink", StringComparison.OrdinalIgnoreCase)))
                warnings.Add(Loc.T("Külső hivatkozást tartalmaz – a program nem követi és nem futtatja."));
        }
        catch (InvalidDataException) { return Fail(Loc.T("Sérült ZIP-csomag."), fi.Length); }

        return new InspectionResult(true, declared, fi.Length, null, warnings);
    }

    /// <summary>
    /// Failures carry no type and an empty warning list, so warnings collected earlier are dropped.
    /// </summary>
    internal static InspectionResult Fail(string msg, long size = 0) =>
        new(false, null, size, msg, Array.Empty<string>());
}
