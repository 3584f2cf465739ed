using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ELREVIA.Git.GitArchive;
using _3S.ElreVia.Core.Objects;

namespace ELREVIA.Git.GitJsonArchive
{
	/// <summary>
	/// Container class providing methods for thread-safe operations
	/// </summary>
	internal static class ThreadingUtils
	{
		// cache for compile-time storage type checks of types
		internal static readonly ConcurrentDictionary<Guid, bool> s_hasThreadSafeStorage = new ConcurrentDictionary<Guid, bool>();
		
		/// <summary>
		/// Returns null whenever creation fails. Throws InvalidOperationException when thread-safe
		/// storage is required and the type is neither marked thread-safe nor free of serialization
		/// hook overrides.
		/// </summary>
		public static IArchivable CreateArchivable(Guid typeGuid, bool requireThreadSafeStorage)
		{
			// check if type of this guid is known as one not supporting thread-safe storage
			if (requireThreadSafeStorage)
			{
				bool storageThreadSafeAttributeDefined;
				Type type = null;
				
				// check if information if already known; a type known to be unsafe is checked again, so it is refused again
				if (!s_hasThreadSafeStorage.TryGetValue(typeGuid, out storageThreadSafeAttributeDefined) || !storageThreadSafeAttributeDefined)
				{
					// in case it is not known, determine the type ...
					type = APEnvironment.TryGetType(typeGuid);
					// If the type cannot be resolved, nothing is cached and no check applies, so
					// creation goes ahead.
					if (type != null)
					{
						// ... and check if the type is annotated with the attribute
						storageThreadSafeAttributeDefined = type.GetCustomAttributes(typeof(ThreadSafeStorageAttribute), false).Any();
						if (storageThreadSafeAttributeDefined)
						{
							// add known information also to cache
							s_hasThreadSafeStorage.TryAdd(typeGuid, storageThreadSafeAttributeDefined);
						}
					}
				}

				// in case we know for sure, that the type is not thread-safe and overrides BeforeSerialize
				// or AfterDeserialize methods, we cannot create it in another thread than the main thread.
				// The other way round a missing override indicates that is "should" be still thread-safe
				if (type != null && !storageThreadSafeAttributeDefined)
				{
					if (TypeOverridesSerializationBehavior(type))
					{
						// add result for future creations to dictionary
						s_hasThreadSafeStorage.TryAdd(typeGuid, false);
						// throw an InvalidOperationException
						throw new InvalidOperationException("Attempt to create an object which does not have thread-safe storage in a thread which is not the main thread.");
					}

					// if neither case applies, then assume thread-safe access
					s_hasThreadSafeStorage.TryAdd(typeGuid, true);
				}
			}

			try
			{
				return APEnvironment.CreateArchivable(typeGuid);
			}
			catch
			{
				return null;
			}
		}

		private static bool TypeOverridesSerializationBehavior(Type type)
		{
			if (type == null)
				throw new ArgumentNullException(nameof(type));

			IList<System.Reflection.MethodInfo> methods = new List<System.Reflection.MethodInfo>();
			// GetMethod returns null when a method is missing, and a missing method is no override.
			methods.Add(type.GetMethod(nameof(IArchivable.BeforeSerialize), Type.EmptyTypes));
			methods.Add(type.GetMethod(nameof(IArchivable4.BeforeSerialize), new[] { typeof(IArchiveVersionInfo) }));
			methods.Add(type.GetMethod(nameof(IArchivable.AfterDeserialize), Type.EmptyTypes));
			foreach (var method in methods)
			{
				if (IsOverride(method))
				{
					return true;
				}
			}
			return false;
		}

		private static bool IsOverride(System.Reflection.MethodInfo method)
		{
			// A method counts as overridden when the type that declares it differs from the type
			// that declares its base definition.
			return
				method?.DeclaringType != null &&
				method.DeclaringType != method.GetBaseDefinition().DeclaringType;
		}
	}
}
