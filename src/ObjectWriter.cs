/*
 * Serializes an object graph into JSON through a Newtonsoft JsonWriter. Write picks a path by
 * runtime type: null, arrays, enums, lists, dictionaries, and other objects, which are written
 * either as a converter string or, for IArchivable objects, as a recursive bag of named values.
 * Most values are wrapped as an object holding "@Type" and "@Value". GetTypeInfo gives each type a
 * short name that is unique within one ObjectWriter, and WriteTypeInfo later emits the
 * short-to-full name table, so it must be called after the Write calls. GlobalSerializeTypeInfo
 * caches per-type naming and converter lookups in a static map shared by all writers.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using ELREVIA.Git.GitArchive;
using ELREVIA.Git.GitJsonArchive.CustomExceptions;
using ELREVIA.Git.GitJsonArchive.Services;
using _3S.ElreVia.Core;
using _3S.ElreVia.Core.Objects;
using _3S.ElreVia.Core.Components;
using Newtonsoft.Json;

namespace ELREVIA.Git.GitJsonArchive
{
	internal class ObjectWriter
	{
		/// <summary>
		/// Property names of the wrapper objects; Key and Value also name the halves of each entry
		/// when a dictionary has non-string keys.
		/// </summary>
		private const string Key = "@Key";
		private const string Type = "@Type";
		private const string Value = "@Value";

		private readonly JsonWriter _writer;

		/// <summary>
		/// Per-writer map from type to its short name; _usedTypeInfoNames holds the names already
		/// given out, so two different types never share one short name in the same output.
		/// </summary>
		private readonly Dictionary<Type, SerializeTypeInfo> _typeInfos = new Dictionary<Type, SerializeTypeInfo>();
		private readonly HashSet<string> _usedTypeInfoNames = new HashSet<string>();

		/// <summary>
		/// Static and concurrent because it is shared by every ObjectWriter on any thread, so
		/// reflection over a type's attributes and converter runs about once per type.
		/// </summary>
		static ConcurrentDictionary<Type, GlobalSerializeTypeInfo> s_globalTypeInfos = new ConcurrentDictionary<Type, GlobalSerializeTypeInfo>();

		private readonly IArchiveReporter _reporter;
		private readonly IArchiveVersionInfo _versionInfo;

		public ObjectWriter(JsonWriter writer, IArchiveReporter reporter, IArchiveVersionInfo versionInfo)
		{
			_writer = writer;

			_reporter = reporter;
			_versionInfo = versionInfo;
		}

		/// <summary>
		/// Writes one property per registered short name with its full name as value, sorted by
		/// short name so the table comes out the same for the same set of types; only types that
		/// went through GetTypeInfo appear.
		/// </summary>
		public void WriteTypeInfo()
		{
			_writer.WriteStartObject();
			foreach (SerializeTypeInfo ti in _typeInfos.Values.OrderBy(v => v.ShortName))
			{
				_writer.WritePropertyName(ti.ShortName);
				_writer.WriteValue(ti.FullName);
			}
			_writer.WriteEndObject();
		}

		/// <summary>
		/// A null name writes the value without a property name, as for list elements.
		/// convertToNonGenericCollection makes lists and dictionaries be named ArrayList and
		/// Hashtable. owningArchivable is asked for a collection mode only when it is IArchivable5,
		/// and a mode in gcsmOuter is passed down so nested collections reuse it.
		/// </summary>
		public void Write(string name, object obj, bool convertToNonGenericCollection, IArchivable owningArchivable, GenericCollectionSerializationMode? gcsmOuter)
		{
			Type type = obj?.GetType();

			if (obj == null)
			{
				WriteNull(name);
			}
			else if (type.IsArray)
			{
				WriteArray(name, (IList)obj, owningArchivable, gcsmOuter);
			}
			else if (type.IsEnum)
			{
				WriteEnum(name, obj, type);
			}
			else
			{
				// Arrays also implement IList, so they must be caught by the IsArray test above
				// before reaching this branch.
				if (obj is IList)
				{
					// Example: a List<int> value named "Items" on an IArchivable5 owner whose mode
					// is Array goes to WriteArray with element type int and is written as base64.
					if (!convertToNonGenericCollection && obj.GetType().IsGenericType && owningArchivable is IArchivable5)
					{
						// A mode inherited from an outer collection wins; the owner is asked by
						// value name only when none was passed in, and a null answer makes the
						// value unserializable.
						GenericCollectionSerializationMode? gcsmInner = gcsmOuter.HasValue ? gcsmOuter : ((IArchivable5)owningArchivable).GetGenericCollectionSerializationMode(name, null, false, _reporter);
						if (!gcsmInner.HasValue)
						{
							throw new ObjectNotSerializableException(obj.GetType());
						}
						switch (gcsmInner.Value)
						{
							case GenericCollectionSerializationMode.Array:
								WriteArray(name, (IList)obj, owningArchivable, gcsmInner);
								break;
							case GenericCollectionSerializationMode.GenericList:
								WriteGenericList(name, (IList)obj, owningArchivable, gcsmInner);
								break;
							case GenericCollectionSerializationMode.NonGenericList:
								WriteList(name, (IList)obj, true, owningArchivable, gcsmInner);
								break;
							case GenericCollectionSerializationMode.GenericCollection:
								WriteList(name, (IList)obj, false, owningArchivable, gcsmInner);
								break;
							default:
								throw new ObjectNotSerializableException(obj.GetType());
						}
					}
					else
					{
						WriteList(name, (IList)obj, convertToNonGenericCollection, owningArchivable, gcsmOuter);
					}
				}
				else if (obj is IDictionary)
				{
					if (!convertToNonGenericCollection && obj.GetType().IsGenericType && owningArchivable is IArchivable5)
					{
						GenericCollectionSerializationMode? gcsmInner = gcsmOuter.HasValue ? gcsmOuter : ((IArchivable5)owningArchivable).GetGenericCollectionSerializationMode(name, null, false, _reporter);
						if (!gcsmInner.HasValue)
						{
							throw new ObjectNotSerializableException(obj.GetType());
						}
						// Dictionaries have no Array mode, so that answer falls to the default
						// case and throws.
						switch (gcsmInner.Value)
						{
							case GenericCollectionSerializationMode.GenericList:
								WriteGenericDictionary(name, (IDictionary)obj, owningArchivable, gcsmInner);
								break;
							case GenericCollectionSerializationMode.NonGenericList:
								WriteDictionary(name, (IDictionary)obj, true, owningArchivable, gcsmInner);
								break;
							case GenericCollectionSerializationMode.GenericCollection:
								WriteDictionary(name, (IDictionary)obj, false, owningArchivable, gcsmInner);
								break;
							default:
								throw new ObjectNotSerializableException(obj.GetType());
						}
					}
					else
					{
						WriteDictionary(name, (IDictionary)obj, convertToNonGenericCollection, owningArchivable, gcsmOuter);
					}
				}
				else
				{
					WriteObject(name, obj, gcsmOuter);
				}
			}
		}

		private void WriteNull(string name)
		{
			MaybeWritePropertyName(name);
			_writer.WriteNull();
		}

		private void WriteEnum(string name, object obj, Type type)
		{
			SerializeTypeInfo ti = GetTypeInfo(type);
			MaybeWritePropertyName(name);
			_writer.WriteStartObject();
			_writer.WritePropertyName(Type);
			_writer.WriteValue(ti.ShortName + ":Enum");
			_writer.WritePropertyName(Value);
			_writer.WriteValue(ti.Converter.ConvertToInvariantString(obj));
			_writer.WriteEndObject();
		}

		/// <summary>
		/// The element type comes from the array type, or from the first generic argument when a
		/// generic list is written in Array mode; for int[] the tag is "[int]", and the element
		/// type is registered in the type table.
		/// </summary>
		private void WriteArray(string name, IList obj, IArchivable owningArchivable, GenericCollectionSerializationMode? gcsmOuter)
		{
			MaybeWritePropertyName(name);

			Type elementType = (obj as Array)?.GetType().GetElementType() ?? obj.GetType().GetGenericArguments().First();
			SerializeTypeInfo ti = GetTypeInfo(elementType);

			_writer.WriteStartObject();
			_writer.WritePropertyName(Type);
			_writer.WriteValue("[" + ti.ShortName + "]");
			_writer.WritePropertyName(Value);
			WriteRawList(obj, elementType, false, owningArchivable, gcsmOuter);
			_writer.WriteEndObject();
		}

		/// <summary>
		/// Tag "[]" registers no type; the element type is still passed on so lists of primitives
		/// are written as base64.
		/// </summary>
		private void WriteGenericList(string name, IList obj, IArchivable owningArchivable, GenericCollectionSerializationMode? gcsmOuter)
		{
			MaybeWritePropertyName(name);

			Type elementType = obj.GetType().GetGenericArguments().First();

			_writer.WriteStartObject();
			_writer.WritePropertyName(Type);
			_writer.WriteValue("[]");
			_writer.WritePropertyName(Value);
			WriteRawList(obj, elementType, false, owningArchivable, gcsmOuter);
			_writer.WriteEndObject();
		}

		/// <summary>
		/// Registers the list's own type, or ArrayList when converting, with tag
		/// "&lt;short&gt;:IList"; a null element type makes every element be written one by one.
		/// </summary>
		private void WriteList(string name, IList obj, bool convertToNonGenericCollection, IArchivable owningArchivable, GenericCollectionSerializationMode? gcsmOuter)
		{
			MaybeWritePropertyName(name);

			SerializeTypeInfo ti = GetTypeInfo(convertToNonGenericCollection ? typeof(ArrayList) : obj.GetType());

			_writer.WriteStartObject();
			_writer.WritePropertyName(Type);
			_writer.WriteValue(ti.ShortName + ":IList");
			_writer.WritePropertyName(Value);
			WriteRawList(obj, null, convertToNonGenericCollection, owningArchivable, gcsmOuter);
			_writer.WriteEndObject();
		}

		/// <summary>
		/// For primitive element types the items are copied into a typed array and its raw bytes
		/// are base64-encoded in the machine's memory order; for example, two ints give 8 bytes and
		/// a 12-character string. String and decimal are not primitive and take the element path.
		/// </summary>
		private void WriteRawList(IList obj, Type elementType, bool convertToNonGenericCollection, IArchivable owningArchivable, GenericCollectionSerializationMode? gcsmOuter)
		{
			if (elementType?.IsPrimitive == true)
			{
				Array array = Array.CreateInstance(elementType, obj.Count);
				obj.CopyTo(array, 0);
				byte[] data = new byte[Buffer.ByteLength(array)];
				Buffer.BlockCopy(array, 0, data, 0, data.Length);

				string encoded = Convert.ToBase64String(data);
				_writer.WriteValue(encoded);
			}
			else
			{
				_writer.WriteStartArray();
				for (int i = 0; i < obj.Count; i++)
				{
					// Elements have no name and keep the same owner and mode, so nested
					// collections follow the decision made for the outer one.
					Write(null, obj[i], convertToNonGenericCollection, owningArchivable, gcsmOuter);
				}
				_writer.WriteEndArray();
			}
		}

		/// <summary>
		/// Tag "{}" registers no type, unlike WriteDictionary.
		/// </summary>
		private void WriteGenericDictionary(string name, IDictionary obj, IArchivable owningArchivable, GenericCollectionSerializationMode? gcsmOuter)
		{
			MaybeWritePropertyName(name);

			_writer.WriteStartObject();
			_writer.WritePropertyName(Type);
			_writer.WriteValue("{}");
			_writer.WritePropertyName(Value);
			WriteRawDictionary(obj, false, owningArchivable, gcsmOuter);
			_writer.WriteEndObject();
		}

		/// <summary>
		/// Registers the dictionary's own type, or Hashtable when converting, with tag
		/// "&lt;short&gt;:IDictionary".
		/// </summary>
		private void WriteDictionary(string name, IDictionary obj, bool convertToNonGenericCollection, IArchivable owningArchivable, GenericCollectionSerializationMode? gcsmOuter)
		{
			MaybeWritePropertyName(name);

			SerializeTypeInfo ti = GetTypeInfo(convertToNonGenericCollection ? typeof(Hashtable) : obj.GetType());

			_writer.WriteStartObject();
			_writer.WritePropertyName(Type);
			_writer.WriteValue(ti.ShortName + ":IDictionary");
			_writer.WritePropertyName(Value);
			WriteRawDictionary(obj, convertToNonGenericCollection, owningArchivable, gcsmOuter);
			_writer.WriteEndObject();
		}

		private void MaybeWritePropertyName(string name)
		{
			if (name != null)
			{
				_writer.WritePropertyName(name);
			}
		}

		/// <summary>
		/// Sorts the entries so the output does not depend on the dictionary's enumeration order.
		/// Null keys go last; otherwise the first key's IComparable is tried, then the second's
		/// with the sign flipped, then type full names and finally ToString. Example: keys 2 and
		/// "a" cannot compare each other, so "System.Int32" against "System.String" puts 2 first.
		/// Any other exception counts as equal.
		/// </summary>
		private static IEnumerable<DictionaryEntry> CanonicalizeDictionary(IDictionary obj)
		{
			List<DictionaryEntry> all = new List<DictionaryEntry>(obj.Count);

			foreach (DictionaryEntry kvp in obj)
			{
				all.Add(kvp);
			}

			all.Sort((a, b) =>
			{
				try
				{
					if (object.Equals(a.Key, b.Key))
					{
						return 0;
					}

					if (a.Key == null)
					{
						return b.Key == null ? 0 : 1;
					}
					if (b.Key == null)
					{
						return -1;
					}

					if (a.Key is IComparable)
					{
						try
						{
							return ((IComparable)a.Key).CompareTo(b.Key);
						}
						catch
						{
						}
					}

					if (b.Key is IComparable)
					{
						try
						{
							return -Math.Sign(((IComparable)b.Key).CompareTo(a.Key));
						}
						catch
						{
						}
					}

					int typeComparison = a.Key.GetType().FullName.CompareTo(b.Key.GetType().FullName);
					if (typeComparison == 0)
					{
						return a.Key.ToString().CompareTo(b.Key.ToString());
					}
					return typeComparison;
				}
				catch
				{
					return 0;
				}
			});

			return all;
		}

		private void WriteRawDictionary(IDictionary obj, bool convertToNonGenericCollection, IArchivable owningArchivable, GenericCollectionSerializationMode? gcsmOuter)
		{
			IEnumerable<DictionaryEntry> elements = CanonicalizeDictionary(obj);

			// When every key is a string (an empty dictionary included) the keys become property
			// names; otherwise an array of objects with "@Key" and "@Value" is written so any key
			// type can be kept.
			if (elements.All(de => de.Key is string))
			{
				_writer.WriteStartObject();
				foreach (DictionaryEntry de in elements)
				{
					Write((string)de.Key, de.Value, convertToNonGenericCollection, owningArchivable, gcsmOuter);
				}
				_writer.WriteEndObject();
			}
			else
			{
				_writer.WriteStartArray();
				foreach (DictionaryEntry de in elements)
				{
					_writer.WriteStartObject();
					Write(Key, de.Key, convertToNonGenericCollection, owningArchivable, gcsmOuter);
					Write(Value, de.Value, convertToNonGenericCollection, owningArchivable, gcsmOuter);
					_writer.WriteEndObject();
				}
				_writer.WriteEndArray();
			}
		}

		/// <summary>
		/// A type with a converter is written as one string, "(short name)" followed by the
		/// converter text; otherwise the object must implement IArchivable or the cast throws.
		/// </summary>
		private void WriteObject(string name, object obj, GenericCollectionSerializationMode? gcsmOuter)
		{
			MaybeWritePropertyName(name);

			SerializeTypeInfo ti = GetTypeInfo(obj.GetType());
			
			if (ti.Converter != null)
			{
				// special codec found, use as string
				string s = "(" + ti.ShortName + ")" + ti.Converter.ConvertToInvariantString(obj);
				_writer.WriteValue(s);
			}
			else
			{
				WriteIArchivableValue((IArchivable)obj, ti, gcsmOuter);
			}
		}

		/// <summary>
		/// When the type has a StorageVersionAttribute and version info is present, the target
		/// version for the object must exist and lie in the attribute's ranges, or the object is
		/// refused before anything is written.
		/// </summary>
		private void WriteIArchivableValue(IArchivable obj, SerializeTypeInfo typeInfo, GenericCollectionSerializationMode? gcsmOuter)
		{
			IArchivable4 archivable4 = obj as IArchivable4;

			StorageVersionAttribute attribute = typeInfo.StorageVersionAttribute;
			if (attribute != null && _versionInfo != null)
			{
				Version version = _versionInfo.GetTargetVersion(obj);
				if (version == null)
				{
					throw new ObjectNotSerializableException(obj.GetType());
				}
				if (!attribute.IsVersionInVersionRangeList(version))
				{
					throw new ObjectNotSerializableException(obj.GetType());
				}
			}

			// BeforeSerialize runs before any value is read; the IArchivable4 variant receives the
			// version info even when it is null.
			if (archivable4 != null)
			{
				archivable4.BeforeSerialize(_versionInfo);
			}
			else
			{
				obj.BeforeSerialize();
			}

			_writer.WriteStartObject();
			_writer.WritePropertyName(Type);
			_writer.WriteValue(typeInfo.ShortName ?? "");
			_writer.WritePropertyName(Value);

			_writer.WriteStartObject();

			// The versioned value list is used only when both IArchivable4 and version info are
			// present; otherwise the plain SerializableValueNames are read.
			if (archivable4 != null && _versionInfo != null)
			{
				foreach (string name in archivable4.GetSerializableValueNames(_versionInfo, null))
				{
					// Values that InstableSerializableValueService flags are left out of the
					// output.
					if (InstableSerializableValueService.IsInstableSerializableValue(name))
						continue;
					object value = archivable4.GetSerializableValue(name, _versionInfo, null);
					// This object becomes the owner of its values, so generic collections among
					// them ask it for their mode.
					Write(name, value, false, obj, gcsmOuter);
				}
			}
			else
			{
				foreach (string name in obj.SerializableValueNames)
				{
					if (InstableSerializableValueService.IsInstableSerializableValue(name))
						continue;
					object value = obj.GetSerializableValue(name);
					Write(name, value, false, obj, gcsmOuter);
				}
			}
			
			_writer.WriteEndObject();

			_writer.WriteEndObject();
		}

		/// <summary>
		/// Looks in the per-writer map first, then the global cache, creating the global entry if
		/// needed; if TryAdd loses a race the new entry is still used here. A taken short name gets
		/// a numeric suffix: a second type proposing "Foo" becomes "Foo_1", a third "Foo_2".
		/// </summary>
		private SerializeTypeInfo GetTypeInfo(Type type)
		{
			SerializeTypeInfo serType;

			_typeInfos.TryGetValue(type, out serType);
			if (serType != null)
			{
				return serType;
			}

			GlobalSerializeTypeInfo globalInfo;
			s_globalTypeInfos.TryGetValue(type, out globalInfo);
			if (globalInfo == null)
			{
				globalInfo = new GlobalSerializeTypeInfo(type);
				s_globalTypeInfos.TryAdd(type, globalInfo);
			}

			string shortName = globalInfo.ProposedShortName;
			if (_usedTypeInfoNames.Contains(shortName))
			{
				int i = 1;
				while (true)
				{
					shortName = string.Format("{0}_{1}", globalInfo.ProposedShortName, i);
					if (!_usedTypeInfoNames.Contains(shortName))
					{
						break;
					}
					i++;
				}
			}
			_usedTypeInfoNames.Add(shortName);

			serType = new SerializeTypeInfo(shortName, globalInfo);
			_typeInfos[type] = serType;
			return serType;
		}
	}

	/// <summary>
	/// Fixes one type's full name, proposed short name, converter and storage version attribute.
	/// Built-in types use C# keywords and core library types use their simple name. Types with a
	/// TypeGuid attribute use the GUID in brace format. Any other type uses its assembly-qualified
	/// name and must have a string converter, or construction throws.
	/// </summary>
	class GlobalSerializeTypeInfo
	{
		private static readonly Dictionary<Type, string> BuiltInTypes = new Dictionary<Type, string>
		{
			{ typeof(bool)   , "bool"    },
			{ typeof(byte)   , "byte"    },
			{ typeof(sbyte)  , "sbyte"   },
			{ typeof(char)   , "char"    },
			{ typeof(decimal), "decimal" },
			{ typeof(double) , "double"  },
			{ typeof(float)  , "float"   },
			{ typeof(int)    , "int"     },
			{ typeof(uint)   , "uint"    },
			{ typeof(long)   , "long"    },
			{ typeof(ulong)  , "ulong"   },
			{ typeof(short)  , "short"   },
			{ typeof(ushort) , "ushort"  },
			{ typeof(string) , "string"  }
		};

		private static readonly Assembly CORLIB_ASSEMBLY = typeof(string).Assembly;

		public string FullName { get; }

		public string ProposedShortName { get; }

		public TypeConverter Converter { get; }

		public StorageVersionAttribute StorageVersionAttribute { get; }

		public GlobalSerializeTypeInfo(Type type)
		{
			if (BuiltInTypes.ContainsKey(type))
			{
				FullName = type.FullName;
				ProposedShortName = BuiltInTypes[type];
				Converter = Utils.GetStringConverter(type);
				StorageVersionAttribute = null;
			}
			else if (type.Assembly == CORLIB_ASSEMBLY)
			{
				FullName = type.FullName;
				ProposedShortName = type.Name;
				Converter = Utils.GetStringConverter(type);
				StorageVersionAttribute = null;
			}
			else
			{
				TypeGuidAttribute guidAttr = type.GetCustomAttributes(typeof(TypeGuidAttribute), inherit: true).OfType<TypeGuidAttribute>().FirstOrDefault();
				if (guidAttr != null)
				{
					FullName = guidAttr.Guid.ToString("B");
					// The "N" format has 32 hex digits without hyphens; only the first 8 are kept,
					// and GetTypeInfo resolves any clash between them.
					ProposedShortName = guidAttr.Guid.ToString("N").Substring(0, 8);
					StorageVersionAttribute = type.GetCustomAttributes(typeof(StorageVersionAttribute), inherit: true).OfType<StorageVersionAttribute>().FirstOrDefault();
					Converter = Utils.GetStringConverter(type);
				}
				else
				{
					FullName = type.AssemblyQualifiedName;
					ProposedShortName = type.Name;
					Converter = Utils.GetStringConverter(type);
					StorageVersionAttribute = null;
					if (Converter == null)
					{
						throw new ObjectNotSerializableException(type);
					}
				}
			}
		}
	}

	/// <summary>
	/// Per-writer copy of the global data carrying the unique short name chosen by GetTypeInfo.
	/// </summary>
	class SerializeTypeInfo
	{
		public string ShortName { get; }

		public string FullName { get; }

		public TypeConverter Converter { get; }

		public StorageVersionAttribute StorageVersionAttribute { get; }

		public SerializeTypeInfo(string shortName, GlobalSerializeTypeInfo globalInfo)
		{
			this.ShortName = shortName;
			this.FullName = globalInfo.FullName;
			this.Converter = globalInfo.Converter;
			this.StorageVersionAttribute = globalInfo.StorageVersionAttribute;
		}
	}
}
