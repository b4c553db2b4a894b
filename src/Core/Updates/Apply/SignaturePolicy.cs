namespace ZenriRio.Core.Updates.Apply;

using System;

/// <summary>
/// The one rule about code signatures during an update.
///
/// A part whose signature is not valid is never allowed; an unsigned part may
/// not replace a signed one. Other unsigned parts are allowed.
/// </summary>
public static class SignaturePolicy
{
    /// <summary>Whether a relative path is an executable part at all.</summary>
    public static bool AppliesTo(string path)
    {
        // Only the extension decides, compared case-insensitively: APP.DLL counts, a.dll.bak does
        // not.
        return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether <paramref name="incoming"/> may replace the installed part.
    /// <paramref name="installed"/> is null for a part that is new in the release.
    /// </summary>
    public static bool Allows(SignatureState incoming, SignatureState? installed, out string reason)
    {
        reason = string.Empty;
        if (incoming == SignatureState.Invalid)
        {
            reason = "its signature is not valid";
            return false;
        }
        // An unsigned part gets through when the part is new (installed is null) or when the
        // installed copy is NotSigned or Invalid.
        if (incoming == SignatureState.NotSigned && installed == SignatureState.Valid)
        {
            reason = "it is not signed, but the installed copy is";
            return false;
        }
        return true;
    }
}

public enum SignatureState
{
    Valid,
    NotSigned,
    Invalid
}
