// Stands in for the host application's dependency injection (_3S.ElreVia.Core.ComponentModel): a
// plain replacement written from what the plug-in calls, not the host itself. Types are found
// among the loaded assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using _3S.ElreVia.Core.Components;

namespace _3S.ElreVia.Core.ComponentModel
{
	/// <summary>
	/// An object whose dependencies the host injects.
	/// </summary>
	public interface IDependencyInjectable
	{
		/// <summary>
		/// Called after all dependencies have been set.
		/// </summary>
		void InjectionComplete();
	}

	/// <summary>
	/// Injects an <see cref="IAnyTypeInformation"/>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class InjectAnyTypeInformationAttribute : Attribute
	{
	}

	/// <summary>
	/// Injects an <see cref="IAnyInstanceProvider{T}"/>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class InjectAnyInstanceAttribute : Attribute
	{
	}

	/// <summary>
	/// Injects an <see cref="ISharedSingleInstanceProvider{T}"/>.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property)]
	public class InjectSingleInstanceAttribute : Attribute
	{
		public bool Optional { get; set; }

		public bool Shared { get; set; }
	}

	/// <summary>
	/// Finds the type of a type GUID.
	/// </summary>
	public interface IAnyTypeInformation
	{
		/// <summary>
		/// The information on the type of the GUID, or null when no loaded type carries it.
		/// </summary>
		TypeInformation TryGetTypeInformation(Guid typeGuid);
	}

	/// <summary>
	/// Creates the type of a type GUID.
	/// </summary>
	public interface IAnyInstanceProvider<T>
	{
		T CreateInstance(Guid typeGuid);
	}

	/// <summary>
	/// Gives the one shared instance of a service.
	/// </summary>
	public interface ISharedSingleInstanceProvider<T>
	{
		T Value { get; }
	}

	/// <summary>
	/// The host's dependency injection.
	/// </summary>
	public class ComponentModel
	{
		public static ComponentModel Singleton { get; } = new ComponentModel();

		/// <summary>
		/// Sets each property of the type that carries an inject attribute, then calls InjectionComplete.
		/// </summary>
		public void InjectDependencies(object obj, Type type)
		{
			foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				Type provider;
				if (property.IsDefined(typeof(InjectAnyTypeInformationAttribute)))
				{
					provider = typeof(AnyTypeInformation);
				}
				else if (property.IsDefined(typeof(InjectAnyInstanceAttribute)))
				{
					provider = typeof(AnyInstanceProvider<>).MakeGenericType(property.PropertyType.GetGenericArguments());
				}
				else if (property.IsDefined(typeof(InjectSingleInstanceAttribute)))
				{
					provider = typeof(SharedSingleInstanceProvider<>).MakeGenericType(property.PropertyType.GetGenericArguments());
				}
				else
				{
					continue;
				}
				property.SetValue(obj, Activator.CreateInstance(provider));
			}
			(obj as IDependencyInjectable)?.InjectionComplete();
		}

		/// <summary>
		/// The types of the loaded assemblies.
		/// </summary>
		internal static IEnumerable<Type> LoadedTypes()
		{
			return AppDomain.CurrentDomain.GetAssemblies().SelectMany(assembly => assembly.GetTypes());
		}
	}

	/// <summary>
	/// Finds types by the GUID of their <see cref="TypeGuidAttribute"/>.
	/// </summary>
	internal class AnyTypeInformation : IAnyTypeInformation
	{
		public TypeInformation TryGetTypeInformation(Guid typeGuid)
		{
			Type type = ComponentModel.LoadedTypes().FirstOrDefault(t => t.GetCustomAttribute<TypeGuidAttribute>(false)?.Guid == typeGuid);
			return type != null ? new TypeInformation(type) : null;
		}
	}

	/// <summary>
	/// Creates the type of a type GUID.
	/// </summary>
	internal class AnyInstanceProvider<T> : IAnyInstanceProvider<T>
	{
		public T CreateInstance(Guid typeGuid)
		{
			TypeInformation typeInformation = new AnyTypeInformation().TryGetTypeInformation(typeGuid) ?? throw new ArgumentException("No type is registered for " + typeGuid.ToString("B"), nameof(typeGuid));
			return (T)Activator.CreateInstance(typeInformation.Type);
		}
	}

	/// <summary>
	/// Gives one shared instance of the one loaded class that implements the service.
	/// </summary>
	internal class SharedSingleInstanceProvider<T> : ISharedSingleInstanceProvider<T>
	{
		private static readonly Lazy<T> s_value = new Lazy<T>(() => (T)Activator.CreateInstance(ComponentModel.LoadedTypes().Single(t => t.IsClass && !t.IsAbstract && typeof(T).IsAssignableFrom(t))));

		public T Value => s_value.Value;
	}
}
