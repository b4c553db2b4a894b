namespace ZenriRio.Core.Updates.Apply;

using System;
using System.IO;
using System.Security.Cryptography;

/// <summary>A file's size and lower-case hex SHA-256. Two are equal when both parts are.</summary>
public readonly record struct FileFingerprint(long Size, string Sha256)
{
    /// <summary>The fingerprint of the file on disk.</summary>
    public static FileFingerprint Of(string path)
    {
        return new FileFingerprint(new FileInfo(path).Length, Sha256Hex.Of(path));
    }

    public override string ToString() => Size + " bytes, sha256 " + Sha256;
}

public static class Sha256Hex
{
    /// <summary>True for exactly 64 lower-case hex digits.</summary>
    public static bool IsWellFormed(string sha)
    {
        if (sha == null || sha.Length != 64)
        {
            return false;
        }
        foreach (var ch in sha)
        {
            if (!(ch >= '0' && ch <= '9') && !(ch >= 'a' && ch <= 'f'))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The SHA-256 of a file's content, in lower-case hex.</summary>
    public static string Of(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
