/*
 * Builds a typed RealmSettings from a loosely typed dictionary of JSON values keyed by setting
 * name. A static list pairs each key with a setter, a default and a reader that reports success.
 * MapToTyped walks that list once per call and writes every registered setting, either the parsed
 * value or its default when the key is missing or unreadable. Only one setting is registered, a
 * bool whose default is true.
 */
using System.Text.Json;

namespace BrideRen.Managers.RealmSettings;

internal static class RealmSettingsRegistry
{
    /// <summary>
    /// Each setting to map is one entry here; MapToTyped applies entries in list order, and a key
    /// not in this list is ignored even if present in the raw data.
    /// </summary>
    private static readonly List<ISettingMap> s_registry =
    [
        new SettingMap<bool>
        (
            "discord:suppressKillfeedNotifications",
            (m, v) => m.DiscordSuppressKillfeedNotifications = v,
            true,
            ReadBool)
    ];

    /// <summary>
    /// Accepts JSON booleans, whole numbers (nonzero is true, so 2 gives true) and the strings
    /// "true"/"false" in any case or exactly "1"/"0". Anything else, such as "yes" or 1.5, returns
    /// ok=false, so the default is used.
    /// </summary>
    private static (bool ok, bool value) ReadBool(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.True)  return (true, true);
        if (e.ValueKind == JsonValueKind.False) return (true, false);
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int i)) return (true, i != 0);
        if (e.ValueKind == JsonValueKind.String)
        {
            string? s = e.GetString();
            if (s is null) return (false, false);
            if (string.Equals(s, "true",  StringComparison.OrdinalIgnoreCase)) return (true, true);
            if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return (true, false);
            if (string.Equals(s, "1",     StringComparison.Ordinal))           return (true, true);
            if (string.Equals(s, "0",     StringComparison.Ordinal))           return (true, false);
        }
        return (false, false);
    }

    private static (bool ok, string value) ReadString(JsonElement e)
    {
        // Never fails: a non-string value becomes its raw JSON text, so the number 42 yields "42".
        return e.ValueKind == JsonValueKind.String
            ? (true, e.GetString() ?? string.Empty)
            : (true, e.GetRawText());
    }

    /// <summary>
    /// Falls back to parsing numeric strings, so both 7 and "7" give 7; anything else fails and
    /// leads to the default.
    /// </summary>
    private static (bool ok, int value) ReadInt(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out int i)) return (true, i);
        if (e.ValueKind == JsonValueKind.String  &&
            int.TryParse(e.GetString(), out int s)) return (true, s);
        return (false, 0);
    }

    private static (bool ok, ulong value) ReadUInt64(JsonElement e)
    {
        // Negative or fractional values fail both branches and return ok=false.
        if (e.ValueKind == JsonValueKind.Number && e.TryGetUInt64(out ulong u)) return (true, u);
        if (e.ValueKind == JsonValueKind.String && ulong.TryParse(e.GetString(), out ulong s)) return (true, s);
        return (false, 0UL);
    }

    private static (bool ok, Guid value) ReadGuid(JsonElement e)
    {
        // Only JSON strings in a GUID format succeed; numbers and other kinds fail.
        if (e.ValueKind == JsonValueKind.String && e.TryGetGuid(out Guid g)) return (true, g);
        return (false, Guid.Empty);
    }

    /// <summary>
    /// Maps the raw template-keyed dictionary into a typed <see cref="RealmSettings"/> instance.
    /// Keys absent from <paramref name="raw"/> or unreadable receive default values.
    /// </summary>
    public static RealmSettings MapToTyped(Dictionary<string, JsonElement>? raw)
    {
        var model = new RealmSettings();
        foreach (ISettingMap map in s_registry)
        {
            // A null dictionary sends every setting to its default.
            if (raw is not null && raw.TryGetValue(map.Key, out JsonElement el))
            {
                // A value the reader rejects is replaced by the default, never left unset.
                if (!map.TryApply(model, el)) map.ApplyDefault(model);
            }
            else
            {
                map.ApplyDefault(model);
            }
        }
        return model;
    }

    private interface ISettingMap
    {
        string Key { get; }
        void ApplyDefault(RealmSettings model);
        bool TryApply(RealmSettings model, JsonElement raw);
    }

    private sealed class SettingMap<T> : ISettingMap
    {
        private readonly Action<RealmSettings, T> _apply;
        private readonly T _defaultValue;
        private readonly Func<JsonElement, (bool ok, T value)> _tryRead;

        public string Key { get; }

        public SettingMap(
            string key,
            Action<RealmSettings, T> apply,
            T defaultValue,
            Func<JsonElement, (bool ok, T value)> tryRead)
        {
            // Key, setter and reader must be non-null; the default may be null when T is a
            // reference type.
            Key = key ?? throw new ArgumentNullException(nameof(key));
            _apply = apply ?? throw new ArgumentNullException(nameof(apply));
            _defaultValue = defaultValue;
            _tryRead = tryRead ?? throw new ArgumentNullException(nameof(tryRead));
        }

        public void ApplyDefault(RealmSettings model) => _apply(model, _defaultValue);

        public bool TryApply(RealmSettings model, JsonElement raw)
        {
            // On failure the setter is not called, leaving the fallback to the caller.
            var (ok, value) = _tryRead(raw);
            if (!ok) return false;
            _apply(model, value);
            return true;
        }
    }
}
