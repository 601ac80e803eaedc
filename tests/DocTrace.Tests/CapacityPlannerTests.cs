/*
 * Builds a StampProfile from strategy lines given in argument order, plans it against one shared
 * sample DOCX, and checks each line's decision and the plan's totals. The expected numbers follow
 * from the two capacities named in the class summary (Metadata 3, CustomXml 50) and from the
 * profile's InsufficientCapacityAction.
 */
using DocTrace.Domain;
using DocTrace.Processing;
using DocTrace.Watermark;
using Xunit;
using D = DocTrace.Watermark.CapacityDecision;

namespace DocTrace.Tests;

/// <summary>Real strategies on a real DOCX: Docx.Metadata holds 3 units, Docx.CustomXml 50.</summary>
public class CapacityPlannerTests
{
    private static readonly string Source = TestFiles.Docx(Path.Combine(TestFiles.TempDir(), "forras.docx"));
    private static readonly StrategyRegistry Strategies = ProcessorRegistry.CreateDefaultStrategies();

    private static StampProfileStrategy S(string id, int count, int min = 0, bool fallback = false, bool enabled = true,
        bool required = false, RepetitionScope scope = RepetitionScope.Document, int? max = null) => new()
    {
        StrategyId = id, RepetitionCount = count, MinCount = min, AllowFallback = fallback, Enabled = enabled,
        Required = required, Scope = scope, MaxCount = max
    };

    private static CapacityPlan Plan(InsufficientCapacityAction action, params StampProfileStrategy[] lines)
    {
        // Priority follows argument order, so the assertions can read p.Lines by the same index as
        // the arguments.
        for (int i = 0; i < lines.Length; i++) lines[i].Priority = i;
        var profile = new StampProfile { DocumentType = DocumentType.Word, CapacityAction = action, Strategies = lines.ToList() };
        // The session is opened per plan and disposed when Plan returns, so no test holds the file
        // open.
        using var session = DocxSession.Open(Source, false);
        return CapacityPlanner.Plan(profile, Strategies, session);
    }

    [Fact]
    public void Disabled_and_not_applicable_methods()
    {
        var p = Plan(InsufficientCapacityAction.Abort, S("Docx.Metadata", 2), S("Docx.CustomXml", 9, enabled: false),
            S("Pdf.Info", 1), S("Docx.CustomXml", 1, scope: RepetitionScope.Page));
        // Pdf.Info does not apply to a Word file, and a Page-scoped CustomXml line is not
        // applicable either.
        Assert.Equal([D.Sufficient, D.Disabled, D.NotApplicable, D.NotApplicable], p.Lines.Select(l => l.Decision));
        Assert.True(p.Feasible);
        Assert.False(p.RequiresApproval);
        Assert.Equal(("Docx.Metadata", 2), (p.Executable.Single().StrategyId, p.Executable.Single().Planned));
        // TotalRequested is 2 + 1 + 1 = 4. The disabled line's 9 is left out, and only the
        // Metadata line's 2 is planned.
        Assert.Equal((4, 2), (p.TotalRequested, p.TotalPlanned));

        // A required method that cannot run blocks the plan, as does a plan that embeds nothing.
        Assert.Single(Plan(InsufficientCapacityAction.Abort, S("Docx.Metadata", 2), S("Nincs.Ilyen", 1, required: true)).Problems);
        Assert.False(Plan(InsufficientCapacityAction.Abort, S("Docx.Metadata", 2, enabled: false)).Feasible);
    }

    [Fact]
    public void Shortfall_follows_the_capacity_action()
    {
        var abort = Plan(InsufficientCapacityAction.Abort, S("Docx.Metadata", 5, min: 1, fallback: true), S("Docx.CustomXml", 1));
        // A request of 5 against 3 available plans 0 under Abort; the minimum of 1 and the
        // fallback flag do not rescue it.
        Assert.Equal((D.InsufficientSpace, 3, 0), (abort.Lines[0].Decision, abort.Lines[0].Available, abort.Lines[0].Planned));
        Assert.False(abort.Feasible);

        var reduced = Plan(InsufficientCapacityAction.ReduceToMinimum, S("Docx.Metadata", 5, min: 3));
        Assert.Equal((D.Reduced, 3), (reduced.Lines[0].Decision, reduced.Lines[0].Planned));
        Assert.True(reduced.Feasible && reduced.RequiresApproval);
        // A minimum of 4 cannot be met by 3 available units, so reducing fails.
        Assert.False(Plan(InsufficientCapacityAction.ReduceToMinimum, S("Docx.Metadata", 5, min: 4)).Feasible);

        var sub = Plan(InsufficientCapacityAction.Substitute, S("Docx.Metadata", 5, fallback: true), S("Docx.CustomXml", 1));
        // The 2 missing Metadata units move to CustomXml, whose 1 becomes 1 + 2 = 3, and both
        // lines plan 3.
        Assert.Equal([(D.Substituted, 3), (D.Sufficient, 3)], sub.Lines.Select(l => (l.Decision, l.Planned)));
        Assert.True(sub.Feasible && sub.RequiresApproval);
        // No fallback allowed, or the other method's maximum leaves no room: treated as Abort.
        Assert.False(Plan(InsufficientCapacityAction.Substitute, S("Docx.Metadata", 5), S("Docx.CustomXml", 1)).Feasible);
        Assert.False(Plan(InsufficientCapacityAction.Substitute, S("Docx.Metadata", 5, fallback: true),
            S("Docx.CustomXml", 1, max: 2)).Feasible);
    }
}
