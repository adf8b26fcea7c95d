namespace RalvoLio.Windows.Services;

/// <summary>
/// Decides whether a station-mode selection refers to the current Windows
/// sign-in. A station grant opted into "current sign-in only" binds to the
/// current logon session, not to a particular time of day: a selection made
/// yesterday is still the current sign-in once that same session is still
/// in place. It is only invalid once Windows has actually signed the user
/// in again, which either changes the boot time, changes the logon session,
/// or both.
/// </summary>
public static class StationSignInScope
{
    /// <summary>
    /// True when a mode recorded at <paramref name="recordedBootUtc"/> /
    /// <paramref name="recordedLoginSessionId"/> still refers to the current
    /// Windows sign-in. <paramref name="recordedBootUtc"/> is null when the
    /// mode was recorded outside a station grant.
    /// </summary>
    public static bool Matches(
        DateTime? recordedBootUtc,
        string? recordedLoginSessionId,
        DateTime currentBootUtc,
        string? currentLoginSessionId,
        double bootToleranceSeconds = 120)
    {
        // A null recorded boot time means the mode came from outside a station grant, and that
        // never matches.
        if (recordedBootUtc != null)
        {
            // Boot times derived on separate occasions can drift, so a 120s tolerance is allowed;
            // for example, 09:00:00 against 09:01:30 is still the same boot.
            var sameBoot = Math.Abs((currentBootUtc - recordedBootUtc.Value).TotalSeconds) <= bootToleranceSeconds;
            // Both session ids have to be present. Two missing ids never count as equal, so an
            // unknown session cannot match.
            var sameSession = !string.IsNullOrEmpty(recordedLoginSessionId)
                              && !string.IsNullOrEmpty(currentLoginSessionId)
                              && string.Equals(recordedLoginSessionId, currentLoginSessionId, StringComparison.Ordinal);
            // Both the boot time and the session have to agree; a change in either one means
            // Windows signed the user in again.
            if (sameBoot && sameSession) return true;
        }

        return false;
    }
}
