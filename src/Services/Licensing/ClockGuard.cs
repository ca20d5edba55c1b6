namespace Dallenex.Windows.Services.Licensing;

// Anti-recul d'horloge. Heuristique d'accompagnement commercial, pas une protection cryptographique.
public static class ClockGuard
{
    /// <summary>
    /// The clock may go back up to five minutes, such as from a time sync, before it counts as
    /// tampered.
    /// </summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Settable so the uptime source can be replaced; by default it is seconds since boot.
    /// </summary>
    public static Func<double> UptimeSeconds { get; set; } = () => Environment.TickCount64 / 1000.0;

    public enum ClockStatus { Ok, Tampered }

    // --- Verification ---
    public static ClockStatus CheckIntegrity(LicenseState state, DateTimeOffset now)
    {
        // Borne de temps : le mur recule sous la plus haute marque jamais observee.
        if (state.ClockHighWaterMark is { } mark && now - mark < -Tolerance)
            return ClockStatus.Tampered;

        // Borne d'uptime : un uptime qui a grandi depuis le point de reference s'accompagne d'un mur qui a couru au moins aussi vite.
        if (state is { ClockPairWall: { } wall, ClockPairUptimeSeconds: { } bootAt })
        {
            var uptime = UptimeSeconds();
            // If uptime is not above the stored value, the machine likely rebooted, and the pair
            // cannot be compared.
            if (uptime > bootAt)
            {
                var uptimeDelta = TimeSpan.FromSeconds(uptime - bootAt);
                // Example: 3600 s uptime since the pair but the wall clock moved only 30 min, so
                // it is tampered.
                if (now - wall < uptimeDelta - Tolerance)
                    return ClockStatus.Tampered;
            }
        }

        return ClockStatus.Ok;
    }

    // --- Mise à jour---
    public static void UpdateHighWaterMark(LicenseState state, DateTimeOffset now)
    {
        state.ClockHighWaterMark = now;
        state.ClockPairWall = now;
        state.ClockPairUptimeSeconds = UptimeSeconds();
    }
}
