using System.Text.Json;
using System;
using System.Collections.Generic;

namespace GarneZo.Launcher.Core;

/// <summary>
/// What a sign-in produced - the outcome, the key in hand on success, and enough about *what*
/// was wrong that a caller with a remedy (sign in again) can offer it instead of stopping at
/// "failed".
/// </summary>
public sealed record LauncherLoginResult(
    LoginOutcome Outcome,
    byte[]? Key = null,
    string Error = "",
    LoginFailure Failure = LoginFailure.None,
    string? TokenId = null,
    string? Account = null,
    string? Refresh = null,
    DateTimeOffset? RefreshExpires = null,
    string? Reason = null,
    IReadOnlyDictionary<string, string>? Messages = null);

/// <summary>
/// The per-language notice a maintenance reply carries, and the choice of the one to show.
/// </summary>
public static class MaintenanceNotice
{
    /// <summary>
    /// The notice in the player's language - the requested one, else the default, else
    /// English. Null when the map has nothing to say.
    /// </summary>
    public static string? Pick(IReadOnlyDictionary<string, string>? messages, string? language)
    {
        if (messages is null)
            return null;

        // The order is the requested language, then "default", then "en". A null language is
        // skipped, and a blank entry falls through to the next key.
        foreach (var key in new[] { language, "default", "en" })
        {
            if (key is not null && messages.TryGetValue(key, out var text) && !string.IsNullOrWhiteSpace(text))
                return text.Trim();
        }

        return null;
    }

    /// <summary>
    /// The per-language map a reply carries, or null when it carries none.
    /// </summary>
    internal static IReadOnlyDictionary<string, string>? Read(JsonElement reply)
    {
        // The property name must be "Messages" exactly; anything other than an object counts as no
        // map.
        if (reply.ValueKind != JsonValueKind.Object || !reply.TryGetProperty("Messages", out var map)
            || map.ValueKind != JsonValueKind.Object)
            return null;

        // Ordinal keys are case-sensitive, so "EN" will not match a lookup for "en".
        var found = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in map.EnumerateObject())
        {
            // Non-string and empty values are dropped. Whitespace-only ones are kept here, but
            // Pick skips them.
            if (entry.Value.ValueKind == JsonValueKind.String
                && entry.Value.GetString() is { Length: > 0 } some)
                found[entry.Name] = some;
        }

        // An empty map becomes null, so callers see a single form for "nothing to say".
        return found.Count > 0 ? found : null;
    }
}
