/*
 * Holds values of any type under string keys, and a reused key replaces the old value.
 */
namespace Platform.Campaigns.Processing.Context;

public class ContextBag
{
    private readonly Dictionary<string, object> _objects = [];

    public void AddOrUpdate<T>(string key, T @object)
    {
        if (!_objects.TryAdd(key, @object!))
        {
            _objects[key] = @object!;
        }
    }

    /// <summary>
    /// If the stored value has another type, the cast throws.
    /// </summary>
    public T? GetOrDefault<T>(string key, T? @default = default) => _objects.TryGetValue(key, out var o) ? (T) o : @default;
}
