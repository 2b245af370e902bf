/*
 * Reads and deletes named startup values; StartupEntryDecision classifies such an entry.
 */
namespace Zenralix.Platform;



public interface IStartupRegistry
{


    string? Read(string valueName);


    string? Delete(string valueName);
}


public enum StartupEntryDecision
{

    Absent,

    Ours,

    Changed,
}
