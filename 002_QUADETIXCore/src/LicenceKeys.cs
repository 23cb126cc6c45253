namespace QUADETIX.Core {
  public static class LicenceKeys {
    // P-256 public key (SubjectPublicKeyInfo, DER, base64).
    public const string PublicKeyB64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAET9BpdqdDYC5EJHVPp3Qeybht6H5EtZDNjImVHMcUUJMEyvbKwK3Hx8scsMBuTN53tl4yCv5COSxuIpR8vLD8fA==";
    public const bool PublicBeta = true;
    /// <summary>
    /// False for a key of 40 characters or fewer, or one starting "REPLACE".
    /// </summary>
    public static bool Configured => PublicKeyB64.Length > 40 && !PublicKeyB64.StartsWith("REPLACE", System.StringComparison.Ordinal);
  }
}
