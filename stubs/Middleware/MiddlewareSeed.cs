// Stand-in for the Zenralix backend (stubs/, not the product): the accounts it serves.
using System.Text.Json;

namespace Zenralix.Stubs.Middleware;

/// <summary>
/// The stand-in's accounts: one tenant, its users and the user the portal signs in. Read from
/// middleware-seed.json at start; the stand-in reads it live on every request, so a host that
/// holds the object (a test) can change a standing or a limit while the stand-in runs.
/// </summary>
public sealed class MiddlewareSeed
{
    /// <summary>The seed file copied beside the stand-in's assembly.</summary>
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, "middleware-seed.json");

    /// <summary>The user id the portal signs in (there is no login form).</summary>
    public string CurrentUser { get; set; } = "";
    public TenantSeed Tenant { get; set; } = new();
    public List<UserSeed> Users { get; set; } = [];

    /// <summary>Reads a seed file whose keys are snake_case, like the API's.</summary>
    public static MiddlewareSeed Load(string? path = null) =>
        JsonSerializer.Deserialize<MiddlewareSeed>(
            File.ReadAllText(path ?? DefaultPath),
            new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })
        ?? throw new InvalidDataException("The seed file holds no seed.");

    /// <summary>The tenant: standing ("active", "suspended", "closed"), minutes, pinned provider and policies.</summary>
    public sealed class TenantSeed
    {
        public string Name { get; set; } = "";
        public string Status { get; set; } = "active";
        /// <summary>Minutes the plan includes; null is no limit.</summary>
        public double? MinutesIncluded { get; set; }
        public bool StopsAtZero { get; set; }
        public string MinutesBasis { get; set; } = "plan";
        /// <summary>The one provider the tenant allows; null lets the desktop's list decide.</summary>
        public string? Provider { get; set; }
        public int HeartbeatSeconds { get; set; } = 15;
        public int? IdleStopMinutes { get; set; }
        public int? MaxLegSeconds { get; set; }
        public bool CallerNotice { get; set; } = true;
        public string TranscriptSaving { get; set; } = "forbid";
        public string TranscriptVisibility { get; set; } = "allow";
        public List<string> Voices { get; set; } = ["female", "male"];
        /// <summary>The workspace terminology as the API answers it (snake_case), or null for none.</summary>
        public JsonElement? Terminology { get; set; }
    }

    /// <summary>A user: standing ("active", "inactive", "deprovisioned") and how long usage sharing runs from now.</summary>
    public sealed class UserSeed
    {
        public string Id { get; set; } = "";
        public string Email { get; set; } = "";
        public string Role { get; set; } = "employee";
        public string Status { get; set; } = "active";
        /// <summary>Days of usage sharing from the time of each answer; 0 is not sharing.</summary>
        public int UsageSharingDays { get; set; }
    }
}
