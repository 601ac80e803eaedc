using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace DocTrace.Infrastructure;

public sealed partial class DocTraceDbContext
{
    /// <summary>The same rule as UtcConverter for optional times; null passes through.</summary>
    private sealed class NullableUtcConverter() : ValueConverter<DateTime?, DateTime?>(
        v => v == null ? v : v.Value.Kind == DateTimeKind.Utc ? v : v.Value.ToUniversalTime(),
        v => v == null ? v : DateTime.SpecifyKind(v.Value, DateTimeKind.Utc));
}
