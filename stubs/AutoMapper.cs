// Replacement for AutoMapper's static API (Mapper.CreateMap, Mapper.Map), which the served versions
// of AutoMapper no longer have. A map copies the properties of the same name, maps collections and
// nested objects through the maps created for their types, takes members configured with MapFrom
// from their expressions, and then runs its AfterMap actions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace AutoMapper
{
    public static class Mapper
    {
        private static readonly Dictionary<Tuple<Type, Type>, ITypeMap> Maps = new Dictionary<Tuple<Type, Type>, ITypeMap>();

        public static IMappingExpression<TSource, TDestination> CreateMap<TSource, TDestination>()
        {
            var map = new MappingExpression<TSource, TDestination>();
            lock (Maps)
            {
                Maps[Tuple.Create(typeof(TSource), typeof(TDestination))] = map;
            }
            return map;
        }

        public static TDestination Map<TSource, TDestination>(TSource source)
        {
            return (TDestination)Map(source, typeof(TSource), typeof(TDestination));
        }

        internal static object Map(object source, Type sourceType, Type destinationType)
        {
            // A null source gives null here, even for a collection; AutoMapper by default maps a
            // null source collection to an empty one.
            if (source == null)
            {
                return null;
            }
            // When the source is already of the destination type, the same object comes back even
            // if a map was created for that pair; AutoMapper maps it through that map into a new
            // object.
            if (destinationType.IsInstanceOfType(source) && !(source is IEnumerable && !(source is string)))
            {
                return source;
            }
            var sourceItemType = ItemType(sourceType);
            var destinationItemType = ItemType(destinationType);
            if (sourceItemType != null && destinationItemType != null)
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(destinationItemType));
                foreach (var item in (IEnumerable)source)
                {
                    list.Add(Map(item, sourceItemType, destinationItemType));
                }
                if (!destinationType.IsArray)
                {
                    return list;
                }
                var array = Array.CreateInstance(destinationItemType, list.Count);
                list.CopyTo(array, 0);
                return array;
            }
            ITypeMap map;
            lock (Maps)
            {
                Maps.TryGetValue(Tuple.Create(sourceType, destinationType), out map);
            }
            if (map == null)
            {
                // A missing map throws InvalidOperationException here; AutoMapper throws its own
                // AutoMapperMappingException instead.
                throw new InvalidOperationException(string.Format("Missing map from {0} to {1}", sourceType, destinationType));
            }
            return map.Map(source);
        }

        private static Type ItemType(Type type)
        {
            if (type == typeof(string))
            {
                return null;
            }
            if (type.IsArray)
            {
                return type.GetElementType();
            }
            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable == null ? null : enumerable.GetGenericArguments()[0];
        }
    }

    public interface IMappingExpression<TSource, TDestination>
    {
        IMappingExpression<TSource, TDestination> AfterMap(Action<TSource, TDestination> afterFunction);
        IMappingExpression<TSource, TDestination> ForMember(Expression<Func<TDestination, object>> destinationMember,
            Action<IMemberConfigurationExpression<TSource>> memberOptions);
    }

    public interface IMemberConfigurationExpression<TSource>
    {
        void MapFrom<TMember>(Expression<Func<TSource, TMember>> sourceMember);
    }

    internal interface ITypeMap
    {
        object Map(object source);
    }

    internal class MappingExpression<TSource, TDestination> : IMappingExpression<TSource, TDestination>, ITypeMap
    {
        private readonly List<Action<TSource, TDestination>> _afterMaps = new List<Action<TSource, TDestination>>();
        private readonly Dictionary<string, Func<TSource, object>> _memberSources = new Dictionary<string, Func<TSource, object>>();

        public IMappingExpression<TSource, TDestination> AfterMap(Action<TSource, TDestination> afterFunction)
        {
            _afterMaps.Add(afterFunction);
            return this;
        }

        public IMappingExpression<TSource, TDestination> ForMember(Expression<Func<TDestination, object>> destinationMember,
            Action<IMemberConfigurationExpression<TSource>> memberOptions)
        {
            var body = destinationMember.Body is UnaryExpression ? ((UnaryExpression)destinationMember.Body).Operand : destinationMember.Body;
            var configuration = new MemberConfiguration();
            memberOptions(configuration);
            _memberSources[((MemberExpression)body).Member.Name] = configuration.Source;
            return this;
        }

        public object Map(object source)
        {
            var typedSource = (TSource)source;
            var destination = Activator.CreateInstance<TDestination>();
            foreach (var property in typeof(TDestination).GetProperties().Where(p => p.CanWrite))
            {
                Func<TSource, object> memberSource;
                if (_memberSources.TryGetValue(property.Name, out memberSource))
                {
                    property.SetValue(destination, memberSource(typedSource));
                    continue;
                }
                // A destination property is only filled from a source property of the exact same
                // name; AutoMapper would also flatten, filling CustomerName from Customer.Name.
                var sourceProperty = typeof(TSource).GetProperty(property.Name);
                if (sourceProperty != null && sourceProperty.CanRead)
                {
                    property.SetValue(destination, Mapper.Map(sourceProperty.GetValue(source), sourceProperty.PropertyType, property.PropertyType));
                }
            }
            foreach (var afterMap in _afterMaps)
            {
                afterMap(typedSource, destination);
            }
            return destination;
        }

        private class MemberConfiguration : IMemberConfigurationExpression<TSource>
        {
            public Func<TSource, object> Source { get; private set; }

            public void MapFrom<TMember>(Expression<Func<TSource, TMember>> sourceMember)
            {
                var compiled = sourceMember.Compile();
                Source = s => compiled(s);
            }
        }
    }
}
