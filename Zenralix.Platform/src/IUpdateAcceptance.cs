/*
 * An accepted update that can be withdrawn asynchronously and must be disposed.
 */
namespace Zenralix.Platform;


public interface IUpdateAcceptance : IDisposable
{

    Task<bool> WithdrawAsync();
}
