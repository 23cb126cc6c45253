using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace QUADETIX.Core;

/// <summary>
/// The licensed mod content. It is sealed inside this assembly at build time as an AES-encrypted zip,
/// with the first 16 bytes of the resource holding the IV.
///
/// THIS MAKES IT A DETERRENT AND A CONVENIENCE GATE, NOT ENCRYPTION THAT HOLDS. Anyone can disassemble
/// the assembly to find DeriveKey: the math below works. Do not ship thinking this is unbreakable.
/// </summary>
public static class Payload
{
    private const string ResourceName = "QUADETIX.Core.payload.bin";

    private static readonly string[] KeyParts = { "<key-part-1>", "<key-part-2>", "<key-part-3>", "<key-part-4>" };

    private static byte[] DeriveKey()
    {
        // PBKDF2 over the joined parts with SHA-256 and 100,000 iterations; 32 bytes gives an
        // AES-256 key. The parts, separator, salt and count must all match what encrypted the
        // resource, or decryption fails.
        using var k = new Rfc2898DeriveBytes(string.Join(":", KeyParts), Encoding.UTF8.GetBytes("<payload-salt>"), 100_000, HashAlgorithmName.SHA256);
        return k.GetBytes(32);
    }

    public static bool IsPresent => Assembly.GetExecutingAssembly().GetManifestResourceNames().Contains(ResourceName);

    public static ZipArchive Open()
    {
        // A missing resource throws here instead of returning null; callers that want to check
        // first use IsPresent.
        using var res = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName)
        ?? throw new InvalidOperationException("This build carries no mod payload (packaging step was skipped).");
        using var ms = new MemoryStream();
        res.CopyTo(ms);
        var blob = ms.ToArray();
        using var aes = Aes.Create();
        aes.Key = DeriveKey();
        // Resource layout: bytes 0-15 are the IV, the rest is ciphertext. A blob shorter than 16
        // bytes throws here.
        aes.IV = blob.AsSpan(0, 16).ToArray();
        using var dec = aes.CreateDecryptor();
        // Aes.Create defaults to CBC with PKCS7 padding, so a wrong key usually shows up as a
        // CryptographicException here. Example: a 4112-byte blob decrypts 4096 bytes starting at
        // offset 16.
        var plain = dec.TransformFinalBlock(blob, 16, blob.Length - 16);
        // The whole plaintext stays in memory. Disposing the archive also disposes this stream.
        return new ZipArchive(new MemoryStream(plain), ZipArchiveMode.Read);
    }

    public static string ReadText(ZipArchive zip, string entryPath)
    {
        var wanted = NormalizePath(entryPath);
        // An exact lookup runs first. Then a case-insensitive scan with backslashes turned to
        // slashes, so "Scripts\Hmd.lua" still finds "scripts/hmd.lua".
        var entry = zip.GetEntry(wanted)
        ?? zip.Entries.FirstOrDefault(e => NormalizePath(e.FullName).Equals(wanted, StringComparison.OrdinalIgnoreCase))
        ?? throw new FileNotFoundException($"payload is missing '{entryPath}'");
        using var s = entry.Open();
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    /// <summary>List every entry, so diagnostics can show exactly what is inside a payload.</summary>
    public static IEnumerable<string> EntryNames(ZipArchive zip) => zip.Entries.Select(e => e.FullName);

    /// <summary>
    /// Raw bytes of one payload entry, for the few entries that are not UTF-8 text.
    /// </summary>
    public static byte[] ReadBytes(ZipArchive zip, string entryPath)
    {
        var wanted = NormalizePath(entryPath);
        var entry = zip.GetEntry(wanted) ?? zip.Entries.FirstOrDefault(e => NormalizePath(e.FullName).Equals(wanted, StringComparison.OrdinalIgnoreCase))
        ?? throw new FileNotFoundException($"payload is missing '{entryPath}'");
        using var s = entry.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>Place a proprietary notice at the top of a payload-derived Lua file, so a redistributed copy still carries attribution.</summary>
    public static string Stamp(string lua, string relativePath)
    {
        var notice =
            "-- =====================================================================\r\n" +
            "-- F-14B(U) Fictional HMD Helmet-Mounted Display\r\n" +
            "-- Copyright (c) ValtaTo. All rights reserved.\r\n" +
            "-- Licensed for personal use. Redistribution, modification or\r\n" +
            "-- re-publication of this file or any part of it is not permitted.\r\n" +
            "-- file  : " + relativePath + "\r\n" +
            "-- build : " + Version.App + " (" + Version.Build + ")\r\n" +
            "-- =====================================================================\r\n";
        // The notice always comes first and ends in CRLF, so the Lua text starts on a fresh line.
        return notice + lua;
    }

    /// <summary>
    /// Only separators change. Case is left to the comparisons.
    /// </summary>
    internal static string NormalizePath(string s) => s.Replace('\\', '/');
}
