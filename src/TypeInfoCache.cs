using System;
using System.Collections.Concurrent;

namespace ELREVIA.Git.GitJsonArchive
{
	internal sealed class TypeInfoCache
	{
		private static readonly object Lock = new object();
		private readonly ConcurrentDictionary<string, GlobalDeserializeTypeInfo> _globalDeserializeTypeInfos = new ConcurrentDictionary<string, GlobalDeserializeTypeInfo>();
		private TypeInfoCache()
		{
		}

		public static TypeInfoCache Instance
		{
			get
			{
				return LazyInstance.Value;
			}
		}

		/// <summary>
		/// Lookup and insert run under one static lock, so each full name gets a single cached
		/// entry. A failed lookup is cached too, and only throws when the caller asks for it.
		/// </summary>
		internal DeserializeTypeInfo GetTypeInfo(string shortName, string fullName, bool throwIfTypeIsMissing)
		{
			lock (Lock)
			{
				GlobalDeserializeTypeInfo typeInfo;
				_globalDeserializeTypeInfos.TryGetValue(fullName, out typeInfo);
				if (typeInfo == null)
				{
					typeInfo = GlobalDeserializeTypeInfo.CreateGlobalDeserializeTypeInfo(fullName);
					_globalDeserializeTypeInfos.TryAdd(fullName, typeInfo);
				}
				if (throwIfTypeIsMissing && typeInfo.Exception != null)
				{
					throw new FormatException("Type not found: " + fullName, typeInfo.Exception);
				}
				// A new wrapper per call carries the caller's short name, while the global entry
				// is shared across calls.
				return new DeserializeTypeInfo(shortName, typeInfo);
			}
		}

		public void ResetGlobalTypeInfoCache()
		{
			lock (Lock)
			{
				_globalDeserializeTypeInfos.Clear();
			}
		}

		private static readonly Lazy<TypeInfoCache> LazyInstance = new Lazy<TypeInfoCache>(() => new TypeInfoCache());
	}

	/// <summary>
	/// The reading twin of <see cref="GlobalSerializeTypeInfo"/>: the type that a TypeInfos full name
	/// resolves to, or the exception that tells why it resolves to nothing.
	/// </summary>
	class GlobalDeserializeTypeInfo
	{
		public Type Type { get; }

		public Exception Exception { get; }

		private GlobalDeserializeTypeInfo(Type type, Exception exception)
		{
			Type = type;
			Exception = exception;
		}

		/// <summary>
		/// Resolves a type GUID in braces through the host, and a core-library or assembly-qualified
		/// name through the runtime.
		/// </summary>
		public static GlobalDeserializeTypeInfo CreateGlobalDeserializeTypeInfo(string fullName)
		{
			try
			{
				Type type = fullName.StartsWith("{") ? APEnvironment.TryGetType(new Guid(fullName)) : Type.GetType(fullName, throwOnError: true);
				if (type == null)
				{
					throw new TypeLoadException("No type is registered for " + fullName);
				}
				return new GlobalDeserializeTypeInfo(type, null);
			}
			catch (Exception e)
			{
				return new GlobalDeserializeTypeInfo(null, e);
			}
		}
	}

	/// <summary>
	/// The reading twin of <see cref="SerializeTypeInfo"/>.
	/// </summary>
	class DeserializeTypeInfo
	{
		public string ShortName { get; }

		public Type Type { get; }

		public DeserializeTypeInfo(string shortName, GlobalDeserializeTypeInfo globalInfo)
		{
			this.ShortName = shortName;
			this.Type = globalInfo.Type;
		}
	}
}
