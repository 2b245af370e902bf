using Zenralix.Api;
using Zenralix.Providers;

namespace Zenralix.Session;

/// <summary>Derives the declaration a gateway publishes about its own registry.</summary>
public static class ClientDeclaration
{
    /// <summary>
    /// The gateway's advertised supported clients. Null when the registry is
    /// empty, which is the same as no declaration: the field is omitted
    /// rather than published as an empty list that would read as "support
    /// nothing".
    /// </summary>
    public static IReadOnlyList<ClientProvider>? Of(ITransportRegistry registry)
    {
        ArgumentNullException.ThrowIfNull(registry);

        var known = registry.Known;
        // An empty registry yields null, not an empty array.
        if (known.Count == 0)
        {
            return null;
        }

        // Sorting by provider id with ordinal comparison makes the published list independent of
        // registry order and culture, so the same registry always yields the same declaration.
        return known
            .Select(t => new ClientProvider
            {
                Provider = t.Id,
                Transport = TransportRegistry.WireName(t.Kind)
            })
            .OrderBy(p => p.Provider, StringComparer.Ordinal)
            .ToArray();
    }
}
