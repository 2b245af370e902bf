using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zenralix.Core;

namespace Zenralix.Platform;

/// <summary>
/// Decides whether a signed manifest on the server is for a newer build than the one running, and asks
/// the updater service to install it.
/// </summary>
/// <remarks>
/// Nothing automatic installs; an install is only ever requested by an explicit call.
/// </remarks>
public sealed class Updater
{
    // The domain-separated purpose string prepended to the signed payload, so a signature over the same
    // bytes can never verify as any other protocol element.
    private const string SignaturePurpose = "zenralix-desktop-update-v3";

    // A manifest is a few hundred bytes; a ceiling keeps a hostile or broken endpoint from handing the
    // installer a multi-gigabyte "manifest" to buffer.
    private const int MaxManifestBytes = 64 * 1024;

    // Policy subkey the guards read under HKLM, which a standard user cannot write.
    private const string PolicyKey = @"SOFTWARE\Policies\Zenralix";

    /// <summary>The product's per-machine key.</summary>
    public const string ProductKey = @"SOFTWARE\Zenralix";

    /// <summary>The product-version value under <see cref="ProductKey"/>.</summary>
    public const string ProductVersionValue = "Version";

    /// <summary>A non-zero DWORD under <see cref="ProductKey"/> marks a managed install.</summary>
    public const string ManagedInstallValue = "ManagedInstall";

    private readonly Func<HttpClient> httpClient;
    private readonly Func<AppState> readState;
    private readonly string currentVersion;
    private readonly Func<string?> rolloutId;
    private readonly IUpdaterService service;

    /// <summary>Reads the machine's rollout identity when given no fixed one.</summary>
    public Updater(
        Func<HttpClient> httpClient,
        Func<AppState> readState,
        string currentVersion,
        string? rolloutId = null,
        IUpdaterService? service = null)
        : this(httpClient, readState, currentVersion, RolloutSource(rolloutId), service)
    {
    }

    /// <summary>Takes the rollout identity from the given source.</summary>
    internal Updater(
        Func<HttpClient> httpClient,
        Func<AppState> readState,
        string currentVersion,
        Func<string?> rolloutId,
        IUpdaterService? service = null)
    {
        ArgumentNullException.ThrowIfNull(httpClient);
        ArgumentNullException.ThrowIfNull(readState);
        ArgumentNullException.ThrowIfNull(rolloutId);
        this.httpClient = httpClient;
        this.readState = readState;
        // A null current version becomes "0.0.0", so any release version in a manifest counts as
        // newer.
        this.currentVersion = currentVersion ?? "0.0.0";
        this.rolloutId = rolloutId;
        this.service = service ?? new UpdaterServiceClient();
    }

    /// <summary>
    /// An empty fixed identity counts as none. The machine source is then read on every use rather
    /// than once at construction.
    /// </summary>
    private static Func<string?> RolloutSource(string? fixedId) => string.IsNullOrEmpty(fixedId)
        ? MachineRolloutId.Read
        : () => fixedId;

    /// <summary>True when an administrator has asked that this machine be updated by other means.</summary>
    public static bool IsManagedInstall() =>
        ReadFlag(PolicyKey, "DisableSelfUpdate") || ReadFlag(ProductKey, ManagedInstallValue);

    /// <summary>
    /// Fetches the manifest and works out what should be offered, without downloading anything or asking
    /// the service to install it.
    /// </summary>
    /// <remarks>
    /// A signature, version, or host failure is reported as a result rather than thrown, so the caller
    /// never has to catch: the offer is advisory and the current version keeps working.
    /// </remarks>
    public async Task<UpdateStatus> CheckAsync(CancellationToken ct = default)
    {
        // The managed check comes first, so a managed machine never contacts the update host.
        if (IsManagedInstall()) return new UpdateStatus { Availability = UpdateAvailability.Managed };
        var manifestUrl = UpdateChannel.ManifestUrl;
        if (manifestUrl is null || !UpdateChannel.IsConfigured)
            return new UpdateStatus { Availability = UpdateAvailability.NotConfigured };
        try
        {
            var manifest = await FetchManifestAsync(manifestUrl, ct).ConfigureAwait(false);
            // This runs before Evaluate so that InRollout reads the rollout identity after the
            // service has been asked to run, not before.
            await EnsureRolloutIdAsync(manifest, ct).ConfigureAwait(false);
            return Evaluate(manifest, readState());
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or CryptographicException
                                            or InvalidOperationException or TaskCanceledException)
        {
            // The exception message goes out as Detail. The current version keeps running whatever
            // fails here.
            return new UpdateStatus { Availability = UpdateAvailability.Failed, Detail = exception.Message };
        }
    }

    /// <summary>
    /// The explicit Install click: asks the updater service to update this installation. Nothing is
    /// launched from here; this returns once the service has accepted or refused.
    /// </summary>
    public async Task<UpdateInstallResult> InstallAsync(CancellationToken ct = default)
    {
        if (IsManagedInstall()) return new UpdateInstallResult { Outcome = UpdateInstallOutcome.Managed };
        var manifestUrl = UpdateChannel.ManifestUrl;
        if (manifestUrl is null || !UpdateChannel.IsConfigured)
            return new UpdateInstallResult { Outcome = UpdateInstallOutcome.NotConfigured };
        // An early busy check spares the network fetch during a call. It is repeated in
        // RequestInstallAsync because a call can begin while the manifest downloads.
        if (IsBusy(readState()))
            return new UpdateInstallResult { Outcome = UpdateInstallOutcome.BlockedByCall };
        UpdateManifest manifest;
        try
        {
            manifest = await FetchManifestAsync(manifestUrl, ct).ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or JsonException or CryptographicException
                                            or InvalidOperationException or TaskCanceledException)
        {
            return new UpdateInstallResult { Outcome = UpdateInstallOutcome.Failed, Detail = exception.Message };
        }
        return await RequestInstallAsync(manifest, ct).ConfigureAwait(false);
    }

    internal async Task<UpdateInstallResult> RequestInstallAsync(
        UpdateManifest manifest, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The service is asked to run before the state and rollout identity are read, so Evaluate
        // reads the identity after that request.
        await EnsureRolloutIdAsync(manifest, ct).ConfigureAwait(false);
        var state = readState();
        if (IsBusy(state)) return new UpdateInstallResult { Outcome = UpdateInstallOutcome.BlockedByCall };
        var status = Evaluate(manifest, state);
        if (!status.IsAvailable) return new UpdateInstallResult { Outcome = UpdateInstallOutcome.NotOffered };
        if (status.RequiredDriverVersion is { } required)
        {
            return new UpdateInstallResult
            {
                Outcome = UpdateInstallOutcome.BlockedByDriver,
                RequiredDriverVersion = required,
                DriverFloorReachableHere = status.DriverFloorReachableHere,
            };
        }
        var acceptance = await service.RequestApplyAsync(ct).ConfigureAwait(false);
        // The state is read again after the service answers, because a call may have started while
        // the request was in flight. HoldForCall then turns Started into BlockedByCall but keeps
        // the acceptance, so it can still be withdrawn.
        var result = HoldForCall(Interpret(acceptance), readState());
        // A Started result leaves with its acceptance still open, so the caller must pass it to
        // AnswerAcceptanceAsync once the outcome is final.
        if (result.Outcome == UpdateInstallOutcome.Started) return result;
        // Any other outcome is answered here, which for a non-Started result means withdrawn.
        // Clearing the acceptance on the returned copy keeps the caller from answering it a second
        // time.
        await AnswerAcceptanceAsync(result).ConfigureAwait(false);
        return result with { Acceptance = null };
    }

    /// <summary>
    /// Answers the service's acceptance held by a result: disposed when the install started, withdrawn
    /// otherwise.
    /// </summary>
    public static async Task AnswerAcceptanceAsync(UpdateInstallResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var acceptance = result.Acceptance;
        if (acceptance is null) return;
        if (result.Outcome == UpdateInstallOutcome.Started)
        {
            // A started install keeps its acceptance, so here it is released with Dispose instead
            // of being withdrawn.
            acceptance.Dispose();
            return;
        }
        // Withdrawing tells the service not to go ahead with the request it accepted.
        await acceptance.WithdrawAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the updater service to run when a newer manifest in a partial rollout finds this machine
    /// without a rollout identity.
    /// </summary>
    private async Task EnsureRolloutIdAsync(UpdateManifest manifest, CancellationToken ct)
    {
        if (manifest.Rollback) return;
        // At 0% and at 100% InRollout decides without the identity, so only a partial rollout
        // needs one.
        if (manifest.Rollout <= 0 || manifest.Rollout >= 100) return;
        if (!IsNewer(currentVersion, manifest.Version)) return;
        if (!string.IsNullOrEmpty(rolloutId())) return;
        await service.EnsureRunningAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// What an answer from the update service comes to, without reading it as more.
    /// </summary>
    /// <remarks>
    /// Only a failure the service reports is relayed as a refusal; any other answer, or none, is a
    /// failure.
    /// </remarks>
    internal static UpdateInstallResult Interpret(ServiceRequestResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        switch (result.Outcome)
        {
            case ServiceRequestOutcome.Accepted:
                return new UpdateInstallResult { Outcome = UpdateInstallOutcome.Started, Acceptance = result.Acceptance };
            // Only a Failed reply is mapped by its reason code, and Refusal turns unknown codes
            // into a generic failure.
            case ServiceRequestOutcome.Answered when result.Reply is { Phase: UpdatePhase.Failed } failed:
                return Refusal(failed.Reason);
            case ServiceRequestOutcome.Answered when result.Reply is { } unexpected:
                return new UpdateInstallResult {
                    Outcome = UpdateInstallOutcome.Failed,
                    Detail = $"The Zenralix updater service answered {unexpected.Phase} ({unexpected.Reason}), which is not a decision Zenralix acts on.",
                };
            default:
                return new UpdateInstallResult {
                    Outcome = UpdateInstallOutcome.Failed,
                    Detail = result.Detail ?? "The Zenralix updater service could not be reached.",
                };
        }
    }

    /// <summary>Maps a refusal code to the outcome Zenralix can act on.</summary>
    /// <remarks>An unrecognised code stays a generic failure.</remarks>
    private static UpdateInstallResult Refusal(string reason) => reason switch
    {
        "managed" => new UpdateInstallResult { Outcome = UpdateInstallOutcome.Managed },
        "not_configured" => new UpdateInstallResult { Outcome = UpdateInstallOutcome.NotConfigured },
        "up_to_date" or "older_than_installed" or "deferred" =>
            new UpdateInstallResult { Outcome = UpdateInstallOutcome.NotOffered },
        "wrong_hash" or "wrong_size" or "bad_signature" or "wrong_publisher" or "untrusted_signature" =>
            new UpdateInstallResult { Outcome = UpdateInstallOutcome.Rejected, Detail = $"The Zenralix updater service refused the update: {reason}" },
        _ => new UpdateInstallResult { Outcome = UpdateInstallOutcome.Failed, Detail = $"The Zenralix updater service refused the update: {reason}" },
    };

    /// <summary>
    /// Whether a call is in progress. An update is never worth a dropped call.
    /// </summary>
    public static bool IsBusy(AppState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        return state.IsCallActive;
    }

    /// <summary>
    /// Turns a started request into <see cref="UpdateInstallOutcome.BlockedByCall"/> when a call began
    /// meanwhile, keeping the acceptance so it can still be answered. Any other result passes through.
    /// </summary>
    public static UpdateInstallResult HoldForCall(UpdateInstallResult result, AppState now)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(now);
        return result.Outcome == UpdateInstallOutcome.Started && IsBusy(now)
            ? new UpdateInstallResult { Outcome = UpdateInstallOutcome.BlockedByCall, Acceptance = result.Acceptance }
            : result;
    }

    /// <summary>
    /// Works out what a verified manifest offers this machine in its current state.
    /// </summary>
    public UpdateStatus Evaluate(UpdateManifest manifest, AppState state)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(state);
        if (manifest.Rollback)
        {
            // A rollback is offered whenever its version differs from the running one; the normal branch
            // below would refuse anything older than what is running. A rollback still passes the driver gate.
            if (CompareVersions(manifest.Version, currentVersion) is { } cmp && cmp != 0)
                return WithDriverGate(
                    new UpdateStatus { Availability = UpdateAvailability.Available, Version = manifest.Version, IsRollback = true },
                    manifest,
                    state);
            return new UpdateStatus { Availability = UpdateAvailability.UpToDate, Version = manifest.Version };
        }
        if (!IsNewer(currentVersion, manifest.Version))
            return new UpdateStatus { Availability = UpdateAvailability.UpToDate, Version = manifest.Version };
        // With no identity, a partial rollout reports Deferred rather than Available.
        if (!InRollout(rolloutId(), manifest.Version, manifest.Rollout))
            return new UpdateStatus { Availability = UpdateAvailability.Deferred, Version = manifest.Version };
        return WithDriverGate(
            new UpdateStatus { Availability = UpdateAvailability.Available, Version = manifest.Version },
            manifest,
            state);
    }

    /// <summary>
    /// Whether this machine's rollout identity falls within the announced rollout percentage.
    /// </summary>
    /// <remarks>
    /// 100% is everyone including a machine with no identity; 0% and a missing identity are nobody.
    /// </remarks>
    public static bool InRollout(string? rolloutId, string version, int rollout)
    {
        if (rollout >= 100) return true;
        if (rollout <= 0) return false;
        // The bucket takes the version as an input, so each release can select a different set of
        // machines. At rollout 25, buckets below 25 are in and bucket 25 is out.
        return !string.IsNullOrEmpty(rolloutId) && InstallId.BucketFor(rolloutId, version) < rollout;
    }

    /// <summary>True when an installed driver is below a manifest's required floor.</summary>
    /// <remarks>
    /// An unreadable version on either side is not a disagreement: returning false there is what keeps a
    /// driver-less install from being blocked.
    /// </remarks>
    public static bool DriverTooOld(string installed, string required) =>
        Version.TryParse(required, out var floor)
        && Version.TryParse(installed, out var have)
        && have < floor;

    /// <summary>
    /// True when a driver version satisfies a floor by the same comparison <see cref="DriverTooOld"/> uses.
    /// </summary>
    /// <remarks>An unreadable value is not a match.</remarks>
    public static bool DriverMeets(string? version, string floor) =>
        Version.TryParse(floor, out var required)
        && Version.TryParse(version, out var have)
        && have >= required;

    /// <summary>Whether <paramref name="offered"/> is strictly newer than <paramref name="current"/>.</summary>
    /// <remarks>Unparseable is neither, which is what makes a corrupt manifest a silent non-event.</remarks>
    public static bool IsNewer(string current, string offered)
    {
        return CompareVersions(offered, current) > 0;
    }

    /// <summary>
    /// Compares two "a.b.c" versions numerically, most significant field first.
    /// </summary>
    /// <remarks>
    /// Segment-wise integer comparison, <b>not</b> <see cref="Version"/>, so "0.10.2" is greater than
    /// "0.9.99". A fourth field is accepted and ignored. Null when either is not that shape.
    /// </remarks>
    public static int? CompareVersions(string a, string b)
    {
        // Fields compare as an int tuple, most significant first. For example, "0.10.2" gives
        // (0,10,2) and "0.9.99" gives (0,9,99), and 10 > 9 makes the first newer. If either side
        // is malformed the result is null, which IsNewer reads as not newer.
        if (AppVersionFields(a, allowFourth: true) is not { } va || AppVersionFields(b, allowFourth: true) is not { } vb) return null;
        return va.CompareTo(vb);
    }

    /// <summary>The first three fields of a three-part version, or of a four-part one when allowed.</summary>
    private static (int, int, int)? AppVersionFields(string? text, bool allowFourth)
    {
        if (text is null) return null;
        var parts = text.Split('.');
        if (!(parts.Length == 3 || (allowFourth && parts.Length == 4))) return null;
        var segments = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // Plain base-10 only: no sign, whitespace, or hexadecimal.
            if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out segments[i])) return null;
        }
        return (segments[0], segments[1], segments[2]);
    }

    /// <summary>True only for a release version: exactly three plain fields within 255.255.65535.</summary>
    public static bool IsReleaseVersion(string? text)
    {
        var fields = AppVersionFields(text, allowFourth: false);
        return fields is { Item1: <= 255, Item2: <= 255, Item3: <= 65535 };
    }

    /// <summary>
    /// The exact bytes that are signed and verified, and the only place their order is defined. A
    /// reformatted manifest is a new byte set and must be re-signed rather than edited in place. A
    /// manifest with no driver signs empty driver lines.
    /// </summary>
    public static byte[] SigningPayload(UpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var ic = CultureInfo.InvariantCulture;
        var driver = manifest.Driver;
        var lines = new[]
        {
            SignaturePurpose,
            manifest.Version,
            manifest.Url.AbsoluteUri,
            manifest.Sha256.ToLowerInvariant(),
            manifest.SizeBytes.ToString(ic),
            manifest.Rollout.ToString(ic),
            manifest.Rollback ? "true" : "false",
            manifest.MinDriverVersion ?? string.Empty,
            manifest.Expires?.ToUniversalTime().ToString("O", ic) ?? string.Empty,
            driver?.Version ?? string.Empty,
            driver?.Url.AbsoluteUri ?? string.Empty,
            driver?.Sha256.ToLowerInvariant() ?? string.Empty,
            driver?.SizeBytes.ToString(ic) ?? string.Empty,
            driver?.HardwareId ?? string.Empty,
            driver?.MinWindowsBuild.ToString(ic) ?? string.Empty,
            driver is null ? string.Empty : (driver.ExpectsRestart ? "true" : "false"),
        };
        // The lines are joined by a single '\n' with no trailing newline. An absent optional field
        // and an empty one both sign as an empty line, so they cannot be told apart by the
        // signature.
        return Encoding.UTF8.GetBytes(string.Join('\n', lines));
    }

    /// <summary>
    /// Checks a manifest's signature against the public key compiled into this build.
    /// </summary>
    /// <remarks>
    /// ECDSA with SHA-256, signatures DER-encoded.
    /// </remarks>
    public static bool VerifySignature(UpdateManifest manifest, string? signatureBase64)
        => VerifySignature(manifest, signatureBase64, UpdateChannel.PublicKey);

    /// <summary>Verifies against an explicit public key.</summary>
    public static bool VerifySignature(UpdateManifest manifest, string? signatureBase64, string? publicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (string.IsNullOrEmpty(signatureBase64) || string.IsNullOrEmpty(publicKeyBase64)) return false;
        byte[] signature, publicKey;
        try
        {
            signature = Convert.FromBase64String(signatureBase64);
            publicKey = Convert.FromBase64String(publicKeyBase64);
        }
        catch (FormatException) { return false; }
        using var key = ECDsa.Create();
        // A malformed key makes this import throw CryptographicException rather than return false.
        // CheckAsync and InstallAsync catch that and report it as a failure.
        key.ImportSubjectPublicKeyInfo(publicKey, out _);
        return key.VerifyData(
            SigningPayload(manifest),
            signature,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
    }

    private static UpdateStatus WithDriverGate(UpdateStatus status, UpdateManifest manifest, AppState state)
    {
        var requiredDriver = manifest.MinDriverVersion;
        // The gate applies only when both the installed version and the floor parse and the
        // installed driver is below the floor. A missing or unparseable floor lets the status
        // through. So does a driver in the manifest that already meets the floor, since the update
        // brings it.
        if (!DriverTooOld(state.Driver.InstalledVersion, requiredDriver) ||
            DriverMeets(manifest.Driver?.Version, requiredDriver!))
        {
            return status;
        }
        // The floor is reachable here when the bundled driver already meets it.
        return status with {
            RequiredDriverVersion = requiredDriver,
            DriverFloorReachableHere = DriverMeets(state.Driver.BundledVersion, requiredDriver!),
        };
    }

    private async Task<UpdateManifest> FetchManifestAsync(Uri manifestUrl, CancellationToken ct)
    {
        using var response = await httpClient().GetAsync(manifestUrl, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // A declared length over 64 KiB is refused before the body is read.
        if (response.Content.Headers.ContentLength is > MaxManifestBytes)
            throw new InvalidOperationException("The update manifest is implausibly large.");
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // The manifest's own URL is passed in so that artifact and driver hosts are compared
        // against it.
        return ParseManifest(body, manifestUrl, UpdateChannel.PublicKey);
    }

    /// <summary>Serialises a signed manifest the way the parser reads it back.</summary>
    public static string WriteManifest(UpdateManifest manifest, string signatureBase64)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var ic = CultureInfo.InvariantCulture;
        var node = new JsonObject
        {
            ["version"] = manifest.Version,
            ["url"] = manifest.Url.AbsoluteUri,
            ["sha256"] = manifest.Sha256,
            ["sizeBytes"] = manifest.SizeBytes,
            ["rollout"] = manifest.Rollout,
        };
        // Optional fields are written only when they differ from what the parser assumes when they
        // are absent. Absent rollback reads as false and absent driver or floor as null, so the
        // parsed manifest signs the same bytes. An empty floor is omitted and reads back as null,
        // which signs the same empty line.
        if (manifest.Rollback) node["rollback"] = true;
        if (manifest.MinDriverVersion is { Length: > 0 } requiredDriver)
            node["minDriverVersion"] = requiredDriver;
        if (manifest.Expires is { } expires)
            node["expires"] = expires.ToUniversalTime().ToString("O", ic);
        if (manifest.Driver is { } driver)
        {
            var driverNode = new JsonObject
            {
                ["version"] = driver.Version,
                ["url"] = driver.Url.AbsoluteUri,
                ["sha256"] = driver.Sha256,
                ["sizeBytes"] = driver.SizeBytes,
                ["hardwareId"] = driver.HardwareId,
                ["minWindowsBuild"] = driver.MinWindowsBuild,
            };
            if (driver.ExpectsRestart) driverNode["expectsRestart"] = true;
            node["driver"] = driverNode;
        }
        // The signature has to be over SigningPayload of this same manifest, or ParseManifest will
        // refuse it.
        node["signature"] = signatureBase64;
        return node.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Parses and verifies a manifest. Throws <see cref="InvalidOperationException"/> or
    /// <see cref="CryptographicException"/> when the body is malformed, names a host other than the
    /// configured one, fails verification, or has expired.
    /// </summary>
    public static UpdateManifest ParseManifest(string body, Uri manifestUrl, string? publicKeyBase64)
    {
        ArgumentNullException.ThrowIfNull(manifestUrl);
        using var document = JsonDocument.Parse(body);
        var root = document.RootElement;
        var version = Text(root, "version");
        var url = Text(root, "url");
        var sha = Text(root, "sha256");
        var signature = Text(root, "signature");
        if (version is null || url is null || sha is null || signature is null)
            throw new InvalidOperationException("The update manifest is missing a field.");
        // The artifact must use https and sit on the manifest's own host, compared
        // case-insensitively. A signed URL to any other host is refused before the signature is
        // checked.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var artifact)
            || artifact.Scheme != Uri.UriSchemeHttps
            || !string.Equals(artifact.Host, manifestUrl.Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The update manifest points somewhere other than the update host.");
        // No field means generally available; a field of the wrong type or outside 0-100 is malformed.
        var rollout = 100;
        // TryGetInt32 fails for a fraction, a string or null, so "50" or 50.5 is rejected rather
        // than read as 50 or ignored.
        if (root.TryGetProperty("rollout", out var rolloutField)
            && (!rolloutField.TryGetInt32(out rollout) || rollout is < 0 or > 100))
            throw new InvalidOperationException("The update manifest carries a rollout percentage outside 0-100.");
        var manifest = new UpdateManifest
        {
            Version = version,
            Url = artifact,
            Sha256 = sha,
            SizeBytes = Number(root, "sizeBytes"),
            Rollout = rollout,
            // A present boolean true is a rollback; anything else is not.
            Rollback = root.TryGetProperty("rollback", out var rollback)
                && rollback.ValueKind == JsonValueKind.True,
            MinDriverVersion = Text(root, "minDriverVersion"),
            Expires = Instant(root, "expires"),
            Driver = ReadDriver(root, manifestUrl),
        };
        // The signature is checked over the values as parsed and normalised here. The version
        // shape and the expiry are judged only after that, on signed values.
        if (!VerifySignature(manifest, signature, publicKeyBase64))
            throw new CryptographicException("The update manifest is not signed by Zenralix.");
        if (!IsReleaseVersion(manifest.Version))
            throw new InvalidOperationException("The update manifest's version is not a release version.");
        // An expired manifest is refused.
        if (manifest.Expires is { } expires && expires < DateTimeOffset.UtcNow)
            throw new InvalidOperationException($"The update manifest expired on {expires:u}.");
        return manifest;
    }

    /// <summary>
    /// Reads the optional driver block. It is part of the signed payload, so a block no key signed fails
    /// verification.
    /// </summary>
    /// <remarks>Host-gated exactly like the application artifact: a signed block never licenses a fetch from anywhere else.</remarks>
    private static UpdateDriverComponent? ReadDriver(JsonElement root, Uri manifestUrl)
    {
        if (!root.TryGetProperty("driver", out var element) || element.ValueKind != JsonValueKind.Object)
            return null;
        var version = Text(element, "version");
        var url = Text(element, "url");
        var sha = Text(element, "sha256");
        var hardwareId = Text(element, "hardwareId");
        var size = Number(element, "sizeBytes");
        var minBuild = Number(element, "minWindowsBuild");
        // Number returns 0 for a missing or non-numeric field, so the "<= 0" tests also reject
        // absent size and build values.
        if (version is null || url is null || sha is null || hardwareId is null || size <= 0 || minBuild <= 0)
            throw new InvalidOperationException("The update manifest carries an incomplete driver component.");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var artifact)
            || artifact.Scheme != Uri.UriSchemeHttps
            || !string.Equals(artifact.Host, manifestUrl.Host, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The driver component points somewhere other than the update host.");
        return new UpdateDriverComponent
        {
            Version = version,
            Url = artifact,
            Sha256 = sha,
            SizeBytes = size,
            HardwareId = hardwareId,
            MinWindowsBuild = (int)minBuild,
            ExpectsRestart = element.TryGetProperty("expectsRestart", out var restart)
                             && restart.ValueKind == JsonValueKind.True,
        };
    }

    private static long Number(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var node)
               && node.ValueKind == JsonValueKind.Number
               && node.TryGetInt64(out var value)
            ? value
            : 0;
    }

    private static DateTimeOffset? Instant(JsonElement root, string name)
    {
        var text = Text(root, name);
        return text is { Length: > 0 }
               && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                   DateTimeStyles.RoundtripKind, out var value)
            ? value
            : null;
    }

    private static string? Text(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var node) && node.ValueKind == JsonValueKind.String
            ? node.GetString()
            : null;
    }

    /// <summary>
    /// Reads an administrator-published non-zero DWORD flag under HKLM.
    /// </summary>
    private static bool ReadFlag(string policySubKey, string name)
    {
        // Off Windows there is no policy registry: nothing is managed.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(policySubKey);
            // GetValue returns an int only for a DWORD, so a string or QWORD value, a missing
            // value and a missing key all read as not set.
            return key?.GetValue(name) is int value && value != 0;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException
                                              or UnauthorizedAccessException or IOException)
        {
            // A registry that cannot be read counts as not managed, so self-update stays
            // available.
            return false;
        }
    }
}
