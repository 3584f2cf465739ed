// Stands in for the host application's Git integration settings (_3S.ElreVia.Git.GitIntegration):
// a plain replacement written from what the plug-in calls, not the host itself.
namespace _3S.ElreVia.Git.GitIntegration
{
	/// <summary>
	/// The host's decisions on how Git storage behaves.
	/// </summary>
	public interface IFeatureDecisions2
	{
		/// <summary>
		/// Whether stored files are indented.
		/// </summary>
		bool StorageWithIndentation { get; }
	}

	/// <summary>
	/// The host's feature decisions.
	/// </summary>
	public class FeatureDecisions : IFeatureDecisions2
	{
		public bool StorageWithIndentation => true;
	}
}
