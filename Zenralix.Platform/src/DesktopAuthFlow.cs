using System.Buffers.Text;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Zenralix.Platform;

/// <summary>
/// The desktop sign-in attempt: a PKCE authorisation code delivered to a
/// loopback listener.
/// </summary>
/// <remarks>
/// Every attempt is fresh. The listener lives exactly as long as one
/// attempt: a port may be open only while a sign-in is awaited, never as
/// a standing server. Requests to any other path are answered with a
/// not-found page; the first request to the callback decides the attempt.
/// </remarks>
public sealed class DesktopAuthFlow
{
    /// <summary>How long the browser sign-in may take before the attempt is abandoned.</summary>
    public static readonly TimeSpan SignInTimeout = TimeSpan.FromMinutes(5);

    private const string AuthorizePath = "/desktop/authorize";
    private const string CallbackPath = "/zenralix/auth/callback";
    private const int PortAttempts = 3;

    private readonly Uri portalBaseUrl;
    private readonly Action<Uri> openBrowser;

    public DesktopAuthFlow(Uri portalBaseUrl)
        : this(portalBaseUrl, OpenBrowser)
    {
    }

    internal DesktopAuthFlow(Uri portalBaseUrl, Action<Uri> openBrowser)
    {
        ArgumentNullException.ThrowIfNull(portalBaseUrl);
        ArgumentNullException.ThrowIfNull(openBrowser);

        this.portalBaseUrl = portalBaseUrl;
        this.openBrowser = openBrowser;
    }

    /// <summary>
    /// Opens the portal sign-in in the default browser and waits for the
    /// code to come back on the loopback redirect.
    /// </summary>
    public async Task<AuthCodeResult> SignInAsync(CancellationToken ct)
    {
        // Fresh for every attempt: the verifier proves this code was
        // minted for this attempt, the state proves the callback answers
        // for it.
        string verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        // The challenge is the SHA-256 of the verifier's ASCII text, Base64url without padding,
        // which is what S256 requires; hashing other bytes would make every redemption fail.
        string challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        string state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));

        // Opened before the browser so the redirect port is known and already listening when the
        // portal answers.
        HttpListener? listener = StartLoopbackListener(out Uri redirectUri);
        try
        {
            // Linked so either the caller or the five-minute limit ends the wait; the two are told
            // apart in AwaitCallbackAsync.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(SignInTimeout);

            openBrowser(BuildAuthorizeUrl(redirectUri, state, challenge));

            string authorizationCode = await AwaitCallbackAsync(listener, state, deadline.Token, ct)
                .ConfigureAwait(false);

            return new AuthCodeResult
            {
                Code = authorizationCode,
                CodeVerifier = verifier,
                RedirectUri = redirectUri,
            };
        }
        finally
        {
            // Closing here frees the port on success, failure and cancellation alike, so no
            // listener outlives the attempt.
            listener?.Close();
        }
    }

    /// <summary>
    /// The portal's contract: a PKCE S256 response-type-code request
    /// naming the exact port-bearing loopback redirect.
    /// </summary>
    private Uri BuildAuthorizeUrl(Uri redirectUri, string state, string challenge)
    {
        string query = string.Join('&',
            "response_type=code",
            "redirect_uri=" + Uri.EscapeDataString(redirectUri.ToString()),
            "state=" + Uri.EscapeDataString(state),
            "code_challenge=" + Uri.EscapeDataString(challenge),
            "code_challenge_method=S256");

        return new Uri(portalBaseUrl, AuthorizePath + "?" + query);
    }

    private static void OpenBrowser(Uri url)
    {
        var start = new ProcessStartInfo(url.ToString()) { UseShellExecute = true };
        using Process? process = Process.Start(start);
        // ShellExecute returns once the browser is being asked to open;
        // the page and its fragment never reach this process.
    }

    /// <summary>
    /// Binds the loopback listener on a fresh ephemeral port. The port is
    /// not reserved between choosing it and binding it, so a collision is
    /// retried with a different port rather than trusted.
    /// </summary>
    private static HttpListener StartLoopbackListener(out Uri redirectUri)
    {
        for (int attempt = 0; attempt < PortAttempts; attempt++)
        {
            // Another process can take the port between this probe and Start, which is why a
            // failed Start retries with a new port.
            int port = FreeLoopbackPort();
            string prefix = $"http://127.0.0.1:{port}/";

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            try
            {
                listener.Start();
            }
            catch (HttpListenerException)
            {
                listener.Close();
                continue;
            }

            // The redirect keeps the exact port, because the portal and redemption compare it
            // whole.
            redirectUri = new Uri(prefix.TrimEnd('/') + CallbackPath);
            return listener;
        }

        // Reached only after all three bind attempts failed.
        throw new AuthFlowException("Could not open a local port to receive the sign-in response. Try again.");
    }

    /// <summary>
    /// Asks the OS for a free TCP port by binding an ephemeral socket and
    /// reading the assignment back; the socket is released immediately.
    /// </summary>
    private static int FreeLoopbackPort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Serves requests until one for the callback arrives, then checks the
    /// state, surfaces an authorisation error, or takes the code. Requests
    /// to any other path are answered and skipped.
    /// </summary>
    private static async Task<string> AwaitCallbackAsync(
        HttpListener listener,
        string state,
        CancellationToken deadline,
        CancellationToken caller)
    {
        HttpListenerContext context;
        while (true)
        {
            // One GetContextAsync at a time; every non-callback request is answered before the
            // next is asked for.
            Task<HttpListenerContext> pending = listener.GetContextAsync();
            try
            {
                context = await pending.WaitAsync(deadline).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The abandoned accept faults when the listener closes; observing its exception
                // keeps it from surfacing as unobserved.
                _ = pending.ContinueWith(static t => t.Exception, TaskScheduler.Default);
                // Caller cancellation is reported as cancellation, and only the deadline becomes a
                // timeout.
                caller.ThrowIfCancellationRequested();
                throw new TimeoutException($"Sign-in was not completed within {SignInTimeout.TotalMinutes:0} minutes.");
            }

            // Only the path decides, so favicon or stray requests get a 404 and do not end the
            // attempt.
            if (!string.Equals(context.Request.Url?.AbsolutePath, CallbackPath, StringComparison.Ordinal))
            {
                await RespondAsync(context, HttpStatusCode.NotFound,
                    Page("Not here", "This is not the sign-in page.")).ConfigureAwait(false);
                continue;
            }
            break;
        }

        System.Collections.Specialized.NameValueCollection query = context.Request.QueryString;

        // State is checked before error or code, so a response not minted for this attempt is
        // rejected whatever it carries.
        if (!MatchesState(query["state"], state))
        {
            await RespondAsync(context, HttpStatusCode.BadRequest,
                Page("Sign-in could not be verified", "Close this tab and try again from Zenralix.")).ConfigureAwait(false);
            throw new AuthFlowException("The sign-in response did not match this attempt and was rejected.");
        }

        string? error = query["error"];
        if (!string.IsNullOrEmpty(error))
        {
            // An empty description counts as none.
            string? description = query["error_description"] is { Length: > 0 } given ? given : null;
            await RespondAsync(context, HttpStatusCode.BadRequest,
                Page("Sign-in was refused", description ?? "Your organisation declined the request.")).ConfigureAwait(false);
            // The portal's description is preferred and the bare error code used only without one.
            throw new AuthFlowException("Sign-in was refused: " + (description ?? error));
        }

        string? code = query["code"];
        if (string.IsNullOrEmpty(code))
        {
            await RespondAsync(context, HttpStatusCode.BadRequest,
                Page("Sign-in is incomplete", "The response carried no authorisation code.")).ConfigureAwait(false);
            throw new AuthFlowException("The sign-in response carried no authorisation code.");
        }

        await RespondAsync(context, HttpStatusCode.OK,
            Page("You are signed in", "You can close this tab and go back to Zenralix.")).ConfigureAwait(false);

        return code;
    }

    private static bool MatchesState(string? returned, string expected)
    {
        if (returned is null)
        {
            return false;
        }
        // Fixed-time comparison keeps the check from revealing how much of the state matched;
        // unequal lengths simply compare false.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(returned),
            Encoding.UTF8.GetBytes(expected));
    }

    private static async Task RespondAsync(HttpListenerContext context, HttpStatusCode status, string html)
    {
        byte[] body = Encoding.UTF8.GetBytes(html);
        HttpListenerResponse response = context.Response;
        response.StatusCode = (int)status;
        response.ContentType = "text/html; charset=utf-8";
        // Length is set before writing so the response is sent with a fixed length, not chunked.
        response.ContentLength64 = body.Length;
        // no-store keeps the result page, whose URL carries the code, out of the browser cache.
        response.AddHeader("Cache-Control", "no-store");

        await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
        response.Close();
    }

    private static string Page(string heading, string detail) =>
        $$"""
        <!doctype html>
        <html lang="en"><head><meta charset="utf-8">
        <meta name="viewport" content="width=device-width,initial-scale=1">
        <title>Zenralix</title><style>
        :root{color-scheme:light dark}
        body{margin:0;min-height:100vh;display:grid;place-items:center;
        font:16px/1.5 "Segoe UI Variable Text","Segoe UI",system-ui,sans-serif}
        main{max-width:26rem;padding:2rem;text-align:center}
        h1{font-size:1.35rem;margin:0 0 .5rem}
        p{margin:0;opacity:.75}
        </style></head><body><main>
        <h1>{{WebUtility.HtmlEncode(heading)}}</h1>
        <p>{{WebUtility.HtmlEncode(detail)}}</p>
        </main></body></html>
        """;
}
