/*
 * Checks how values land under the Graph's @Value for each kind of value. It covers names and
 * values that depend on the target version for IArchivable4, the generic collection modes of
 * IArchivable5 and how nested collections inherit them, dictionary ordering, and how TypeInfos
 * keys are named.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using _3S.ElreVia.Core.Components;
using _3S.ElreVia.Core.Objects;
using ELREVIA.Git.GitJsonArchive.CustomExceptions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELREVIA.Git.GitJsonArchive.Tests
{
	public class ObjectWriterTests
	{
		[Fact]
		public void Values_AreEncodedByKind()
		{
			Plain plain = new Plain();
			plain.Values["Null"] = null;
			plain.Values["Enum"] = Color.Green;
			plain.Values["Text"] = "x";
			plain.Values["Ints"] = new[] { 1, 2, 3 };
			plain.Values["Bools"] = new[] { true, false, true };
			plain.Values["Chars"] = "abc".ToCharArray();
			plain.Values["Texts"] = new[] { "y" };
			plain.Values["List"] = new ArrayList { 1 };
			// Timestamp is on the unstable-value list in InstableSerializableValueService, so it
			// is expected to be missing (930).
			plain.Values["Timestamp"] = 5;

			JToken value = TestHost.Graph(plain)["@Value"];

			Assert.Equal(JTokenType.Null, value["Null"].Type);
			// An enum becomes an object: its type as "Name:Enum" and its member name as the value.
			Assert.Equal("Color:Enum", (string)value["Enum"]["@Type"]);
			Assert.Equal("Green", (string)value["Enum"]["@Value"]);
			// Scalars are written as "(type)value" text.
			Assert.Equal("(string)x", (string)value["Text"]);
			Assert.Equal("[int]", (string)value["Ints"]["@Type"]);
			// A primitive array is written as one encoded string, while a string array keeps one
			// entry per element (926-927).
			Assert.Equal("AQAAAAIAAAADAAAA", (string)value["Ints"]["@Value"]);
			Assert.Equal("AQAB", (string)value["Bools"]["@Value"]);
			Assert.Equal("YQBiAGMA", (string)value["Chars"]["@Value"]);
			Assert.Equal("[string]", (string)value["Texts"]["@Type"]);
			Assert.Equal("(string)y", (string)value["Texts"]["@Value"][0]);
			Assert.Equal("ArrayList:IList", (string)value["List"]["@Type"]);
			Assert.Equal("(int)1", (string)value["List"]["@Value"][0]);
			Assert.Null(value["Timestamp"]);
			// BeforeSerialize runs once per save.
			Assert.Equal(1, plain.BeforeSerializeCalls);
		}

		[Fact]
		public void Archivable4_WritesVersionedNamesOnlyWithVersionInfo()
		{
			Versioned versioned = new Versioned();
			versioned.Values["Plain"] = 1;
			Profile profile = new Profile(new Dictionary<Guid, VersionConstraint> { { TestHost.PlugInGuid, new ExactVersionConstraint(new Version(1, 2)) } });

			JObject payload = (JObject)TestHost.Save(writer => writer.Save(new Dictionary<string, IArchivable> { { "v", versioned } }, profile))[JsonObjectKeys.PAYLOAD_KEY];

			// With a target version of 1.2, the versioned names apply and only Target is written,
			// holding the target version as a string.
			Assert.Equal("{\"Target\":\"(string)1.2\"}", payload["v"]["Graph"]["@Value"].ToString(Newtonsoft.Json.Formatting.None));
			// Without version info, the plain IArchivable names and values are used.
			Assert.Equal("{\"Plain\":\"(int)1\"}", TestHost.Graph(versioned)["@Value"].ToString(Newtonsoft.Json.Formatting.None));
			// Two serializations produced two BeforeSerialize calls.
			Assert.Equal(2, versioned.BeforeSerializeCalls);
		}

		/// <summary>
		/// For each mode, the type written for a List&lt;int&gt; and a
		/// Dictionary&lt;string,int&gt;; a null dictionary type means the mode cannot hold a
		/// dictionary.
		/// </summary>
		[Theory]
		[InlineData(GenericCollectionSerializationMode.Array, "[int]", null)]
		[InlineData(GenericCollectionSerializationMode.GenericList, "[]", "{}")]
		[InlineData(GenericCollectionSerializationMode.NonGenericList, "ArrayList:IList", "Hashtable:IDictionary")]
		[InlineData(GenericCollectionSerializationMode.GenericCollection, "List`1:IList", "Dictionary`2:IDictionary")]
		public void GenericCollections_OfAnArchivable5_FollowItsMode(GenericCollectionSerializationMode mode, string listType, string dictionaryType)
		{
			Versioned list = new Versioned { Mode = mode };
			list.Values["Value"] = new List<int> { 1 };
			Assert.Equal(listType, (string)TestHost.Graph(list)["@Value"]["Value"]["@Type"]);

			Versioned dictionary = new Versioned { Mode = mode };
			dictionary.Values["Value"] = new Dictionary<string, int> { { "k", 1 } };
			if (dictionaryType == null)
			{
				// Array mode has no dictionary form, so the dictionary is refused.
				Assert.Throws<ObjectNotSerializableException>(() => TestHost.Graph(dictionary));
			}
			else
			{
				Assert.Equal(dictionaryType, (string)TestHost.Graph(dictionary)["@Value"]["Value"]["@Type"]);
			}
		}

		[Fact]
		public void GenericCollections_NestedTakeTheOuterMode_AndNoModeThrows()
		{
			Versioned nested = new Versioned { Mode = GenericCollectionSerializationMode.GenericList };
			nested.Values["Value"] = new List<Dictionary<string, int>> { new Dictionary<string, int>() };
			// The inner dictionary is written as "{}", the GenericList form, and the mode is asked
			// for only once (977).
			Assert.Equal("{}", (string)TestHost.Graph(nested)["@Value"]["Value"]["@Value"][0]["@Type"]);
			Assert.Equal(1, nested.ModeRequests);

			Versioned none = new Versioned();
			none.Values["Value"] = new List<int>();
			// With no Mode set, the generic list cannot be written and is refused.
			Assert.Throws<ObjectNotSerializableException>(() => TestHost.Graph(none));
		}

		[Fact]
		public void Dictionaries_AreSortedByKey_AsObjectOrKeyValueArray()
		{
			Plain plain = new Plain();
			// Keys are inserted out of order to prove that sorting happens.
			plain.Values["Named"] = new Dictionary<string, int> { { "b", 2 }, { "a", 1 } };
			plain.Values["Numbered"] = new Dictionary<int, string> { { 2, "b" }, { 1, "a" } };

			JToken value = TestHost.Graph(plain)["@Value"];

			// String keys become properties of a JSON object, sorted a then b.
			Assert.Equal(new[] { "a", "b" }, ((JObject)value["Named"]["@Value"]).Properties().Select(p => p.Name));
			// Non-string keys become an array of @Key/@Value pairs sorted by key.
			Assert.Equal("[{\"@Key\":\"(int)1\",\"@Value\":\"(string)a\"},{\"@Key\":\"(int)2\",\"@Value\":\"(string)b\"}]", value["Numbered"]["@Value"].ToString(Newtonsoft.Json.Formatting.None));
		}

		[Fact]
		public void TypeInfos_AreSortedAndUnique_AndUnknownTypesAreRefused()
		{
			Plain plain = new Plain();
			plain.Values["Ints"] = new List<int>();
			plain.Values["Texts"] = new List<string>();

			JObject typeInfos = (JObject)TestHost.Save(writer => writer.Save(plain))[JsonObjectKeys.PAYLOAD_KEY]["TypeInfos"];

			// TypeInfos keys come out in this order, and the colliding second List`1 gets the
			// suffix "_1".
			Assert.Equal(new[] { "a1000001", "List`1", "List`1_1" }, typeInfos.Properties().Select(p => p.Name));
			// A GUID-tagged type is stored as its braced GUID; other types are stored by CLR full
			// name (1008).
			Assert.Equal("{a1000001-0000-0000-0000-000000000000}", (string)typeInfos["a1000001"]);
			Assert.Equal(typeof(List<string>).FullName, (string)typeInfos["List`1_1"]);

			plain.Values["Untagged"] = new Bag();
			// A value of an untagged type such as Bag is refused.
			Assert.Throws<ObjectNotSerializableException>(() => TestHost.Graph(plain));
		}
	}
}
