using System.Reflection;

namespace BusinessPlatform.Tests.AegisApplication;

/// <summary>Interface stand-in: members answer from <see cref="On"/> by name, else with a default (wrapped in a Task when async).</summary>
public class Fake<T> : DispatchProxy where T : class
{
    public readonly Dictionary<string, Func<object?[], object?>> On = new();
    public T Object => (T)(object)this;
    public static Fake<T> New() => (Fake<T>)(object)Create<T, Fake<T>>();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Lookup is by method name only, so overloads share a handler, and property getters appear
        // as "get_Name".
        var result = On.TryGetValue(method!.Name, out var f) ? f(args ?? []) : null;
        var type = method.ReturnType;
        if (type == typeof(Task)) return result as Task ?? Task.CompletedTask;
        if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(Task<>)) return result ?? Default(type);
        // A handler that already returns a Task is passed through. Any other result is wrapped
        // with Task.FromResult of the element type through reflection.
        if (result is Task) return result;
        var inner = type.GetGenericArguments()[0];
        return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, [result ?? Default(inner)]);
    }

    /// <summary>
    /// Void and reference types get null. Value types get their zero value.
    /// </summary>
    private static object? Default(Type t) => t.IsValueType && t != typeof(void) ? Activator.CreateInstance(t) : null;
}
