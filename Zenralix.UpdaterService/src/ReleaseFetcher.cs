using System.Net;
using Zenralix.Platform;

namespace Zenralix.UpdaterService;

/// <summary>
/// Owns one HttpClient for its lifetime, built with the proxy, redirect and credential settings
/// from NewHandler; dispose it to release the handler.
/// </summary>
public sealed class ReleaseFetcher : IDisposable
{
    private const int MaxManifestBytes = 64 * 1024;
    private const long MaxArtifactBytes = 512L * 1024 * 1024;

    private readonly HttpClient client;

    public ReleaseFetcher()
        : this(MachineProxy.Read())
    {
    }

    /// <summary>
    /// The given machine proxy wiring is applied here, once, when the client is
    /// built.
    /// </summary>
    internal ReleaseFetcher(IWebProxy machineProxy)
    {
        HttpClientHandler? handler = null;
        try
        {
            // If the HttpClient constructor throws, handler is still set and the finally block
            // disposes it; once the client exists, nulling it hands ownership over.
            handler = NewHandler(machineProxy);
            client = new HttpClient(handler, disposeHandler: true)
            {
                Timeout = TimeSpan.FromMinutes(10),
            };
            handler = null; // the client owns it now
        }
        finally
        {
            handler?.Dispose();
        }
        client.DefaultRequestHeaders.UserAgent.ParseAdd("Zenralix-Updater/1.0");
    }

    /// <summary>
    /// Redirects off, because the host is policy and there is no per-hop URL
    /// policy inside an HTTP client; cookies off and no default credentials,
    /// so the logged-on user's session means nothing here.
    /// </summary>
    internal static HttpClientHandler NewHandler(IWebProxy machineProxy) => new()
    {
        AllowAutoRedirect = false,
        UseDefaultCredentials = false,
        UseCookies = false,
        Credentials = null,
        Proxy = machineProxy,
    };

    public async Task<string> ManifestAsync(Uri manifestUrl, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifestUrl);
        using HttpResponseMessage response = await client.GetAsync(manifestUrl, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // Only a declared length is checked here; a response with no Content-Length passes this
        // test and is read whole.
        if (response.Content.Headers.ContentLength is > MaxManifestBytes)
        {
            throw new InvalidOperationException("manifest_too_large");
        }

        return await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
    }

    public async Task<string> DownloadAsync(Uri url, long expectedSize, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(url);
        // The size comes from the caller's signed manifest and bounds both the stream and the
        // final length check; 512 MiB is the ceiling.
        if (expectedSize <= 0 || expectedSize > MaxArtifactBytes)
        {
            // A signed size this absurd is not a file, it is a way to fill a
            // disk; refuse before a single byte is fetched.
            throw new InvalidOperationException("implausible_size");
        }

        // The staging file name comes from the URL's last path segment, so two URLs ending in the
        // same name land on the same file and FileMode.Create overwrites it.
        string path = Path.Combine(ServicePaths.Staging, SafeName(url));
        // ResponseHeadersRead lets the body stream in 128 KiB chunks, so at most one buffer past
        // the signed size is ever read.
        using (HttpResponseMessage response = await client
                   .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                   .ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            await using Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using FileStream target = new(
                path, FileMode.Create, FileAccess.Write, FileShare.None);

            byte[] buffer = new byte[128 * 1024];
            long written = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
            {
                // The count is checked before the chunk is written, so the file on disk never
                // exceeds expectedSize.
                written += read;
                if (written > expectedSize)
                {
                    // Streaming stops at the signed size, so a server that keeps
                    // writing cannot fill the disk first.
                    throw new InvalidOperationException("longer_than_signed");
                }

                await target.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            }

            // A stream that ends early leaves a partial file at path; the caller gets an
            // exception, not the path.
            if (written != expectedSize)
            {
                throw new InvalidOperationException("shorter_than_signed");
            }
        }

        return path;
    }

    private static string SafeName(Uri url)
    {
        string name = Path.GetFileName(url.AbsolutePath);
        // Anything that could escape Staging or be unusable as a file name (empty, over 128 chars,
        // invalid characters, "." or "..") falls back to one fixed name.
        if (string.IsNullOrEmpty(name) || name.Length > 128
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name is "." or "..")
        {
            return "artifact.bin";
        }

        return name;
    }

    public void Dispose() => client.Dispose();
}
