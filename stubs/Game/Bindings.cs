// Stand-in for the host game's SI.Bindable.Bindings: its data store. Values sit at dotted paths
// (record fields, list indexes); Set makes nodes, Bind registers callbacks that each Pass tells of changes.
// Bind and Set are reached through their native method pointers, as the plugin calls them.
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Core;

namespace SI.Bindable;

public unsafe class Bindings : Il2CppSystem.Object
{
    public readonly struct Key
    {
        public readonly ulong Handle;

        public Key(ulong handle) { Handle = handle; }
    }

    public class ValueChangedCallback : Il2CppSystem.Object
    {
        private readonly Action<Key, TypedValue> _action;

        private ValueChangedCallback(Action<Key, TypedValue> action) { _action = action; }

        public static implicit operator ValueChangedCallback(Action<Key, TypedValue> action) => new(action);

        public void Invoke(Key key, TypedValue value) => _action(key, value);
    }

    [Flags] public enum NodeFlags { }

    [Flags] public enum SetFlags { }

    private static readonly nint NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_Object_ValueChangedCallback_0
        = IL2CPP.RegisterMethod((obj, args) => ((Bindings)obj).Bind(Text(args[0]),
            (Il2CppSystem.Object)Il2CppObjectBase.FromPointer(args[1]),
            (ValueChangedCallback)Il2CppObjectBase.FromPointer(args[2])).Handle);

    private static readonly nint NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_NodeFlags_SetFlags_0
        = IL2CPP.RegisterMethod((obj, args) => ((Bindings)obj).Set(Text(args[0]),
            (TypedValue)Il2CppObjectBase.FromPointer(args[1]), *(NodeFlags*)args[2], *(SetFlags*)args[3]).Handle);

    // A ReadOnlySpan<char> passed by reference: the text pointer, then the length.
    private static string Text(void* span) => new(*(char**)span, 0, *(int*)((byte*)span + 8));

    private sealed class Binding
    {
        public string Path;
        public ValueChangedCallback Callback;
        public TypedValue Last; // null until the first call
    }

    private readonly TypedValue _root = new(new Record());
    private readonly SortedDictionary<ulong, Binding> _bindings = new();
    private readonly Dictionary<ulong, string> _nodes = new();
    private ulong _lastKey;

    /// <summary>For tests: live bindings and nodes made by Set.</summary>
    public int BindingCount => _bindings.Count;
    public int NodeCount => _nodes.Count;

    private Key Bind(string path, Il2CppSystem.Object owner, ValueChangedCallback callback)
    {
        _bindings[++_lastKey] = new Binding { Path = path, Callback = callback ?? throw new ArgumentNullException(nameof(callback)) };
        return new Key(_lastKey);
    }

    /// <summary>Puts the value at the path and gives the node there its key (the same key when replaced).</summary>
    private Key Set(string path, TypedValue value, NodeFlags nodeFlags, SetFlags setFlags)
    {
        Write(path, value ?? throw new ArgumentNullException(nameof(value)));
        foreach (var (handle, p) in _nodes)
            if (p == path) return new Key(handle);
        _nodes[++_lastKey] = path;
        return new Key(_lastKey);
    }

    public void Unbind(ref Key key, ValueChangedCallback callback)
    {
        if (_bindings.TryGetValue(key.Handle, out var b) && b.Callback == callback) _bindings.Remove(key.Handle);
        key = default;
    }

    public void Remove(ref Key key)
    {
        if (_nodes.Remove(key.Handle, out var path))
        {
            var dot = path.LastIndexOf('.');
            var parent = dot < 0 ? _root : Resolve(path[..dot]);
            (parent.Value as Record)?.Fields.Remove(path[(dot + 1)..]);
        }
        key = default;
    }

    /// <summary>Host: sets plain data at a path, making the records on the way.</summary>
    public void SetValue(string path, object plain) => Write(path, TypedValue.FromPlain(plain));

    /// <summary>Host, once a frame: calls each binding whose value differs from the last it was given.</summary>
    public void Pass()
    {
        foreach (var (handle, b) in _bindings.ToList())
        {
            if (!_bindings.ContainsKey(handle)) continue; // unbound by an earlier callback
            var value = Resolve(b.Path);
            if (b.Last != null && b.Last.Equals(value)) continue;
            b.Last = value;
            b.Callback.Invoke(new Key(handle), value);
        }
    }

    private TypedValue Resolve(string path)
    {
        var value = _root;
        foreach (var part in path.Split('.'))
            if ((value = Child(value, part)) == null) return new TypedValue(null);
        return value;
    }

    private static TypedValue Child(TypedValue parent, string part) => parent.Value switch
    {
        Record r => r.Fields.GetValueOrDefault(part),
        Il2CppSystem.Collections.Generic.List<TypedValue> l => int.TryParse(part, out var i) && i >= 0 && i < l.Count ? l[i] : null,
        _ => null,
    };

    private void Write(string path, TypedValue value)
    {
        var parts = path.Split('.');
        var parent = _root;
        foreach (var part in parts[..^1])
        {
            var child = Child(parent, part);
            if (child?.Get() == null) Put(parent, part, child = new TypedValue(new Record()));
            parent = child;
        }
        Put(parent, parts[^1], value);
    }

    private static void Put(TypedValue parent, string part, TypedValue value)
    {
        if (parent.Value is Record r) r.Fields[part] = value;
        else ((Il2CppSystem.Collections.Generic.List<TypedValue>)parent.Value)[int.Parse(part)] = value;
    }
}
