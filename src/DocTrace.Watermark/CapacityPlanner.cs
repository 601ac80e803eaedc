using DocTrace.Domain;

namespace DocTrace.Watermark;

/// <summary>Disabled is last so the stamping page's catch-all arm shows it as „Kikapcsolva”.</summary>
public enum CapacityDecision { Sufficient, Reduced, Substituted, NotApplicable, InsufficientSpace, Disabled }

/// <summary>One profile method in the plan. Planned is the unit count Embed gets for every copy.</summary>
public sealed record CapacityPlanLine(string StrategyId, string DisplayName, bool Enabled, bool Required,
    int Requested, int Minimum, int Available, int Planned, CapacityDecision Decision, string Reason);

public sealed record CapacityPlan(IReadOnlyList<CapacityPlanLine> Lines, IReadOnlyList<string> Problems)
{
    /// <summary>Only lines with planned units reach Embed; blocked and disabled lines plan zero.</summary>
    public IEnumerable<CapacityPlanLine> Executable => Lines.Where(l => l.Planned > 0);
    public bool Feasible => Problems.Count == 0;
    /// <summary>Any deviation from the profile, reduced or moved units, needs the user's consent.</summary>
    public bool RequiresApproval => Lines.Any(l => l.Decision is CapacityDecision.Reduced or CapacityDecision.Substituted);
    public int TotalRequested => Lines.Where(l => l.Enabled).Sum(l => l.Requested);
    public int TotalPlanned => Lines.Sum(l => l.Planned);
}

public static class CapacityPlanner
{
    public static CapacityPlan Plan(StampProfile profile, StrategyRegistry strategies, IDocumentSession session)
    {
        var lines = new List<CapacityPlanLine>();
        var problems = new List<string>();
        var shortfalls = new List<int>(); // line indexes waiting for a substitute
        foreach (var ps in profile.Strategies.OrderBy(s => s.Priority))
        {
            var s = strategies.Find(ps.StrategyId);
            var line = new CapacityPlanLine(ps.StrategyId, s?.DisplayName ?? ps.StrategyId, ps.Enabled, ps.Required,
                ps.RepetitionCount, ps.MinCount, 0, 0, CapacityDecision.Disabled, "");
            if (!ps.Enabled) { lines.Add(line); continue; }
            if (s is null || s.DocumentType != session.Type || !s.Supports(ps.Scope))
            {
                // An optional method that cannot run is only shown; a required one blocks the run.
                lines.Add(line with { Decision = CapacityDecision.NotApplicable,
                    Reason = Loc.T("A módszer ehhez a dokumentumhoz vagy hatókörhöz nem alkalmas.") });
                if (ps.Required)
                    problems.Add(Loc.F("A kötelező „{0}” módszer nem alkalmazható.", line.DisplayName));
                continue;
            }
            int available = s.GetCapacity(session);
            if (ps.MaxCount is { } max) available = Math.Min(available, max);
            line = line with { Available = available };
            if (available >= ps.RepetitionCount)
                line = line with { Planned = ps.RepetitionCount, Decision = CapacityDecision.Sufficient };
            else if (profile.CapacityAction == InsufficientCapacityAction.ReduceToMinimum && available >= ps.MinCount)
                line = line with { Planned = available, Decision = CapacityDecision.Reduced,
                    Reason = Loc.F("Csökkentve {0} egységről {1} egységre.", ps.RepetitionCount, available) };
            else
            {
                line = line with { Decision = CapacityDecision.InsufficientSpace,
                    Reason = Loc.F("Kevés hely: {0} egység kell, {1} fér el.", ps.RepetitionCount, available) };
                if (profile.CapacityAction == InsufficientCapacityAction.Substitute && ps.AllowFallback)
                    shortfalls.Add(lines.Count);
                else
                    problems.Add(Loc.F("„{0}”: {1} egység kell, csak {2} fér el.", line.DisplayName, ps.RepetitionCount, available));
            }
            lines.Add(line);
        }

        // Substitutes are chosen after every line is known, so a later-priority method can take the
        // shortfall; spare room is what remains after the method's own units and earlier moves.
        foreach (int i in shortfalls)
        {
            var l = lines[i];
            int missing = l.Requested - l.Available;
            int t = lines.FindIndex(o => o.Decision == CapacityDecision.Sufficient && o.Available - o.Planned >= missing);
            if (t < 0)
            {
                problems.Add(Loc.F("„{0}”: {1} egység kell, csak {2} fér el, és nincs helyettesítő módszer.",
                    l.DisplayName, l.Requested, l.Available));
                continue;
            }
            lines[t] = lines[t] with { Planned = lines[t].Planned + missing,
                Reason = Loc.F("+{0} egység helyettesítésként ({1}).", missing, l.DisplayName) };
            lines[i] = l with { Planned = l.Available, Decision = CapacityDecision.Substituted,
                Reason = Loc.F("{0} egység áthelyezve ide: {1}.", missing, lines[t].DisplayName) };
        }

        // A copy with no mark at all could never be traced, so such a plan cannot start.
        if (problems.Count == 0 && lines.All(l => l.Planned == 0))
            problems.Add(Loc.T("A terv egyetlen pecsétet sem helyez el."));
        return new CapacityPlan(lines, problems);
    }
}
