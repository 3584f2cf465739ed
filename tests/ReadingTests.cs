/*
 * Tests the reading side. TypeInfoCache turns TypeInfos entries written by the writer back into
 * types, caches failed lookups until reset, and throws only on request.
 * ThreadingUtils.CreateArchivable builds objects from type GUIDs, with an extra check when
 * thread-safe storage is required.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ELREVIA.Git.GitJsonArchive.Tests
{
	public class ReadingTests
	{
		[Fact]
		public void TypeInfoCache_ResolvesEachWrittenFullName()
		{
			Plain plain = new Plain();
			plain.Values["Enum"] = Color.Red;
			plain.Values["List"] = new List<Color>();

			JObject typeInfos = (JObject)TestHost.Save(writer => writer.Save(plain))[JsonObjectKeys.PAYLOAD_KEY]["TypeInfos"];

			// Each TypeInfos key and value is resolved with throwing enabled and compared with the
			// types that were written.
			IEnumerable<Type> types = typeInfos.Properties().Select(p => TypeInfoCache.Instance.GetTypeInfo(p.Name, (string)p.Value, true).Type);
			Assert.Equal(new[] { typeof(Plain), typeof(Color), typeof(List<Color>) }, types);
			Assert.Equal("Color", TypeInfoCache.Instance.GetTypeInfo("Color", typeInfos["Color"].ToString(), true).ShortName);
		}

		[Fact]
		public void TypeInfoCache_CachesAMiss_ThrowsOnlyOnRequest_AndIsReset()
		{
			const string missing = "{B0000000-0000-0000-0000-000000000000}";

			// With throwing off, an unresolvable GUID gives a null Type instead of an exception.
			Assert.Null(TypeInfoCache.Instance.GetTypeInfo("x", missing, false).Type);
			FormatException first = Assert.Throws<FormatException>(() => TypeInfoCache.Instance.GetTypeInfo("x", missing, true));
			// The same inner exception on the second call shows that the miss was cached rather
			// than looked up again.
			Assert.Same(first.InnerException, Assert.Throws<FormatException>(() => TypeInfoCache.Instance.GetTypeInfo("x", missing, true)).InnerException);

			TypeInfoCache.Instance.ResetGlobalTypeInfoCache();
			// After the reset a fresh lookup fails again, giving a new inner exception.
			Assert.NotSame(first.InnerException, Assert.Throws<FormatException>(() => TypeInfoCache.Instance.GetTypeInfo("x", missing, true)).InnerException);
		}

		[Fact]
		public void CreateArchivable_CreatesTheTypeOfTheGuid_OrNull()
		{
			Assert.IsType<Plain>(ThreadingUtils.CreateArchivable(new Guid("{A1000001-0000-0000-0000-000000000000}"), false));
			// An unknown GUID gives null rather than an exception.
			Assert.Null(ThreadingUtils.CreateArchivable(new Guid("{B0000000-0000-0000-0000-000000000001}"), false));
		}

		[Fact]
		public void CreateArchivable_WithThreadSafeStorage_RefusesOnlyUnmarkedTypesWithHooks()
		{
			Assert.IsType<Plain>(ThreadingUtils.CreateArchivable(new Guid("{A1000001-0000-0000-0000-000000000000}"), true));
			// SafeHooked is accepted as a marked type.
			Assert.IsType<SafeHooked>(ThreadingUtils.CreateArchivable(new Guid("{A1000004-0000-0000-0000-000000000000}"), true));
			Guid hooked = new Guid("{A1000003-0000-0000-0000-000000000000}");
			// The unmarked hooked type is refused, and the second call shows the refusal holds on
			// repeat.
			Assert.Throws<InvalidOperationException>(() => ThreadingUtils.CreateArchivable(hooked, true));
			Assert.Throws<InvalidOperationException>(() => ThreadingUtils.CreateArchivable(hooked, true));
		}
	}
}
