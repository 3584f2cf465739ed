using System;
using System.Collections.Concurrent;
using _3S.CoDeSys.Core;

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
				return Lazy.Value;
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

		private static readonly Lazy<TypeInfoCache> Lazy = new Lazy<TypeInfoCache>(() => new TypeInfoCache());
	}
}
