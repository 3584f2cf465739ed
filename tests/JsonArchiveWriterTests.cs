/*
 * Checks the writer end to end. It covers the root layout of Payload followed by FormatVersion,
 * who owns a file or stream after saving, the order of several saved objects, refusal of types
 * whose storage versions miss the profile's target, and indentation following the host decision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using _3S.ElreVia.Core.Components;
using _3S.ElreVia.Core.Objects;
using _3S.ElreVia.Git.GitIntegration;
using ELREVIA.Git.GitJsonArchive.CustomExceptions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELREVIA.Git.GitJsonArchive.Tests
{
	public class JsonArchiveWriterTests
	{
		[Fact]
		public void SaveToFile_WritesPayloadThenFormatVersion_AndClosesTheFile()
		{
			string fileName = Path.GetTempFileName();
			// Saving before Initialize is refused.
			Assert.Throws<InvalidOperationException>(() => new JsonArchiveWriter().Save(new Plain()));

			JsonArchiveWriter writer = new JsonArchiveWriter();
			writer.Initialize(fileName, Encoding.UTF8);
			writer.Save(new Plain());

			// Opening with FileShare.None succeeds only if the writer has released the file;
			// otherwise this throws and the test fails.
			using (File.Open(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
			{
			}
			JObject root = JObject.Parse(File.ReadAllText(fileName));
			// The temp file is deleted before any assertion can end the test early.
			File.Delete(fileName);
			Assert.Equal(new[] { JsonObjectKeys.PAYLOAD_KEY, JsonObjectKeys.FORMAT_VERSION_KEY }, root.Properties().Select(p => p.Name));
			Assert.Equal(new[] { "Graph", "TypeInfos" }, ((JObject)root[JsonObjectKeys.PAYLOAD_KEY]).Properties().Select(p => p.Name));
			Assert.Equal("a1000001", (string)root[JsonObjectKeys.PAYLOAD_KEY]["Graph"]["@Type"]);
			// Matches FormatVersionService.ActiveVersion, which is 1.0.
			Assert.Equal("1.0", (string)root[JsonObjectKeys.FORMAT_VERSION_KEY]);
		}

		[Fact]
		public void SaveToStream_LeavesTheStreamOpen()
		{
			// A null stream is rejected at Initialize, not later at Save.
			Assert.Throws<ArgumentNullException>(() => new JsonArchiveWriter().Initialize((Stream)null, Encoding.UTF8));

			MemoryStream stream = new MemoryStream();
			JsonArchiveWriter writer = new JsonArchiveWriter();
			writer.Initialize(stream, Encoding.UTF8);
			writer.Save(new Plain());

			// A disposed MemoryStream reports CanWrite false, so this proves the writer leaves a
			// caller's stream open.
			Assert.True(stream.CanWrite);
			Assert.Contains("\"TypeInfos\"", Encoding.UTF8.GetString(stream.ToArray()));
		}

		[Fact]
		public void SaveSeveral_WritesEachObjectInDictionaryOrder()
		{
			// A null profile is accepted here because Plain and Ranged are checked without one in
			// this path.
			JObject root = TestHost.Save(writer => writer.Save(new Dictionary<string, IArchivable> { { "b", new Plain() }, { "a", new Ranged() } }, null));

			JObject payload = (JObject)root[JsonObjectKeys.PAYLOAD_KEY];
			// Keys keep insertion order b, a and are not sorted; each key holds its own Graph and
			// TypeInfos pair.
			Assert.Equal(new[] { "b", "a" }, payload.Properties().Select(p => p.Name));
			Assert.Equal("a1000002", (string)payload["a"]["Graph"]["@Type"]);
			Assert.NotNull(payload["a"]["TypeInfos"]);
			Assert.Equal("1.0", (string)root[JsonObjectKeys.FORMAT_VERSION_KEY]);
			// An empty dictionary is refused with ArgumentNullException.
			Assert.Throws<ArgumentNullException>(() => TestHost.Save(writer => writer.Save(new Dictionary<string, IArchivable>(), null)));
		}

		[Fact]
		public void SaveSeveral_ChecksStorageVersionsAgainstTheProfile()
		{
			// This assembly is version 1.5 and Ranged may be stored in 1.x and 3.x.
			Assert.NotNull(SaveRanged(new VersionConstraint()));
			// 3.2 lies in Ranged's 3.x range, so saving succeeds.
			Assert.NotNull(SaveRanged(new ExactVersionConstraint(new Version(3, 2, 0, 0))));
			// 2.0 lies outside both ranges, so the object is refused.
			Assert.Throws<ObjectNotSerializableException>(() => SaveRanged(new ExactVersionConstraint(new Version(2, 0, 0, 0))));
			// A profile without an entry for the plug-in leaves no target version, and Ranged is
			// refused.
			Assert.Throws<ObjectNotSerializableException>(() => TestHost.Save(writer => writer.Save(new Dictionary<string, IArchivable> { { "r", new Ranged() } }, new Profile(new Dictionary<Guid, VersionConstraint>()))));
		}

		private static JObject SaveRanged(VersionConstraint constraint)
		{
			Profile profile = new Profile(new Dictionary<Guid, VersionConstraint> { { TestHost.PlugInGuid, constraint } });
			return TestHost.Save(writer => writer.Save(new Dictionary<string, IArchivable> { { "r", new Ranged() } }, profile));
		}

		[Fact]
		public void Indentation_FollowsTheHostAndShapesTheOutput()
		{
			// The default comes from the host's FeatureDecisions.
			Assert.Equal(new FeatureDecisions().StorageWithIndentation, new JsonArchiveWriter().Indentation);

			Assert.Contains("\n", TestHost.SaveText(writer => writer.Save(new Plain()), true));
			// Without indentation the whole file is one line.
			Assert.DoesNotContain("\n", TestHost.SaveText(writer => writer.Save(new Plain()), false));
		}
	}
}
