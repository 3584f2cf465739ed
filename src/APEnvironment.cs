using System;
using _3S.ElreVia.Core.Components;
using _3S.ElreVia.Core.Objects;
using _3S.ElreVia.Git.GitIntegration;

namespace ELREVIA.Git.GitJsonArchive
{
	/// <summary>
	/// Static access to the host's services, all served through one <see cref="DependencyBag"/>.
	/// </summary>
	internal static class APEnvironment
	{
		private static readonly Lazy<DependencyBag> s_dependencyBag = new Lazy<DependencyBag>(() => new DependencyBag());

		/// <summary>
		/// The host's feature decisions.
		/// </summary>
		public static IFeatureDecisions2 FeatureDecisions => s_dependencyBag.Value.FeatureDecisionsProvider.Value;

		/// <summary>
		/// The information on the type of the GUID, or null when the host knows no such type.
		/// </summary>
		public static TypeInformation TryGetTypeInformation(Guid typeGuid)
		{
			return s_dependencyBag.Value.AnyTypeInformation.TryGetTypeInformation(typeGuid);
		}

		/// <summary>
		/// The type of the GUID, or null when the host knows no such type.
		/// </summary>
		public static Type TryGetType(Guid typeGuid)
		{
			return TryGetTypeInformation(typeGuid)?.Type;
		}

		/// <summary>
		/// Creates a new instance of the type of the GUID.
		/// </summary>
		public static IArchivable CreateArchivable(Guid typeGuid)
		{
			return s_dependencyBag.Value.AnyArchivableProvider.CreateInstance(typeGuid);
		}
	}
}
