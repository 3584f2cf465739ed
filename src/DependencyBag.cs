using _3S.ElreVia.Core.ComponentModel;
using _3S.ElreVia.Core.Objects;
using _3S.ElreVia.Git.GitIntegration;

namespace ELREVIA.Git.GitJsonArchive
{
	/// <summary>
	/// Container class for unresolved dependencies which are injected via 
	/// dependency injection manager.
	/// </summary>
	class DependencyBag : IDependencyInjectable
	{
		/// <summary>
		/// <see cref="IAnyTypeInformation"/> service
		/// </summary>
		[InjectAnyTypeInformation]
		public IAnyTypeInformation AnyTypeInformation { get; private set; }

		/// <summary>
		/// Provider for any instance of <see cref="IArchivable"/>
		/// </summary>
		[InjectAnyInstance]
		public IAnyInstanceProvider<IArchivable> AnyArchivableProvider { get; private set; }

		/// <summary>
		/// Provider for the feature decisions
		/// </summary>
		[InjectSingleInstance(Optional = false, Shared = true)]
		public ISharedSingleInstanceProvider<IFeatureDecisions2> FeatureDecisionsProvider { get; private set; }

		/// <summary>
		/// Constructor
		/// </summary>
		public DependencyBag()
		{
			// Dependencies are injected here, so the bag is usable right after construction and
			// the properties are populated only through injection, never by callers.
			ComponentModel.Singleton.InjectDependencies(this, GetType());
		}

		/// <summary>
		/// Called by dependency injection manager after the dependencies are declared resolved.
		/// </summary>
		public void InjectionComplete()
		{
		}
	}
}
