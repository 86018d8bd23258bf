namespace GarneZo.Launcher.Core;

/// <summary>
/// A signed account session handed over for the game.
/// The client key is one-time.
/// </summary>
public sealed record ConnectedSession(
    string Account, string BaseUrl, string Ticket, string TokenId,
    byte[] Key, DateTimeOffset SignedAt)
{
    /// <summary>
    /// Set from outside as well as by SpendKey; IsFresh rejects any session with this flag set.
    /// </summary>
    public bool Used { get; set; }

    /// <summary>
    /// Spends the key: clears its bytes and marks the session as used.
    /// </summary>
    public void SpendKey()
    {
        if (Key is not null)
        {
            Array.Clear(Key);
        }

        // Set even when there is no key, so IsFresh treats the session as spent from here on.
        Used = true;
    }
}
