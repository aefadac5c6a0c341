using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Platform.Campaigns.Primitives;

/// <summary>
/// A def as it is stored: the TypeName of its factory and its content. Two defs with equal
/// TypeName and equal content are equal.
/// </summary>
public class UntypedDef : IEquatable<UntypedDef>
{
    public UntypedDef()
    {
    }

    public UntypedDef(string typeName, JObject content)
    {
        TypeName = typeName;
        Content = content;
    }

    public string TypeName { get; init; } = string.Empty;

    public JObject Content { get; init; } = new();

    // Compared as written, so a Guid read back from a file as a string is still the same value.
    private string Key => TypeName + Content.ToString(Formatting.None);

    public bool Equals(UntypedDef? other) => other is not null && Key == other.Key;

    public override bool Equals(object? obj) => Equals(obj as UntypedDef);

    public override int GetHashCode() => Key.GetHashCode();
}

/// <summary>
/// Reads and writes one kind of def. Its TypeName is the factory's class name less "DefFactory".
/// </summary>
public abstract class DefFactory<TDef>
{
    protected static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        // Another def's content gives a def with defaults instead of an error.
        Error = (_, e) => e.ErrorContext.Handled = true
    });

    public virtual string TypeName => GetType().Name[..^"DefFactory".Length];

    public bool Verify(UntypedDef? def) => def?.TypeName == TypeName;

    public TDef Construct(UntypedDef def) => def.Content.ToObject<TDef>(Serializer)!;

    public UntypedDef Deconstruct(TDef def) => new(TypeName, JObject.FromObject(def!, Serializer));
}

/// <summary>
/// The factory of a request to an external service; its defs travel as ExternalProcessingUntypedDef.
/// </summary>
public abstract class ExternalProcessingDefFactory<TDef> : DefFactory<TDef>
{
    public new Defs.ExternalProcessing.ExternalProcessingUntypedDef Deconstruct(TDef def) =>
        new(TypeName, JObject.FromObject(def!, Serializer));
}

public static class Singleton<T> where T : new()
{
    public static T Instance { get; } = new();
}

/// <summary>
/// The def of a step that has no settings.
/// </summary>
public class VoidDef;

public enum PipelineBranchType
{
    Progress,
    Reward
}

public enum IncludeOrExclude
{
    Include,
    Exclude
}

public record PublisherWithCustomer(Guid PublisherId, string CustomerId);

public class UntypedDefByTypeNameEqualityComparer : IEqualityComparer<UntypedDef>
{
    public bool Equals(UntypedDef? x, UntypedDef? y) => x?.TypeName == y?.TypeName;

    public int GetHashCode(UntypedDef obj) => obj.TypeName.GetHashCode();
}

public static class UntypedDefExtensions
{
    /// <summary>
    /// Constructs the defs that the factory verifies and skips the others.
    /// </summary>
    public static IEnumerable<TDef> ConstructAllOfType<TDef, TDefFactory>(this IEnumerable<UntypedDef> defs)
        where TDefFactory : DefFactory<TDef>, new() =>
        defs.Where(Singleton<TDefFactory>.Instance.Verify).Select(Singleton<TDefFactory>.Instance.Construct);
}
