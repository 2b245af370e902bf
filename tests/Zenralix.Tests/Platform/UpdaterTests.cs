/*
 * Checks how Updater validates signed manifests, admits machines to a staged rollout and evaluates
 * an offer against the running version and driver. Manifests are signed here with a fresh P-256
 * key, and its public half is passed to ParseManifest. The last test builds an Updater without a
 * key, serves it a manifest through a fake HTTP handler, and expects the test key's signature to
 * be refused.
 */
using System.Net;
using System.Security.Cryptography;
using Zenralix.Core;
using Zenralix.Platform;

namespace Zenralix.Tests.Platform;

/// <summary>Signs with the test's own key pair; the shipped key stays the one the app trusts.</summary>
public sealed class UpdaterTests : IDisposable
{
    private static readonly Uri ManifestUrl = new("https://updates.test/desktop/latest.json");
    private readonly ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public void Dispose() => key.Dispose();

    /// <summary>
    /// The public key as base64 SubjectPublicKeyInfo, the same form in which
    /// UpdateChannel.PublicKey is passed to ParseManifest.
    /// </summary>
    private string PublicKey => Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    private static UpdateManifest Manifest(string version = "2.0.0") => new()
    {
        Version = version,
        Url = new Uri("https://updates.test/desktop/Zenralix-" + version + ".msi"),
        Sha256 = "AB12",
        SizeBytes = 1024,
        Rollout = 40,
        MinDriverVersion = "1.1.0",
        Expires = DateTimeOffset.UtcNow.AddDays(30),
    };

    /// <summary>
    /// Signs the bytes that SigningPayload produces, using SHA-256 and a DER-encoded signature,
    /// then has WriteManifest put the base64 signature into the manifest text.
    /// </summary>
    private string Signed(UpdateManifest manifest) => Updater.WriteManifest(manifest,
        Convert.ToBase64String(key.SignData(Updater.SigningPayload(manifest), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence)));

    [Fact]
    public void A_signed_manifest_parses_back_to_the_values_that_were_signed()
    {
        var manifest = Manifest();
        var parsed = Updater.ParseManifest(Signed(manifest), ManifestUrl, PublicKey);
        // Expires is normalised to UTC on both sides, so only the instant is compared; every other
        // value must survive the round trip for the records to be equal.
        Assert.Equal(manifest with { Expires = manifest.Expires!.Value.ToUniversalTime() }, parsed with { Expires = parsed.Expires!.Value.ToUniversalTime() });
    }

    [Fact]
    public void A_changed_value_another_host_an_odd_rollout_or_an_expired_offer_is_refused()
    {
        // Edits the text after signing, so the signature no longer matches the values.
        var tampered = Signed(Manifest()).Replace("\"AB12\"", "\"CD34\"");
        Assert.Throws<CryptographicException>(() => Updater.ParseManifest(tampered, ManifestUrl, PublicKey));
        // The signature itself is sound, but it is checked against UpdateChannel.PublicKey, which
        // did not make it.
        Assert.Throws<CryptographicException>(() => Updater.ParseManifest(Signed(Manifest()), ManifestUrl, UpdateChannel.PublicKey));
        // Validly signed, yet the installer's host differs from the host the manifest was fetched
        // from.
        var elsewhere = Signed(Manifest() with { Url = new Uri("https://mirror.test/Zenralix.msi") });
        Assert.Contains("update host", Assert.Throws<InvalidOperationException>(() => Updater.ParseManifest(elsewhere, ManifestUrl, PublicKey)).Message);
        // Relies on WriteManifest writing "rollout": 40 with exactly that spacing; otherwise
        // nothing is replaced and no exception is thrown. The expected error is the range message,
        // not a signature failure, even though the edit comes after signing.
        var rollout = Signed(Manifest()).Replace("\"rollout\": 40", "\"rollout\": 140");
        Assert.Contains("0-100", Assert.Throws<InvalidOperationException>(() => Updater.ParseManifest(rollout, ManifestUrl, PublicKey)).Message);
        var expired = Signed(Manifest() with { Expires = DateTimeOffset.UtcNow.AddDays(-1) });
        Assert.Contains("expired", Assert.Throws<InvalidOperationException>(() => Updater.ParseManifest(expired, ManifestUrl, PublicKey)).Message);
        var notRelease = Signed(Manifest("2.0.0.1"));
        Assert.Contains("release version", Assert.Throws<InvalidOperationException>(() => Updater.ParseManifest(notRelease, ManifestUrl, PublicKey)).Message);
    }

    [Fact]
    public void The_rollout_admits_a_stable_share_of_machines_per_release()
    {
        // At 25 percent of 400 ids about 100 should be admitted; the range 60 to 140 leaves room
        // for spread in the buckets.
        var ids = Enumerable.Range(0, 400).Select(i => "machine-" + i).ToList();
        var admitted = ids.Count(id => Updater.InRollout(id, "2.0.0", 25));
        Assert.InRange(admitted, 60, 140);
        Assert.All(ids, id => Assert.Equal(InstallId.BucketFor(id, "2.0.0"), InstallId.BucketFor(id, "2.0.0")));
        // Buckets depend on the release version, so a machine's place moves from one release to
        // the next.
        Assert.NotEqual(ids.Select(id => InstallId.BucketFor(id, "2.0.0")), ids.Select(id => InstallId.BucketFor(id, "2.0.1")));
        // A machine without an id is admitted only at 100 percent.
        Assert.True(Updater.InRollout(null, "2.0.0", 100));
        Assert.False(Updater.InRollout(null, "2.0.0", 99));
        Assert.False(Updater.InRollout("machine-1", "2.0.0", 0));
    }

    [Fact]
    public void Evaluation_defers_a_machine_outside_the_rollout_and_holds_back_for_an_old_driver()
    {
        var ids = Enumerable.Range(0, 100).Select(i => "machine-" + i).ToList();
        // Assumes the 100 ids include at least one inside and one outside a 40 percent rollout;
        // First throws otherwise.
        var inside = ids.First(id => Updater.InRollout(id, "2.0.0", 40));
        var outside = ids.First(id => !Updater.InRollout(id, "2.0.0", 40));
        // The installed driver 1.0.0 is below the manifest's MinDriverVersion of 1.1.0, while the
        // bundled 1.1.0 meets it.
        var oldDriver = new AppState { Driver = new DriverState { InstalledVersion = "1.0.0", BundledVersion = "1.1.0" } };
        Assert.Equal(UpdateAvailability.Deferred, For(outside).Evaluate(Manifest(), oldDriver).Availability);
        var held = For(inside).Evaluate(Manifest(), oldDriver);
        // The machine inside the rollout sees the update but cannot install it yet; the driver
        // floor is reachable because the bundled driver meets it.
        Assert.Equal((true, false, "1.1.0", true), (held.IsAvailable, held.CanInstall, held.RequiredDriverVersion, held.DriverFloorReachableHere));
        Assert.Equal(UpdateAvailability.UpToDate, For(inside, "2.0.0").Evaluate(Manifest(), new AppState()).Availability);
        // Running 3.0.0 against a 2.0.0 manifest marked Rollback is reported as a rollback.
        Assert.True(For(inside, "3.0.0").Evaluate(Manifest() with { Rollback = true }, new AppState()).IsRollback);
    }

    private static Updater For(string rolloutId, string current = "1.0.0") =>
        new(() => new HttpClient(), () => new AppState(), current, () => rolloutId);

    /// <summary>
    /// Answers every request with 200 and the same body, whatever the URL.
    /// </summary>
    private sealed class Serve(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }

    [Fact]
    public async Task A_check_here_reaches_the_signature_and_refuses_a_manifest_the_shipped_key_did_not_sign()
    {
        var body = Signed(Manifest() with { Url = new Uri("https://updates.vendor.example/desktop/Zenralix.msi") });
        // No key is passed, so the manifest signed with the test key must be refused by the key
        // Updater uses when none is given, and Detail names the signature as the reason.
        var status = await new Updater(() => new HttpClient(new Serve(body)), () => new AppState(), "1.0.0").CheckAsync();
        Assert.Equal(UpdateAvailability.Failed, status.Availability);
        Assert.Contains("not signed by Zenralix", status.Detail);
    }
}
