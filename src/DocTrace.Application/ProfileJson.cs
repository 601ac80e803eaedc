/*
 * Defines the portable JSON shape of a stamping profile and the serializer settings used to read
 * and write it. The outer class holds profile-level flags, with enums carried as strings. The
 * nested class holds one entry per strategy. The shared options enforce camelCase names and turn
 * unknown properties into read errors.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DocTrace.Application;

/// <summary>
/// A profil hordozható JSON-formájának sémája (v1). Külön osztályban –
/// a DTO-változás nem érintheti a <c>StampProfile</c> entitást. Új mezők mind opcionálisak legyenek,
/// hogy a régebbi fájl érvényes maradjon; törés esetén a <see cref="SchemaVersion"/> növelendő.
/// </summary>
public sealed class ProfileJson
{
    /// <summary>
    /// ProfileService.FromJson rejects any value other than 1, and a file that omits the field gets
    /// this default of 1.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;
    public string Name { get; set; } = "";
    public string DocumentType { get; set; } = "WORD";
    public bool StrictContentValidation { get; set; } = true;
    public bool StrictVisualValidation { get; set; } = true;
    public bool VerifyAfterStamping { get; set; } = true;
    public string CapacityAction { get; set; } = "Abort";
    public List<StrategyJson> Strategies { get; set; } = new();

    public sealed class StrategyJson
    {
        public string StrategyId { get; set; } = "";
        public bool Enabled { get; set; }
        public bool Required { get; set; }
        public int RepetitionCount { get; set; }
        public int MinimumRepetitionCount { get; set; }
        public int? MaximumRepetitionCount { get; set; }
        public string Scope { get; set; } = "Document";
        public string Distribution { get; set; } = "Automatic";
        public string ErrorCorrection { get; set; } = "None";
        public bool AllowFallback { get; set; }
        public int Priority { get; set; }
        /// <summary>
        /// Kept as raw JSON elements so strategy-specific parameters round-trip without a typed
        /// schema. The value is null when a strategy has none, and is then omitted on write.
        /// </summary>
        public Dictionary<string, JsonElement>? Parameters { get; set; }
    }

    /// <summary>
    /// Disallow makes a misspelled or unknown field a deserialization error instead of a silent
    /// drop. WhenWritingNull leaves out a null maximum and null parameters.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
}
