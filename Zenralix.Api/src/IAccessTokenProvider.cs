namespace Zenralix.Api;

/// <summary>Supplies and refreshes the operator access key.</summary>
public interface IAccessTokenProvider
{
    /// <summary>
    /// Returns the current key and may complete synchronously.
    /// </summary>
    ValueTask<string?> GetAccessTokenAsync(CancellationToken ct);

    /// <summary>
    /// The origin tells the provider which service the refreshed key is for.
    /// </summary>
    ValueTask<string?> RefreshAccessTokenAsync(Uri origin, CancellationToken ct);
}
