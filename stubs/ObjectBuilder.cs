// Stand-in for the CyveTor client's object builder and service registry: builds classes by
// constructor injection from the registered instances and from concrete types.
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Plugins;

namespace Oblatix.CyveTor.Common.ObjectBuilding
{
    public interface IObjectBuilder
    {
        T Build<T>();
    }

    public class ServiceContainer : IObjectBuilder, IServiceRegistry
    {
        private readonly Dictionary<Type, List<object>> _instances = new Dictionary<Type, List<object>>();

        public ServiceContainer()
        {
            RegisterInstance<IObjectBuilder>(this);
            RegisterInstance<IServiceRegistry>(this);
        }

        public void RegisterInstance<T>(T instance)
        {
            Register(typeof(T), instance);
        }

        public void Register(Type serviceType, object instance)
        {
            List<object> instances;
            if (!_instances.TryGetValue(serviceType, out instances))
            {
                _instances[serviceType] = instances = new List<object>();
            }
            instances.Add(instance);
        }

        /// <summary>Every instance registered under the type, in the order of registration.</summary>
        public IEnumerable<T> GetAll<T>()
        {
            List<object> instances;
            return _instances.TryGetValue(typeof(T), out instances) ? instances.Cast<T>() : Enumerable.Empty<T>();
        }

        public T Build<T>()
        {
            return (T)Build(typeof(T));
        }

        public T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        /// <summary>Builds the type with its public constructor of most parameters; the extra instances come first.</summary>
        public object Build(Type type, params object[] extras)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null)
            {
                throw new InvalidOperationException("No public constructor to build " + type.FullName);
            }
            var arguments = constructor.GetParameters()
                .Select(p => extras.FirstOrDefault(p.ParameterType.IsInstanceOfType) ?? Resolve(p.ParameterType))
                .ToArray();
            return constructor.Invoke(arguments);
        }

        public object Resolve(Type type)
        {
            List<object> instances;
            if (_instances.TryGetValue(type, out instances))
            {
                return instances.Last();
            }
            if (type.IsAbstract || type.IsInterface || type.IsPrimitive || type == typeof(string))
            {
                throw new InvalidOperationException("Nothing registered for " + type.FullName);
            }
            return Build(type);
        }
    }
}
