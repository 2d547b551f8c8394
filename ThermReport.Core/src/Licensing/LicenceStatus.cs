/*
 * Immutable snapshot of the licence for display, holding the state plus an optional key, email,
 * roaming flag, seat count, message and local expiry; Ok is true only for Licensed, and Describe
 * turns the snapshot into one sentence.
 */
namespace ThermReport.Core.Licensing;

/// <summary>Where the licence stands, for display: never an error.</summary>
public sealed record LicenceStatus(
    LicenceState State,
    string Key = null,
    string Email = null,
    bool Roaming = false,
    int Seats = 1,
    string Message = null,
    DateTime? ValidUntil = null)
{
    /// <summary>True when licensed.</summary>
    public bool Ok => State == LicenceState.Licensed;

    /// <summary>A plain sentence for the plugin to show.</summary>
    public string Describe()
    {
        // Moved, Full, Revoked and Ended show the stored Message when one is set and fall back to
        // fixed text; None and Offline ignore Message, and any other state value yields an empty
        // string.
        switch (State)
        {
            case LicenceState.Licensed:
                if (Roaming)
                    return $"Licensed to {Email} — roaming ({Seats} seats, online only).";
                // Unlike the roaming wording above, this branch shows the expiry, printing
                // ValidUntil as day, month, year.
                return $"Licensed to {Email} on this computer " +
                       $"(works offline until {ValidUntil:dd/MM/yyyy}, renewed automatically when online).";
            case LicenceState.None:
                return "Not registered yet. Registration is free: your key is emailed to you.";
            case LicenceState.Moved:
                return Message ?? "This licence is now active on another computer. Activate it here again to move it back.";
            case LicenceState.Full:
                return Message ?? "Every roaming seat is in use.";
            case LicenceState.Offline:
                return "Roaming licence: connect to the internet to take a seat.";
            case LicenceState.Revoked:
                return Message ?? "This licence has been revoked. If you think that is a mistake, email support@licensing.example.";
            case LicenceState.Ended:
                return Message ?? "This licence has ended.";
            default:
                return "";
        }
    }
}
