/*
 * Exchanges an authorization code result for a set of tokens.
 */
namespace Zenralix.Platform;


public interface IAuthCodeExchanger
{

    Task<TokenSet> ExchangeAsync(AuthCodeResult result, CancellationToken ct);
}
