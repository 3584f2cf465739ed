/*
 * Tests how ArchiveVersionInfo derives versions from a Profile. The target version comes from the
 * profile's constraint for the test plug-in and is cached per instance. The current version comes
 * from the plug-in that owns the object's type.
 */
using System;
using System.Collections.Generic;
using _3S.ElreVia.Core.Components;
using Xunit;

namespace ELREVIA.Git.GitJsonArchive.Tests
{
	public class ArchiveVersionInfoTests
	{
		[Fact]
		public void TargetVersion_ComesFromTheConstraintOfTheObjectsPlugIn_AndIsCached()
		{
			Dictionary<Guid, VersionConstraint> constraints = new Dictionary<Guid, VersionConstraint> { { TestHost.PlugInGuid, new ExactVersionConstraint(new Version(3, 1)) } };
			ArchiveVersionInfo exact = new ArchiveVersionInfo(new Profile(constraints));
			Assert.Equal(new Version(3, 1), exact.GetTargetVersion(new Plain()));

			// The Profile holds this dictionary itself, so swapping the constraint is seen by new
			// ArchiveVersionInfo instances but not by one that has already answered.
			constraints[TestHost.PlugInGuid] = new VersionConstraint();
			Assert.Equal(new Version(3, 1), exact.GetTargetVersion(new Plain()));
			Assert.Equal(new Version(1, 5, 0, 0), new ArchiveVersionInfo(new Profile(constraints)).GetTargetVersion(new Plain()));
			Assert.Null(new ArchiveVersionInfo(new Profile(new Dictionary<Guid, VersionConstraint>())).GetTargetVersion(new Plain()));
		}

		[Fact]
		public void CurrentVersion_IsTheVersionOfTheOwningPlugIn()
		{
			ArchiveVersionInfo versionInfo = new ArchiveVersionInfo(new Profile(new Dictionary<Guid, VersionConstraint>()));

			Assert.Equal(new Version(1, 5, 0, 0), versionInfo.GetCurrentVersion(new Plain()));
			// Only Plain yields the plug-in version; the writer and a Bag both give null.
			Assert.Null(versionInfo.GetCurrentVersion(new JsonArchiveWriter()));
			Assert.Null(versionInfo.GetCurrentVersion(new Bag()));
		}
	}
}
