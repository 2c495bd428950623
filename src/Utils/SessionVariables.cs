/*
 * Holds process-wide key/value data in a thread-safe dictionary that lasts until a key is removed
 * or the store is cleared.
 */
using System.Collections.Concurrent;

namespace AlnoRex.Utils;
public static class SessionVariables
{
    private static readonly ConcurrentDictionary<string, object> _sessionData = new();

    public static void Set<T>(string key, T value)
    {
        _sessionData[key] = value!;
    }

    public static T Get<T>(string key, T defaultValue = default!)
    {
        // A missing key, a stored null, or a value of another type all return defaultValue; for
        // example, Set("n", 5) followed by Get<string>("n") gives null.
        if (_sessionData.TryGetValue(key, out var value) && value is T typedValue)
        {
            return typedValue;
        }
        return defaultValue;
    }

    public static bool Exists(string key) => _sessionData.ContainsKey(key);

    public static bool Remove(string key) => _sessionData.TryRemove(key, out _);

    public static void Clear() => _sessionData.Clear();
}
