/*
 * Turns a terminology state into one localized line. Describe collects a part for each non-empty
 * kind (glossary terms with their pairs, spoken terms, linked glossaries), joins them with " · ",
 * and adds a status marker at the end. Pairs turns "sv:en" into "SV→EN".
 */
using System.Collections.Generic;
using System.Linq;
using Zenralix.App.Localization;
using Zenralix.Core;

namespace Zenralix.App.ViewModels;

/// <summary>
/// The terminology row, in words.
///
/// <para>Terminology the session has not applied says so, so its names never read as
/// honoured.</para>
/// </summary>
public static class TerminologyWording
{
    /// <summary>Language pairs spelled as <c>SV→EN</c>, comma-separated.</summary>
    internal static string Pairs(IReadOnlyList<string> pairs) =>
        string.Join(", ", pairs.Select(p => p.Replace(":", "→", System.StringComparison.Ordinal).ToUpperInvariant()));

    public static string Describe(TerminologyState? terminology)
    {
        // A null state gets its own wording, separate from a known state that simply holds no
        // terms.
        if (terminology is null)
        {
            return Loc.T("TerminologyUnknown");
        }

        var parts = new List<string>();
        if (terminology.GlossaryTerms > 0)
        {
            parts.Add(Loc.Format("TerminologyGlossary", Pairs(terminology.Pairs), terminology.GlossaryTerms));
        }
        if (terminology.SpokenTerms > 0)
        {
            parts.Add(Loc.Format("TerminologySpoken", terminology.SpokenTerms));
        }
        if (terminology.Linked.Count > 0)
        {
            // A linked entry with no pairs shows only its name, with no empty parentheses.
            var linked = terminology.Linked.Select(l =>
                l.Pairs.Count > 0 ? $"{l.Name} ({Pairs(l.Pairs)})" : l.Name);
            parts.Add(Loc.Format("TerminologyLinked", string.Join(", ", linked)));
        }
        // This check runs before the status markers, so empty terminology never reads as not
        // applied.
        if (parts.Count == 0)
        {
            return Loc.T("TerminologyNone");
        }

        // Not applied wins over out of date, so at most one marker is added.
        if (!terminology.Applied)
        {
            parts.Add(Loc.T("TerminologyNotApplied"));
        }
        else if (!terminology.Synced)
        {
            parts.Add(Loc.T("TerminologyOutOfDate"));
        }

        return string.Join(" · ", parts);
    }
}
