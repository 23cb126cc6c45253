namespace QUADETIX.Core {
  public static class LicenceKeys {
    // P-256 public key (SubjectPublicKeyInfo, DER, base64).
    public const string PublicKeyB64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAET9BpdqdDYC5EJHVPp3Qeybht6H5EtZDNjImVHMcUUJMEyvbKwK3Hx8scsMBuTN53tl4yCv5COSxuIpR8vLD8fA==";
    public const bool PublicBeta = true;
    /// <summary>
    /// False for a key of 40 characters or fewer, or one starting "REPLACE".
    /// </summary>
    public static bool Configured => PublicKeyB64.Length > 40 && !PublicKeyB64.StartsWith("REPLACE", System.StringComparison.Ordinal);
    /// <summary>
    /// The public point of a P-256 SubjectPublicKeyInfo, whose last 64 bytes are X then Y.
    /// </summary>
    public static System.Security.Cryptography.ECParameters P256Point(byte[] spki) => new() {
      Curve = System.Security.Cryptography.ECCurve.NamedCurves.nistP256,
      Q = new() { X = spki.AsSpan(spki.Length - 64, 32).ToArray(), Y = spki.AsSpan(spki.Length - 32, 32).ToArray() }
    };
  }
}
