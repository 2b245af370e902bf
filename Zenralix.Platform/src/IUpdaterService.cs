/*
 * Asks the updater service to apply an update or to make sure it is running; ServiceRequestOutcome
 * classifies how a request ended.
 */
namespace Zenralix.Platform;


public interface IUpdaterService
{

    Task<ServiceRequestResult> RequestApplyAsync(CancellationToken ct);


    Task<bool> EnsureRunningAsync(CancellationToken ct);
}


public enum ServiceRequestOutcome
{

    Accepted,

    Answered,

    Unavailable,

    NotVerified,
}
