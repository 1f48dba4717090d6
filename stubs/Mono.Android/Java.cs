// Stand-in for the Java side of Xamarin.Android (Java.Lang, Java.IO, Java.Util, Java.Interop):
// plain .NET objects with only the members the app calls.
using System;
using System.Collections.Generic;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        /// <summary>
        /// Always zero, unlike Xamarin.Android, where it holds the JNI reference to the object's
        /// Java peer.
        /// </summary>
        public IntPtr Handle => IntPtr.Zero;
        /// <summary>
        /// Empty here, whereas Xamarin.Android releases the Java peer reference.
        /// </summary>
        public virtual void Dispose() { }
        public static explicit operator string(Object value) => value?.ToString();
        public static implicit operator Object(string value) => value == null ? null : new String(value);
    }

    public class String : Object
    {
        readonly string _value;
        public String(string value) { _value = value; }
        public override string ToString() => _value;
        public override bool Equals(object obj) => obj is String s && s._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
    }

    public class Class : Object
    {
        public Class(Type type) { Type = type; }
        public Type Type { get; }
        public string Name => Type.FullName;
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path) { Path = path; }
        public string Path { get; }
        public override string ToString() => Path;
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        Locale(string tag) { Tag = tag; }
        public string Tag { get; }
        public static Locale Uk { get; } = new Locale("en_GB");
    }
}

namespace Java.Interop
{
    /// <summary>The runtime's map from Java class names to managed binding types.</summary>
    public static class TypeManager
    {
        static readonly Dictionary<string, Converter<string, Type>> Packages = new Dictionary<string, Converter<string, Type>>();

        public static void RegisterPackages(string[] packages, Converter<string, Type>[] lookups)
        {
            lock (Packages)
                for (int i = 0; i < packages.Length; i++) Packages[packages[i]] = lookups[i];
        }

        /// <summary>Each mapping is "java/Class:Managed.Type"; gives the managed name or null.</summary>
        public static string LookupTypeMapping(string[] mappings, string javaType)
        {
            foreach (string m in mappings)
            {
                int i = m.IndexOf(':');
                if (i > 0 && m.Substring(0, i) == javaType) return m.Substring(i + 1);
            }
            return null;
        }

        /// <summary>What the runtime does when Java hands it an object of a class: ask its package.</summary>
        public static Type GetJavaToManagedType(string javaClass)
        {
            int slash = javaClass.LastIndexOf('/');
            Converter<string, Type> lookup;
            lock (Packages)
                if (slash < 0 || !Packages.TryGetValue(javaClass.Substring(0, slash), out lookup)) return null;
            return lookup(javaClass);
        }

        public static bool IsRegistered(string package)
        {
            lock (Packages) return Packages.ContainsKey(package);
        }

        internal static void Reset() { lock (Packages) Packages.Clear(); }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Android.Runtime
{
    public class RaiseThrowableEventArgs : EventArgs
    {
        public RaiseThrowableEventArgs(System.Exception e) { Exception = e; }
        public System.Exception Exception { get; }
        public bool Handled { get; set; }
    }

    public static class AndroidEnvironment
    {
        public static event EventHandler<RaiseThrowableEventArgs> UnhandledExceptionRaiser;

        /// <summary>Called by the runtime when an exception escapes the app's code.</summary>
        public static bool RaiseUnhandled(System.Exception e)
        {
            var args = new RaiseThrowableEventArgs(e);
            UnhandledExceptionRaiser?.Invoke(null, args);
            return args.Handled;
        }

        internal static void Reset() { UnhandledExceptionRaiser = null; }
    }

    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Assembly)]
    public class ResourceDesignerAttribute : Attribute
    {
        public ResourceDesignerAttribute(string fullName) { FullName = fullName; }
        public string FullName { get; }
        public bool IsApplication { get; set; }
    }

    public static class ResourceIdManager
    {
        /// <summary>
        /// Empty here, whereas the real one has the resource designer refresh its id fields, so ids
        /// keep the values they were compiled with.
        /// </summary>
        public static void UpdateIdValues() { }
    }
}
