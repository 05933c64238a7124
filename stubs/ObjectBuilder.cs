// Stand-in for the CyveTor client's object builder, service registry and service locator: builds
// classes by constructor injection from the registered instances and from concrete types.
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Shared.Ioc;

namespace Oblatix.CyveTor.Shared.Ioc
{
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }
}

namespace Oblatix.CyveTor.Common.ObjectBuilding
{
    public interface IObjectBuilder
    {
        T Build<T>();
    }

    public class ServiceContainer : IObjectBuilder, IServiceRegistry, IServiceLocator
    {
        private readonly Dictionary<Type, List<Lazy<object>>> _instances = new Dictionary<Type, List<Lazy<object>>>();

        public ServiceContainer()
        {
            RegisterInstance<IObjectBuilder>(this);
            RegisterInstance<IServiceRegistry>(this);
            RegisterInstance<IServiceLocator>(this);
        }

        public void RegisterInstance<T>(T instance)
        {
            Register(typeof(T), new Lazy<object>(() => instance));
        }

        /// <summary>Registers one instance of T, built when it is first asked for.</summary>
        public void RegisterInstance<T>()
        {
            RegisterInstance<T, T>();
        }

        public void RegisterInstance<TImplementation, TService>() where TImplementation : TService
        {
            Register(typeof(TService), new Lazy<object>(() => Build(typeof(TImplementation))));
        }

        private void Register(Type serviceType, Lazy<object> instance)
        {
            List<Lazy<object>> instances;
            if (!_instances.TryGetValue(serviceType, out instances))
            {
                _instances[serviceType] = instances = new List<Lazy<object>>();
            }
            instances.Add(instance);
        }

        /// <summary>Every instance registered under the type, in the order of registration.</summary>
        public IEnumerable<T> GetAll<T>()
        {
            List<Lazy<object>> instances;
            return _instances.TryGetValue(typeof(T), out instances) ? instances.Select(i => (T)i.Value) : Enumerable.Empty<T>();
        }

        public T Build<T>()
        {
            return (T)Build(typeof(T));
        }

        public T GetInstance<T>()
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
            List<Lazy<object>> instances;
            if (_instances.TryGetValue(type, out instances))
            {
                return instances.Last().Value;
            }
            if (type.IsAbstract || type.IsInterface || type.IsPrimitive || type == typeof(string))
            {
                throw new InvalidOperationException("Nothing registered for " + type.FullName);
            }
            return Build(type);
        }
    }
}
