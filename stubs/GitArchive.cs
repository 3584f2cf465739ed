// Stands in for the host application's Git archive API (ELREVIA.Git.GitArchive): a plain
// replacement written from what the plug-in calls, not the host itself.
using System.Collections.Generic;
using _3S.ElreVia.Core.Components;
using _3S.ElreVia.Core.Objects;

namespace ELREVIA.Git.GitArchive
{
	/// <summary>
	/// A writer that saves several objects under one root.
	/// </summary>
	public interface IMultipleObjectArchiveWriter : IArchiveWriter
	{
		void Save(IDictionary<string, IArchivable> objects, Profile profile);
	}

	/// <summary>
	/// A writer that can indent its output.
	/// </summary>
	public interface IArchiveWriterWithIndentationSupport : IArchiveWriter
	{
		bool Indentation { get; set; }
	}
}
