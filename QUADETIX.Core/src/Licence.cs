/*
 * Parses, verifies, stores and reports a signed licence key. TryParse normalises the pasted text,
 * decodes it and checks the P-256 signature against the built-in public key, and reads the body
 * fields only after that. Install stores the accepted normalised key under the log folder, and
 * Load reads it back; both set the shared static Current, which Describe reports. When no key file
 * exists, Load first tries TryAdoptAuthorKey, which picks a key from an issuer ledger and passes
 * it through Install, so it meets the same checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace QUADETIX.Core {
  /// <summary>
  /// A key is "QUADETIX1." plus base64url of 96 bytes: a 32-byte body, then a 64-byte P-256 signature
  /// (r||s) over the body with SHA-256.
  /// </summary>
  public sealed class Licence {
    public const string Prefix = "QUADETIX1.";
    private const int BodyLen = 32, SigLen = 64;
    private static readonly DateTime Epoch = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public string Tag { get; private init; } = "";
    public string Id { get; private init; } = "";
    public DateTime Issued { get; private init; }
    public DateTime? Expires { get; private init; }
    public string Raw { get; private init; } = "";
    /// <summary>
    /// Compares UTC calendar dates, so a key stays valid through its whole expiry day and counts as
    /// expired from the next day.
    /// </summary>
    public bool IsExpired => Expires.HasValue && DateTime.UtcNow.Date > Expires.Value.Date;
    public static string Path => System.IO.Path.Combine(Log.LogDir, "licence.key");
    public static bool TestOverride { get; set; }
    /// <summary>
    /// When set, replaces the default issuer folder under the user profile.
    /// </summary>
    public static string? IssuerDirOverride { get; set; }
    public static Licence? Current { get; private set; }
    /// <summary>
    /// Needs both signing.pkcs8 and issued.csv in the issuer folder, though the signing file is
    /// only checked for existence. Any exception returns false.
    /// </summary>
    private static bool TryAdoptAuthorKey() {
      try {
        string dir = IssuerDirOverride
          ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".quadetix-issuer");
        if (!File.Exists(System.IO.Path.Combine(dir, "signing.pkcs8"))) return false;
        string ledger = System.IO.Path.Combine(dir, "issued.csv");
        if (!File.Exists(ledger)) return false;
        // The header row is skipped. A row counts only if it has at least five comma-separated
        // columns and the fifth starts with the prefix, matched case-sensitively.
        var rows = File.ReadAllLines(ledger).Skip(1).Select(l => l.Split(','))
          .Where(c => c.Length >= 5 && c[4].StartsWith(Prefix, StringComparison.Ordinal)).ToList();
        // A row with "never" in the fourth column wins, else the last valid row does. Example: A
        // (never) then B (dated) gives A; B then C, both dated, gives C.
        string[]? mine = rows.LastOrDefault(c => c[3].Equals("never", StringComparison.OrdinalIgnoreCase))
                  ?? rows.LastOrDefault();
        if (mine == null) return false;
        // Install verifies and writes the key to Path, so later Loads read it from the file and
        // skip adoption.
        if (!Install(mine[4], out string? why)) {
          Log.Warn("licence: author key in the issuer ledger was rejected -- " + why);
          return false;
        }
        Log.Info("licence: adopted the author's own key (" + mine[1] + ") -- this is the machine that holds the signing key, so no key needs pasting here");
        return true;
      } catch (Exception e) { Log.Warn("licence: could not adopt an author key: " + e.Message); return false; }
    }
    public static Licence? Load() {
      try {
        // Adoption is tried only while no key file exists; on success Install has already set
        // Current.
        if (!File.Exists(Path) && TryAdoptAuthorKey()) return Current;
        if (!File.Exists(Path))
        { Current = null; Log.Info("licence: none installed"); return null; }
        // A key that fails parsing clears Current. An expired key still parses and stays Current;
        // it is only logged as expired.
        if (TryParse(File.ReadAllText(Path), out Licence? l, out string? why)) {
          Current = l;
          Log.Info($"licence: ok {l!.Tag} {l.Id}{(l.Expires.HasValue ? $", expires {l.Expires:yyyy-MM-dd}" : ", no expiry")}{(l.IsExpired ? " (EXPIRED)" : "")}");
        } else { Current = null; Log.Warn("licence: stored key rejected -- " + why); }
        return Current;
      } catch (Exception e)
      { Log.Error("licence: could not be read", e); Current = null; return null; }
    }
    public static bool Install(string pasted, out string? why) {
      if (!TryParse(pasted, out Licence? l, out why)) return false;
      try {
        Directory.CreateDirectory(Log.LogDir);
        File.WriteAllText(Path, l!.Raw);
        Current = l;
        Log.Info($"licence: accepted and stored for {l.Tag} ({l.Id})");
        return true;
      } catch (Exception e) { why = "could not be saved: " + e.Message; Log.Error("licence save failed", e); return false; }
    }
    public static bool TryParse(string? pasted, out Licence? licence, out string? why) {
      licence = null; why = "";
      if (string.IsNullOrWhiteSpace(pasted))
      { why = "the key is empty"; return false; }
      // All whitespace and zero-width spaces are removed, so a key wrapped across lines still
      // parses. The prefix match ignores case, but Raw is rebuilt with the exact Prefix.
      string s = new string(pasted!.Where(c => !char.IsWhiteSpace(c) && c != '\u200b').ToArray());
      if (s.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase)) s = s.Substring(Prefix.Length);
      else { why = "that does not look like a licence key (it should start QUADETIX1.)"; return false; }
      byte[] bytes;
      try { bytes = FromBase64Url(s); } catch { why = "the key is damaged -- some characters are missing or altered"; return false; }
      // 96 bytes correspond to 128 base64url characters.
      if (bytes.Length != BodyLen + SigLen) { why = $"the key is the wrong length ({bytes.Length} bytes)"; return false; }
      byte[] body = bytes.AsSpan(0, BodyLen).ToArray(), sig = bytes.AsSpan(BodyLen, SigLen).ToArray();
      try {
        using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        ecdsa.ImportParameters(LicenceKeys.P256Point(Convert.FromBase64String(LicenceKeys.PublicKeyB64)));
        // The signature covers only the 32-byte body in raw r||s form, the format VerifyData
        // expects by default.
        if (!ecdsa.VerifyData(body, sig, HashAlgorithmName.SHA256))
        { why = "this key was not issued by the author"; return false; }
      } catch (Exception e) { why = "the key could not be checked: " + e.Message; return false; }
      // Body layout as read: byte 0 version, byte 3 name length, bytes 4 to 14 name, 15 to 22
      // hardware id, 23 to 24 issued day and 25 to 26 expiry day, both big-endian.
      if (body[0] != 1) { why = $"this key is format v{body[0]}; this build understands v1"; return false; }
      int nameLen = body[3];
      if (nameLen < 1 || nameLen > 11) { why = "the key's name field is invalid"; return false; }
      string tag = Encoding.ASCII.GetString(body, 4, nameLen).Trim();
      // Eight bytes become 16 upper-case hex characters.
      string hardwareId = Convert.ToHexString(body.AsSpan(15, 8).ToArray());
      // Example: bytes 0x1F, 0x40 give 8000 days after Epoch. An expiry field of 0xFFFF means no
      // expiry.
      int issued = (body[23] << 8) | body[24];
      int expires = (body[25] << 8) | body[26];
      licence = new Licence {
        Tag = tag,
        Id = hardwareId,
        Issued = Epoch.AddDays(issued),
        Expires = expires == 0xFFFF ? null : Epoch.AddDays(expires),
        Raw = Prefix + s
      };
      return true;
    }
    private static byte[] FromBase64Url(string s) {
      string b = s.Replace('-', '+').Replace('_', '/');
      // Pads to a multiple of four: 128 characters need none, and 10 become 12. A length leaving
      // remainder 1 throws, and TryParse reports that key as damaged.
      b = b.PadRight((b.Length + 3) / 4 * 4, '=');
      return Convert.FromBase64String(b);
    }
    public static string Describe() {
      var l = Current;
      if (l == null) return "licence: none (unlicensed build)";
      return $"licence: {l.Tag} {l.Id} issued {l.Issued:yyyy-MM-dd} expires {(l.Expires?.ToString("yyyy-MM-dd") ?? "never")}{(l.IsExpired ? " -- EXPIRED" : "")}";
    }
    /// <summary>
    /// Always empty in this code.
    /// </summary>
    public static string GlassTag => "";
  }
}
