// Stand-in for the host game's SI.Core: the values of its data (TypedValue, Record), the subsystem
// registry, the binding subsystem and the resources subsystem whose local path scan the plugin patches.
using System.Globalization;
using System.Runtime.CompilerServices;

namespace SI.Core
{
    /// <summary>A record of the game's data: named fields.</summary>
    public class Record : Il2CppSystem.Object
    {
        internal readonly Dictionary<string, TypedValue> Fields = new();
    }

    /// <summary>A value of the game's data: a record, a list, text, a number, a bool or null.</summary>
    public class TypedValue : Il2CppSystem.Object
    {
        // string, double, bool, Record, Il2CppSystem List<TypedValue> or null
        internal readonly object Value;

        internal TypedValue(object value) { Value = value; }

        public bool IsNull => Value == null;

        public Type DataType => Value?.GetType();

        /// <summary>The held record or list; null for plain values.</summary>
        public Il2CppSystem.Object Get() => Value as Il2CppSystem.Object;

        public string AsString() => Value is double d ? d.ToString(CultureInfo.InvariantCulture) : Value?.ToString();

        public static TypedValue CreateCopyFrom(TypedValue other) => new(other?.Value);

        /// <summary>The same record or list, or equal plain values.</summary>
        public override bool Equals(object obj)
            => obj is TypedValue o && (Value is Il2CppSystem.Object ? ReferenceEquals(Value, o.Value) : Equals(Value, o.Value));

        public override int GetHashCode() => Value?.GetHashCode() ?? 0;

        /// <summary>Host: a value from plain data (dictionary, list, text, number, bool, null).</summary>
        public static TypedValue FromPlain(object plain)
        {
            switch (plain)
            {
                case null or string or bool:
                    return new(plain);
                case IDictionary<string, object> fields:
                    var record = new Record();
                    foreach (var (name, v) in fields) record.Fields[name] = FromPlain(v);
                    return new(record);
                case IList<object> items:
                    var list = new Il2CppSystem.Collections.Generic.List<TypedValue>();
                    foreach (var v in items) list.Add(FromPlain(v));
                    return new(list);
                case IConvertible number:
                    return new(number.ToDouble(CultureInfo.InvariantCulture));
                default:
                    throw new ArgumentException("not plain data: " + plain.GetType());
            }
        }
    }

    public static class GameSubsystems
    {
        private static readonly Dictionary<Type, object> Registered = new();

        /// <summary>The registered subsystem, or null before the game made it.</summary>
        public static T Get<T>() where T : class => Registered.TryGetValue(typeof(T), out var s) ? (T)s : null;

        /// <summary>Host: the game makes a subsystem.</summary>
        public static void Register<T>(T subsystem) where T : class => Registered[typeof(T)] = subsystem;
    }

    public class BindingSubsystem : SI.Bindable.Bindings { }

    public class ResourcesSubsystem
    {
        public class LocalPathRegistration
        {
            public string Path;
        }

        /// <summary>Called when the game registers a local folder; the plugin patches it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyLocalPathScan(LocalPathRegistration registration) { }
    }
}
