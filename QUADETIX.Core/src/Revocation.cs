using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace QUADETIX.Core;

/// <summary>
/// Signed licence revocation.
///
/// `JHMCSREV1.&lt;base64url payload&gt;.&lt;base64url signature&gt;`, the payload listing revoked licence IDs one per
/// line, the signature a raw R||S P-256 signature over the payload bytes, signed with the private half
/// of the public key written into this file.
/// </summary>
public static class Revocation
{
    const string Magic = "JHMCSREV1";

    const string PublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAET9BpdqdDYC5EJHVPp3Qeybht6H5EtZDNjImVHMcUUJMEyvbKwK3Hx8scsMBuTN53tl4yCv5COSxuIpR8vLD8fA==";

    public static string Url => "https://raw.githubusercontent.com/example-org/F14BU-HMD/main/revoked.txt";

    // Build one HttpClient and reuse it. Constructing a fresh client per pass leaks sockets
    static readonly HttpClient Http = CreateClient();

    static HttpClient CreateClient()
    {
        // A timeout raises an exception, which CheckAsync turns into null.
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("F14BU-HMD/" + Version.App);
        return c;
    }

    /// <summary>
    /// Fetch the signed list and tell the caller whether this installation's licence has been revoked.
    ///
    /// <list type="bullet">
    ///   <item><c>true</c>  A list that verified against the public key, and that names this licence.</item>
    ///   <item><c>false</c> A list that verified, and that does not name this licence.</item>
    ///   <item><c>null</c>  NO STATEMENT. No network, an HTTP error status, a body that will not verify,
    ///   a key that cannot be parsed.</item>
    /// </list>
    /// </summary>
    public static async Task<bool?> CheckAsync(string licenceId, CancellationToken ct = default)
    {
        // A blank id returns null without any network request.
        if (string.IsNullOrWhiteSpace(licenceId)) return null;

        string body;
        try
        {
            // Cancellation through ct is caught below too, so it also yields null rather than
            // throwing.
            using var resp = await Http.GetAsync(Url, ct);
            // An error status is "we have no answer", not "licence active".
            if (!resp.IsSuccessStatusCode) return null;
            body = await resp.Content.ReadAsStringAsync(ct);
        }
        catch { return null; } // NO statement: the caller decides what a dead network means for it

        // A body that will not verify says nothing about the licence either.
        return Evaluate(body, licenceId);
    }

    /// <summary>
    /// The same tri-state, for a body we already have in hand. Pure: no network, no clock.
    /// </summary>
    public static bool? Evaluate(string? signedList, string licenceId)
    {
        if (string.IsNullOrWhiteSpace(signedList) || string.IsNullOrWhiteSpace(licenceId)) return null;

        // Three dot separated tokens: magic, payload, signature.
        var parts = signedList.Trim().Split('.');
        // Anything other than exactly three parts, or a magic that differs even in case, is no
        // statement. It is not "not revoked".
        if (parts.Length != 3 || !parts[0].Equals(Magic, StringComparison.Ordinal)) return null;

        byte[] payload, sig;
        try { payload = FromBase64Url(parts[1]); sig = FromBase64Url(parts[2]); }
        catch { return null; }

        try
        {
            using var ecdsa = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // The key is parsed on every call. A parse failure lands in the catch and yields null.
            ecdsa.ImportParameters(LicenceKeys.P256Point(Convert.FromBase64String(PublicKeySpki)));
            // The signature is RAW r||s for P-256, NOT DER, which is the encoding VerifyData takes.
            if (!ecdsa.VerifyData(payload, sig, HashAlgorithmName.SHA256))
                return null;
        }
        catch { return null; }

        // Splitting on '\n' alone is enough: the Trim below drops a trailing '\r', so CRLF lists
        // match too.
        var ids = Encoding.UTF8.GetString(payload).Split('\n');
        for (var i = 0; i < ids.Length; i++)
        {
            // A `#` starts a comment, so `ABC # note` revokes ABC and the rest is a note.
            var line = ids[i];
            var hash = line.IndexOf('#');
            if (hash >= 0) line = line[..hash];
            line = line.Trim();
            if (line.Length == 0) continue;
            // The whole trimmed line must match, ignoring case: a line "abc-1" revokes "ABC-1" but
            // not "ABC-12".
            if (line.Equals(licenceId, StringComparison.OrdinalIgnoreCase)) return true;
        }
        // A verified list with no match gives false. A verified but empty payload also ends here.
        return false;
    }

    static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // Restores the padding: length 22 gets "==", 23 gets "=", 24 gets none. A length with
        // remainder 1 can never be valid, so it throws, and Evaluate turns that into null.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
