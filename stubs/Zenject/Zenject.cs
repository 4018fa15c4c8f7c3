// Stand-in for Zenject, Unity's dependency injection framework, which no registry here serves:
// instances bound by type, set into an object's [Inject] fields.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field)]
    public class InjectAttribute : Attribute
    {
    }

    public class DiContainer
    {
        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public void BindInstance<T>(T instance) => _instances[typeof(T)] = instance;

        public void Inject(object injectable)
        {
            for (var type = injectable.GetType(); type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(InjectAttribute)) && _instances.TryGetValue(field.FieldType, out var instance))
                    {
                        field.SetValue(injectable, instance);
                    }
                }
            }
        }
    }
}
