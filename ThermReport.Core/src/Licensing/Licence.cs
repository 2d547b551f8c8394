using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ThermReport.Core.Licensing;

/// <summary>
/// The licence client: registration, activation, and seat verification.
/// </summary>
public static class Licence
{
    public const string Product = "lanvitor_junction";

    /// <summary>
    /// The agreement version this build of LANVITOR Junction is bound by, exactly
    /// as the server has it. Every registration sends it;
    /// <see cref="AgreementAccepted"/> says whether this computer has
    /// already text-accepted it.
    /// </summary>
    public const string AgreementVersion = "PRIRIREN Software Licence Agreement 1.0 with Schedule 1.0 (14/11/2026)";

    // The licence agreement's page, the consent question's exact words
    // (punctuation is exact), and the support page.
    public const string AgreementUrl = "https://licensing.example/software/lanvitor-junction/licence";
    public const string ConsentText =
        "Email me occasional news and updates from Northwind Science. I can unsubscribe at any time.";
    public const string SupportPage = "https://licensing.example/support/lanvitor-junction";

    /// <summary>Ed25519 public key; verifies the tokens the server signs.</summary>
    const string PublicKeyPem =
        "-----BEGIN PUBLIC KEY-----\n" +
        "MCowBQYDK2VwAyEAYiSQ2U4FtoMLWiuj3G/DdYpCyfKK/32700qePt03j9A=\n" +
        "-----END PUBLIC KEY-----";

    /// <summary>The agreement's text file (LICENSE.txt) beside LANVITOR Junction.</summary>
    public static string AgreementFile()
    {
        // Checks beside the assembly first, then a sibling Resources folder; the first LICENSE.txt
        // found wins.
        foreach (var dir in new[] { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "..", "Resources") })
        {
            var f = Path.Combine(dir, "LICENSE.txt");
            if (File.Exists(f)) return Path.GetFullPath(f);
        }
        // Null when neither location has the file.
        return null;
    }

    /// <summary>True once this computer has recorded text-accepting the agreement.</summary>
    public static bool AgreementAccepted => Load().AcceptedAgreement == AgreementVersion;

    /// <summary>Record that this computer text-accepted this build's agreement version.</summary>
    public static void RecordAcceptance()
    {
        // Load-modify-save keeps the key, token and other stored fields intact.
        var s = Load();
        s.AcceptedAgreement = AgreementVersion;
        s.AcceptedAt = DateTime.Now;
        Save(s);
    }

    /// <summary>
    /// An environment override replaces the server address; the trailing slash is trimmed so Post
    /// can always join with "/".
    /// </summary>
    public static string BaseUrl =>
        (Environment.GetEnvironmentVariable("LANVITOR_LICENCE_URL")
         ?? "https://licensing.example/api/plugin").TrimEnd('/');

    static byte[] PublicKey
    {
        get
        {
            // A key file from the environment replaces the built-in key only when the file exists;
            // otherwise the embedded PEM is used.
            var f = Environment.GetEnvironmentVariable("LANVITOR_LICENCE_PUBKEY_FILE");
            return f != null && File.Exists(f)
                ? Ed25519.RawKeyFromPem(File.ReadAllText(f))
                : Ed25519.RawKeyFromPem(PublicKeyPem);
        }
    }

    static string StorePath =>
        Environment.GetEnvironmentVariable("LANVITOR_LICENCE_STORE")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
                        "LANVITOR Junction", "licence.json");

    /// <summary>
    /// Stable, anonymous machine identifier: a hash of an OS-provided machine
    /// GUID. The same computer always gets the same one; nothing personal
    /// leaves the machine.
    /// </summary>
    public static string MachineId => _machineId ??=
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("lanvitor_junction:" + RawMachineId()))).ToLowerInvariant();
    /// <summary>
    /// Cached for the process lifetime, so the id is computed at most once per run apart from a
    /// concurrent first use.
    /// </summary>
    static string _machineId;

    static string RawMachineId()
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                using var k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // An absent or empty MachineGuid falls through to the name-based fallback.
                if (k?.GetValue("MachineGuid") is string g && g.Length > 0) return g;
            }
            else if (OperatingSystem.IsMacOS())
            {
                var psi = new ProcessStartInfo("ioreg", "-rd1 -c IOPlatformExpertDevice")
                { RedirectStandardOutput = true, UseShellExecute = false };
                using var p = Process.Start(psi);
                // The wait is capped at 5 seconds after reading output; any failure lands in the
                // catch and the fallback.
                var o = p.StandardOutput.ReadToEnd(); p.WaitForExit(5000);
                var m = Regex.Match(o, "\"IOPlatformUUID\" = \"([^\"]+)\"");
                if (m.Success) return m.Groups[1].Value;
            }
        }
        catch { }
        // Fallback id from machine and user names, so different users on one computer get
        // different ids.
        return Environment.MachineName + ":" + Environment.UserName;
    }

    public static string MachineName
    {
        get
        {
            try
            {
                if (OperatingSystem.IsMacOS())
                {
                    var psi = new ProcessStartInfo("scutil", "--get ComputerName")
                    { RedirectStandardOutput = true, UseShellExecute = false };
                    using var p = Process.Start(psi);
                    var n = p.StandardOutput.ReadToEnd().Trim(); p.WaitForExit(3000);
                    if (n.Length > 0) return n;
                }
            }
            catch { }
            return Environment.MachineName;
        }
    }

    // ------------------------------------------------------------------
    // Local storage: the licence key, the signed token, roaming state.
    // ------------------------------------------------------------------
    sealed class Stored
    {
        public string LicenceKey { get; set; }
        public string Token { get; set; }
        public bool Roaming { get; set; }
        public int Seats { get; set; } = 1;
        /// <summary>
        /// Only "revoked", "moved", "full" and "ended" are read back by Status; other values fall
        /// to the roaming/none branch.
        /// </summary>
        public string State { get; set; }       // null = holding a valid token; else revoked/moved/full/ended
        public string Message { get; set; }
        public DateTime? LastCheck { get; set; }
        public string Email { get; set; }
        public string AcceptedAgreement { get; set; }
        public DateTime? AcceptedAt { get; set; }
    }

    static Stored Load()
    {
        // A missing, unreadable or corrupt file yields empty state, which Status reports as not
        // registered.
        try { return File.Exists(StorePath) ? JsonSerializer.Deserialize<Stored>(File.ReadAllText(StorePath)) ?? new Stored() : new Stored(); }
        catch { return new Stored(); }
    }

    static void Save(Stored s)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath));
        // Written to a temporary file and then moved over the real one, so a failed write never
        // leaves a half-written store.
        File.WriteAllText(StorePath + ".tmp",
            JsonSerializer.Serialize(s, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(StorePath + ".tmp", StorePath, overwrite: true);
    }

    static byte[] B64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores base64url to standard base64 and pads to a multiple of 4: a 22-character
        // segment gets 2 "=".
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    /// <summary>Verify a token's signature, product, and machine. Null when it fails.</summary>
    public static JsonObject Verify(string token)
    {
        try
        {
            if (string.IsNullOrEmpty(token)) return null;
            // Split at the first dot only: payload before it, signature after; the signature
            // covers the payload's ASCII text as sent.
            var parts = token.Split('.', 2);
            if (parts.Length != 2) return null;
            // The signature is checked before the payload is parsed, so unsigned content is never
            // trusted.
            if (!Ed25519.Verify(PublicKey, Encoding.ASCII.GetBytes(parts[0]), B64Url(parts[1]))) return null;
            var p = JsonNode.Parse(B64Url(parts[0])) as JsonObject;
            if (p?["p"]?.GetValue<string>() != Product) return null;   // token is for another product
            if (p["m"]?.GetValue<string>() != MachineId) return null;  // token is for another computer
            return p;
        }
        catch { return null; }
    }

    /// <summary>Where the licence stands right now, without the network.</summary>
    public static LicenceStatus Status()
    {
        var s = Load();
        var p = Verify(s.Token);
        // A token counts only when verified and its "x" expiry, parsed round-trip as UTC, is still
        // in the future.
        if (p != null
            && DateTime.TryParse(p["x"]?.GetValue<string>(), null, DateTimeStyles.RoundtripKind, out var x)
            && x > DateTime.UtcNow)
        {
            return new LicenceStatus(LicenceState.Licensed, s.LicenceKey, p["em"]?.GetValue<string>(),
                                     p["t"]?.GetValue<string>() == "roaming", s.Seats, null, x.ToLocalTime());
        }

        // No key means never activated, whatever else is stored.
        if (s.LicenceKey == null) return new LicenceStatus(LicenceState.None);

        switch (s.State)
        {
            case "revoked": return new LicenceStatus(LicenceState.Revoked, s.LicenceKey, s.Email, s.Roaming, s.Seats, s.Message);
            case "ended":   return new LicenceStatus(LicenceState.Ended, s.LicenceKey, s.Email, s.Roaming, s.Seats, s.Message);
            case "moved":   return new LicenceStatus(LicenceState.Moved, s.LicenceKey, s.Email, s.Roaming, s.Seats, s.Message);
            // A full state is always reported as roaming since only roaming seats can fill.
            case "full":    return new LicenceStatus(LicenceState.Full, s.LicenceKey, s.Email, true, s.Seats, s.Message);
        }
        // Without a valid token and no recorded state, roaming waits for a network seat while
        // non-roaming needs one more online check.
        return s.Roaming
            ? new LicenceStatus(LicenceState.Offline, s.LicenceKey, s.Email, true, s.Seats)
            : new LicenceStatus(LicenceState.None, s.LicenceKey, s.Email, false, 1,
                "The licence needs to be checked online once more.");
    }

    /// <summary>The stored licence key, or null.</summary>
    public static string Key => Load().LicenceKey;

    /// <summary>True while licensing is enforced (always, unless disabled for tests).</summary>
    public static bool Enforced { get; set; } =
        Environment.GetEnvironmentVariable("LANVITOR_JUNCTION_NO_LICENCE") != "1";

    /// <summary>True when the plugin may run.</summary>
    public static bool Allowed => !Enforced || Status().Ok;

    /// <summary>
    /// True when the last server check is older than the check interval
    /// (5 minutes roaming, 24 hours non-roaming), or when there has been
    /// none yet. No network: just the clock since the last stored check.
    /// </summary>
    public static bool CheckDue()
    {
        var s = Load();
        // Nothing to check without a key, so an unregistered computer never triggers a check.
        if (s.LicenceKey == null) return false;
        var interval = s.Roaming ? TimeSpan.FromMinutes(5) : TimeSpan.FromHours(24);
        // No recorded check counts as due.
        return s.LastCheck is not DateTime last || DateTime.UtcNow - last > interval;
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Register with the licence server: sends name, email, organisation,
    /// and the newsletter preference, and gets the key emailed back.
    /// </summary>
    public static async Task<(bool Ok, string Message)> Register(
        string name, string email, string organisation, bool newsletter, bool roaming, bool acceptedAgreement)
    {
        // Refused locally before any network call when the agreement box is unticked.
        if (!acceptedAgreement)
            return (false, "Tick that you've read and agree to the licence agreement first (Read the licence agreement shows it).");
        try
        {
            var (code, body) = await Post("register", new
            {
                name, email, organisation,
                newsletter,
                // The exact sentence the box was ticked against.
                consentText = newsletter ? ConsentText : (string)null,
                roaming,
                // The acceptance proof: the agreement version and this
                // computer's fingerprint.
                acceptedAgreement = true,
                agreementVersion = AgreementVersion,
                fingerprint = new { machine = MachineId, name = MachineName },
            });
            if (code == 200)
            {
                var s = Load();
                // Stored email is trimmed and lower-cased; the message echoes the email as typed.
                s.Email = email.Trim().ToLowerInvariant();
                s.AcceptedAgreement = AgreementVersion;
                s.AcceptedAt = DateTime.Now;
                Save(s);
                // "resent" true means the address was already registered and the key was emailed
                // again.
                bool resent = body["resent"]?.GetValue<bool>() ?? false;
                return (true, resent
                    ? "You're already registered: your key has been emailed to " + email + " again. Paste it below and choose Activate."
                    : "Registered. Your key is on its way to " + email + " (check the junk folder too). " +
                      "Paste it below and choose Activate.");
            }
            return (false, Str(body, "error") ?? $"Registration failed ({code}).");
        }
        catch (Exception ex)
        {
            return (false, "Couldn't reach the licence server: " + ex.Message);
        }
    }

    /// <summary>Activate this computer with a licence key. Moves the key here if it was on another computer.</summary>
    public static async Task<(LicenceStatus, string)> Activate(string key)
    {
        // Keys are normalised to trimmed upper case before sending and storing.
        key = key.Trim().ToUpperInvariant();
        try
        {
            var (code, body) = await Post("activate", new { key, machine = MachineId, name = MachineName, product = Product });
            // The key is set on the loaded state but only persisted by Apply's Save.
            var s = Load(); s.LicenceKey = key;
            return Apply(s, code, body, activating: true);
        }
        catch (Exception ex) { return (Status(), "Couldn't reach the licence server: " + ex.Message); }
    }

    /// <summary>Check with the server and refresh the local token. Silent when offline.</summary>
    public static async Task<(LicenceStatus, string)> Check()
    {
        var s = Load();
        if (s.LicenceKey == null) return (Status(), null);
        try
        {
            var (code, body) = await Post("check", new { key = s.LicenceKey, machine = MachineId, name = MachineName, product = Product });
            return Apply(s, code, body);
        }
        catch { return (Status(), null); }
    }

    /// <summary>Release this computer's seat; with <paramref name="forget"/>, also drop the stored token and state.</summary>
    public static async Task<(bool, string)> Release(bool forget)
    {
        var s = Load();
        if (s.LicenceKey == null) return (false, "No licence on this computer.");
        try
        {
            var (code, body) = await Post("release", new { key = s.LicenceKey, machine = MachineId, product = Product });
            // The local token is dropped even when the server refuses the release; the key itself
            // is kept.
            if (forget)
            {
                s.Token = null; s.State = null; s.Message = null;
                Save(s);
            }
            return code == 200 ? (true, forget
                ? "Released from this computer: activate the key on the new one."
                : "Seat released.") : (false, Str(body, "error") ?? $"Release failed ({code}).");
        }
        catch (Exception ex) { return (false, "Couldn't reach the licence server: " + ex.Message); }
    }

    // ------------------------------------------------------------------
    // HTTP
    // ------------------------------------------------------------------
    static async Task<(int, JsonObject)> Post(string route, object body)
    {
        using var resp = await Http.PostAsJsonAsync(BaseUrl + "/" + route, body);
        var text = await resp.Content.ReadAsStringAsync();
        JsonObject obj;
        // A non-JSON body becomes an "error" entry, cut to 200 characters, so callers can show it.
        try { obj = JsonNode.Parse(text) as JsonObject ?? new JsonObject(); }
        catch { obj = new JsonObject { ["error"] = text.Length > 200 ? text[..200] : text }; }
        return ((int)resp.StatusCode, obj);
    }
    static string Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    static (LicenceStatus, string) Apply(Stored s, int code, JsonObject r, bool activating = false)
    {
        // The check time is recorded for every answer, so CheckDue waits a full interval even
        // after an error.
        s.LastCheck = DateTime.UtcNow;
        string error = Str(r, "error"), reason = Str(r, "reason");
        // Roaming and seat counts from the reply are applied before the token is verified and
        // saved even on an unverified reply.
        if (r?["roaming"]?.GetValue<bool>() is bool rm) s.Roaming = rm;
        if (r?["seats"] is JsonValue sv && sv.TryGetValue<int>(out var seats)) s.Seats = seats;

        switch (code)
        {
            // A 200 without a string token falls to the default branch and changes no licence
            // state.
            case 200 when Str(r, "token") is string token:
            {
                if (Verify(token) == null)
                {
                    // A response we cannot verify never replaces the stored
                    // state: redirected/forged responses must not be able
                    // to grant or withdraw anything.
                    Save(s);
                    return (Status(), "The server's answer didn't verify: the licence was not changed.");
                }
                // Clearing State and Message makes Status rely on the fresh token alone.
                s.Token = token; s.State = null; s.Message = null;
                Save(s);
                var st = Status();
                bool moved = r["moved"]?.GetValue<bool>() ?? false;
                return (st, (activating ? (moved ? "Activated here (moved from the other computer)."
                                                : "Activated.") + " " : "") + st.Describe());
            }
            // These codes withdraw the token and store the reason so Status can describe it
            // offline.
            case 403 when reason == "revoked":
                s.Token = null; s.State = "revoked"; s.Message = error;
                break;
            case 409 when reason == "moved":
                s.Token = null; s.State = "moved"; s.Message = error;
                break;
            case 409 when reason == "full":
                s.Token = null; s.State = "full"; s.Message = error;
                break;
            case 402:
                s.Token = null; s.State = "ended"; s.Message = error;
                break;
            case 404:
                // The key is unknown: when activating, forget it; otherwise
                // hold it as revoked.
                if (activating) { s.LicenceKey = null; s.Token = null; break; }
                s.Token = null; s.State = "revoked"; s.Message = error ?? "Licence not found.";
                break;
            default:
                // Unrecognised codes keep the current token and state; only the check time and
                // roaming fields are saved.
                Save(s);
                return (Status(), error ?? $"The licence server answered {code}.");
        }
        Save(s);
        return (Status(), error ?? "");
    }
}
