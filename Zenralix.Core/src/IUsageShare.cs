/*
 * Declares a contract for offering an event, whose call id may be null.
 */
namespace Zenralix.Core;

public interface IUsageShare
{
    void Offer(ZenralixEvent zenralixEvent, string? callId);
}
