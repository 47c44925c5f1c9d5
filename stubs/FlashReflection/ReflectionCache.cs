// Stand-in for the FlashReflection library, which no registry serves: only the members that the HID
// processor calls, written over System.Reflection.
using System.Collections.Concurrent;
using System.Reflection;

namespace FlashReflection
{
    public sealed class ReflectionCache
    {
        public static ReflectionCache Instance { get; } = new ReflectionCache();

        private readonly ConcurrentDictionary<Type, ReflectionType> _types = new();

        public ReflectionType GetReflectionType(Type type) => _types.GetOrAdd(type, t => new ReflectionType(t));
    }

    public sealed class ReflectionType
    {
        public ReflectionType(Type type)
        {
            Properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(p => new ReflectionProperty(p)).ToArray();
            Methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance).Select(m => new ReflectionMethod(m)).ToArray();
        }

        public ReflectionProperty[] Properties { get; }
        public ReflectionMethod[] Methods { get; }
    }

    public sealed class ReflectionProperty
    {
        public ReflectionProperty(PropertyInfo propertyInfo)
        {
            PropertyInfo = propertyInfo;
            Attributes = propertyInfo.GetCustomAttributes(true);
        }

        public PropertyInfo PropertyInfo { get; }
        public object[] Attributes { get; }
        public string Name => PropertyInfo.Name;
        public Type PropertyType => PropertyInfo.PropertyType;

        public void SetValue(object target, object value) => PropertyInfo.SetValue(target, value);
    }

    public sealed class ReflectionMethod
    {
        public ReflectionMethod(MethodInfo methodInfo)
        {
            MethodInfo = methodInfo;
            Parameters = methodInfo.GetParameters();
        }

        public MethodInfo MethodInfo { get; }
        public string Name => MethodInfo.Name;
        public ParameterInfo[] Parameters { get; }

        public object Invoke(object target, params object[] arguments) => MethodInfo.Invoke(target, arguments);
    }
}
