/*
 * Builds a plain-text diagnostics report from the machine facts and the check results. It writes
 * the heading and intro, then aligned fact lines, then one verdict line per check with its detail
 * and an optional technical line. A labelled details section follows only when details were given.
 * Every fact value, title, detail, technical note and detail pair passes through Redact, so the
 * current user's profile path appears as %USERPROFILE%.
 */
using System.Globalization;
using System.Text;

namespace Zenralix.Platform.Doctor;


public sealed record DoctorReportLine
{

    public required string CheckId { get; init; }


    public required string ReasonCode { get; init; }


    public required DoctorStatus Status { get; init; }


    public required string Title { get; init; }


    public required string Detail { get; init; }


    public string? Technical { get; init; }
}


public sealed record DoctorReportFact(string Label, string Value);


public static class DoctorReport
{

    /// <summary>
    /// The longest bracketed verdicts, "[SKIPPED]" and "[RUNNING]", are 9 characters, so a width of
    /// 10 always leaves a space before the check id; "[PASS]" gets four spaces of padding.
    /// </summary>
    private const int VerdictColumn = 10;

    public static string Build(
        MachineFacts facts,
        string heading,
        string intro,
        IReadOnlyList<DoctorReportLine> lines,
        string detailsHeading,
        IReadOnlyList<DoctorReportFact> details)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentNullException.ThrowIfNull(details);

        var report = new StringBuilder();
        report.AppendLine(heading);
        report.AppendLine(intro);
        report.AppendLine();
        Fact(report, "app version", facts.AppVersion);
        Fact(report, "windows", facts.Os);
        Fact(report, "architecture",
            facts.OsArchitecture + " (process " + facts.ProcessArchitecture + ")");
        Fact(report, "session", facts.IsRemoteSession ? "remote desktop" : "console");
        // The time is converted to UTC and formatted with the invariant culture, so the output
        // ends in a literal Z whatever the local zone or culture.
        Fact(report, "generated", facts.GeneratedAt.ToUniversalTime()
            .ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        report.AppendLine();

        foreach (var line in lines)
        {

            report.Append(("[" + Verdict(line.Status) + "]").PadRight(VerdictColumn))
                .Append(line.CheckId).Append(" (").Append(line.ReasonCode)
                .Append(") — ").AppendLine(Redact(line.Title));
            report.Append("        ").AppendLine(Redact(line.Detail));
            // The technical line is written only when Technical is neither null nor empty.
            if (line.Technical is { Length: > 0 } technical)
            {

                report.Append("        · ").AppendLine(Redact(technical));
            }
        }

        // With no details, the blank line and the details heading are skipped as well.
        if (details.Count > 0)
        {

            report.AppendLine();
            report.AppendLine(detailsHeading);
            foreach (var (label, value) in details)
            {

                report.Append("  ").Append(Redact(label)).Append(": ")
                    .AppendLine(Redact(value));
            }
        }

        return report.ToString();
    }


    public static string Redact(string text)
    {
        // Null and empty input both come back as an empty string, so a missing value prints as
        // blank rather than throwing.
        if (string.IsNullOrEmpty(text))
        {

            return string.Empty;
        }

        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // If the profile folder cannot be resolved, the text is returned unchanged. Otherwise
        // every occurrence is replaced, ignoring case, e.g. "<profile>\logs\a.txt" becomes
        // "%USERPROFILE%\logs\a.txt".
        return profile.Length == 0
            ? text

            : text.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Labels are padded to 14 characters, so "architecture" (12) gets two spaces before its value.
    /// </summary>
    private static void Fact(StringBuilder report, string label, string value) =>

        report.Append(label.PadRight(14)).AppendLine(Redact(value));

    /// <summary>
    /// Any status without its own arm, including Running, prints as "RUNNING".
    /// </summary>
    private static string Verdict(DoctorStatus status) => status switch
    {
        DoctorStatus.Pass => "PASS",
        DoctorStatus.Warn => "WARN",
        DoctorStatus.Fail => "FAIL",
        DoctorStatus.Skipped => "SKIPPED",
        _ => "RUNNING",
    };
}
