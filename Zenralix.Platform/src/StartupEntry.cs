namespace Zenralix.Platform;

/// <summary>
/// Whether the start-with-Windows value is still Zenralix's own, so removal never deletes a value
/// the user or another program put there.
/// </summary>
public static class StartupEntry
{
    /// <param name="recordedCommand">the command the install wrote, when it recorded one</param>
    /// <param name="currentValue">the Run value as it stands now</param>
    /// <param name="executablePath">this app's executable</param>
    public static StartupEntryDecision Decide(string? recordedCommand, string? currentValue, string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(currentValue)) return StartupEntryDecision.Absent;
        // A recorded command is the proof: the value must still be exactly what was written.
        if (!string.IsNullOrEmpty(recordedCommand))
            return string.Equals(recordedCommand, currentValue, StringComparison.Ordinal)
                ? StartupEntryDecision.Ours
                : StartupEntryDecision.Changed;
        // Without a record, the value is ours only when the program it launches is this one.
        return !string.IsNullOrEmpty(executablePath)
               && string.Equals(LaunchedProgram(currentValue), executablePath, StringComparison.OrdinalIgnoreCase)
            ? StartupEntryDecision.Ours
            : StartupEntryDecision.Changed;
    }

    /// <summary>The program part of a command line: the quoted path, or the text before the
    /// first argument.</summary>
    private static string LaunchedProgram(string command)
    {
        var text = command.Trim();
        if (text.StartsWith('"'))
        {
            var close = text.IndexOf('"', 1);
            return close < 0 ? text[1..] : text[1..close];
        }
        var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return exe < 0 ? text.Split(' ')[0] : text[..(exe + 4)];
    }
}
