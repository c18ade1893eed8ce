// Stand-in for Zenject: a container of instances bound by type that fills [Inject] fields and properties.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Zenject
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class InjectAttribute : Attribute
    {
    }

    public class DiContainer
    {
        private readonly Dictionary<Type, object> _bindings = new Dictionary<Type, object>();

        public DiContainer()
        {
            _bindings[typeof(DiContainer)] = this;
        }

        public Binding<T> Bind<T>()
        {
            return new Binding<T>(this);
        }

        public T Resolve<T>()
        {
            // A type that was never bound throws KeyNotFoundException in this stub, where Zenject
            // throws its own ZenjectException.
            return (T) _bindings[typeof(T)];
        }

        // Fills the [Inject] members of the object, private ones of its base classes included.
        public void Inject(object target)
        {
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for(Type type = target.GetType(); type != null; type = type.BaseType)
            {
                foreach(FieldInfo field in type.GetFields(members))
                {
                    if(field.IsDefined(typeof(InjectAttribute)))
                        field.SetValue(target, _bindings[field.FieldType]);
                }

                foreach(PropertyInfo property in type.GetProperties(members))
                {
                    if(property.IsDefined(typeof(InjectAttribute)))
                        property.SetValue(target, _bindings[property.PropertyType]);
                }
            }
        }

        public class Binding<T>
        {
            private readonly DiContainer _container;

            internal Binding(DiContainer container)
            {
                _container = container;
            }

            public void FromInstance(T instance)
            {
                // Binding a type again overwrites the earlier instance here; Zenject keeps both,
                // so resolving that type then fails.
                _container._bindings[typeof(T)] = instance;
            }
        }
    }

    public class ProjectContext
    {
        public static ProjectContext Instance { get; } = new ProjectContext();

        public DiContainer Container { get; } = new DiContainer();
    }

    public class SceneContext : MonoBehaviour
    {
        public DiContainer Container { get; } = new DiContainer();
    }

    public abstract class MonoInstaller : MonoBehaviour
    {
        [Inject] protected DiContainer Container { get; private set; }

        public abstract void InstallBindings();
    }
}
