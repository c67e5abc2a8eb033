// Stand-in for REFramework.NET's managed API: one plain in-memory object model. Types have named
// methods (C# delegates taking the receiver and the arguments) and named fields; the stand-in
// world (World.cs) registers the game's singletons and types here.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace REFrameworkNET
{
    public static class API
    {
        internal static readonly ConcurrentDictionary<string, ManagedObject> ManagedSingletons = new();
        internal static readonly ConcurrentDictionary<string, NativeObject> NativeSingletons = new();

        public static ManagedObject? GetManagedSingleton(string typeName) =>
            ManagedSingletons.TryGetValue(typeName, out var obj) ? obj : null;

        public static NativeObject? GetNativeSingleton(string typeName) =>
            NativeSingletons.TryGetValue(typeName, out var obj) ? obj : null;

        public static TDB? GetTDB() => TDB.Get();
    }

    public class TDB
    {
        private static readonly TDB Instance = new();
        internal readonly ConcurrentDictionary<string, TypeDefinition> Types = new();

        public static TDB? Get() => Instance;

        public TypeDefinition? FindType(string fullName) =>
            Types.TryGetValue(fullName, out var type) ? type : null;
    }

    public delegate object? MethodBody(UnifiedObject? self, object?[] args);

    public class TypeDefinition
    {
        private readonly Dictionary<string, Method> _methods = new();
        private readonly HashSet<string> _fields = new();

        public TypeDefinition(string fullName, bool register = true)
        {
            FullName = fullName;
            Name = fullName.Substring(fullName.LastIndexOf('.') + 1);
            if (register) TDB.Get()!.Types[fullName] = this;
        }

        public string? Name { get; }
        public string? FullName { get; }
        public IEnumerable<Method> Methods => _methods.Values;
        public string GetName() => FullName ?? "";

        /// <summary>Accepts a bare name or a signature such as "destroy(via.GameObject)".</summary>
        public Method? FindMethod(string name)
        {
            var paren = name.IndexOf('(');
            if (paren >= 0) name = name.Substring(0, paren);
            return _methods.TryGetValue(name, out var method) ? method : null;
        }

        public Field? FindField(string name) => _fields.Contains(name) ? new Field(name) : null;

        /// <summary>Runs a static method of this type.</summary>
        public object? Invoke(string methodName, object[] args) => FindMethod(methodName)?.Invoke(null, args);

        /// <summary>A new instance of this type, its fields unset.</summary>
        public ManagedObject CreateInstance(int flags) => new ManagedObject(this);

        public TypeDefinition Def(string name, MethodBody body)
        {
            _methods[name] = new Method(name, body);
            return this;
        }

        public TypeDefinition DefField(string name)
        {
            _fields.Add(name);
            return this;
        }

        /// <summary>A getter and setter pair over the field that holds the value.</summary>
        public TypeDefinition DefProperty(string name, string? field = null, bool setter = true)
        {
            field ??= name;
            DefField(field);
            Def("get_" + name, (self, _) => self!.GetField(field));
            if (setter) Def("set_" + name, (self, args) => { self!.SetField(field, args[0]); return null; });
            return this;
        }
    }

    public class Method
    {
        private readonly MethodBody _body;

        public Method(string name, MethodBody body)
        {
            Name = name;
            _body = body;
        }

        public string Name { get; }

        public object? Invoke(object? obj, object?[] args) => _body(obj as UnifiedObject, args);
    }

    public class Field
    {
        public Field(string name) { Name = name; }
        public string Name { get; }
    }

    public class UnifiedObject
    {
        private readonly ConcurrentDictionary<string, object?> _fields = new();
        private readonly TypeDefinition _type;

        public UnifiedObject(TypeDefinition type, string? label = null)
        {
            _type = type;
            Label = label ?? type.Name ?? "object";
        }

        /// <summary>How the world's change log names this object.</summary>
        public string Label { get; set; }

        public TypeDefinition? GetTypeDefinition() => _type;

        /// <summary>Runs the named method; a method the type does not have answers null.</summary>
        public object? Call(string methodName, params object[] args)
        {
            var method = _type.FindMethod(methodName);
            return method?.Invoke(this, args ?? new object[] { null! });
        }

        public object? GetField(string name) => _fields.TryGetValue(name, out var value) ? value : null;

        /// <summary>Sets a field; a changed value is reported to the world's change log.</summary>
        public void SetField(string name, object? value)
        {
            var old = GetField(name);
            _fields[name] = value;
            if (!Equals(old, value)) StandIn.World.Report(this, name, old, value);
        }

        /// <summary>Sets a field at construction, without a report.</summary>
        public void InitField(string name, object? value) => _fields[name] = value;

        public override string ToString() => Label;
    }

    public class ManagedObject : UnifiedObject
    {
        private static readonly ConcurrentDictionary<ulong, ManagedObject> ByAddress = new();
        private static long _nextAddress = 0x10000;

        public ManagedObject(TypeDefinition type, string? label = null) : base(type, label)
        {
            // Addresses come from a counter rising by 0x10 from 0x10000, not from memory, so
            // ToManagedObject finds only objects made in this process.
            Address = (ulong)System.Threading.Interlocked.Add(ref _nextAddress, 0x10);
            ByAddress[Address] = this;
        }

        public ulong Address { get; }

        public static ManagedObject? ToManagedObject(ulong address) =>
            ByAddress.TryGetValue(address, out var obj) ? obj : null;
    }

    public class NativeObject : UnifiedObject
    {
        public NativeObject(ulong address, TypeDefinition type) : base(type)
        {
            Address = address;
        }

        public ulong Address { get; }
    }

    /// <summary>A game value type. The vector kind implements via.vec3.</summary>
    public class ValueType : UnifiedObject
    {
        public ValueType(TypeDefinition type) : base(type) { }

        /// <summary>
        /// Only via.vec3 and via.Size can be made in this stub; any other type throws
        /// NotSupportedException, where REFramework.NET makes the named value type.
        /// </summary>
        public static T New<T>()
        {
            if (typeof(T) == typeof(via.vec3)) return (T)(object)new Vec3();
            if (typeof(T) == typeof(via.Size)) return (T)(object)new Size();
            throw new NotSupportedException(typeof(T).FullName);
        }
    }

    public class Vec3 : ValueType, via.vec3
    {
        private static readonly TypeDefinition VecType = new TypeDefinition("via.vec3")
            .Def("get_Item", (self, args) => ((Vec3)self!)[Convert.ToInt32(args[0])]);

        public Vec3() : base(VecType) { }
        public Vec3(float x, float y, float z) : this() { this.x = x; this.y = y; this.z = z; }

        public float x { get; set; }
        public float y { get; set; }
        public float z { get; set; }

        public float this[int index] => index switch { 0 => x, 1 => y, _ => z };

        public static Vec3 From(object? value) => value as Vec3 ?? new Vec3();

        public override bool Equals(object? obj) => obj is Vec3 v && v.x == x && v.y == y && v.z == z;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.###}, {y:0.###}, {z:0.###})";
    }

    public class Size : ValueType, via.Size
    {
        private static readonly TypeDefinition SizeType = new TypeDefinition("via.Size")
            .DefProperty("w").DefProperty("h");

        public Size() : base(SizeType) { }
    }
}

namespace REFrameworkNET.Attributes
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PluginEntryPointAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class PluginExitPointAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Method)]
    public class CallbackAttribute : Attribute
    {
        public CallbackAttribute(Type callbackClass, REFrameworkNET.Callbacks.CallbackType when)
        {
            CallbackClass = callbackClass;
            When = when;
        }

        public Type CallbackClass { get; }
        public REFrameworkNET.Callbacks.CallbackType When { get; }
    }
}

namespace REFrameworkNET.Callbacks
{
    public enum CallbackType { Pre, Post }
    public class ImGuiRender { }
    public class BeginRendering { }
    public class UpdateMotion { }
}

namespace via
{
    public interface vec3
    {
        float x { get; set; }
        float y { get; set; }
        float z { get; set; }
    }

    public interface Size { }
}

namespace app.ropeway
{
    public class EnemyDefine
    {
        public enum KindID { }
    }
}

namespace app.ropeway.gui
{
    public class GameOverFadeBehavior
    {
        public enum Type { KEEP_SCREEN_BLACK }
    }
}

namespace app.ropeway.gamemastering
{
    public class GameOverFlow
    {
        public enum State { READY_TO_INITIALIZE_SIMPLE }
    }
}

