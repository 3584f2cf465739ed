using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ELREVIA.Git.GitArchive;
using ELREVIA.Git.GitJsonArchive.Services;
using _3S.ElreVia.Core.Components;
using _3S.ElreVia.Core.Objects;
using _3S.ElreVia.Core;
using _3S.ElreVia.Utilities;
using Newtonsoft.Json;
using _3S.ElreVia.Git.GitIntegration;

namespace ELREVIA.Git.GitJsonArchive
{
    /// <summary>
    /// The type GUID identifies this writer independently of its CLR name, so a rename or move does
    /// not change how it is looked up.
    /// </summary>
    [TypeGuid("{9249F02B-B746-494B-8C72-B52B14BB8E80}")]
	public class JsonArchiveWriter : IMultipleObjectArchiveWriter, IArchiveWriterWithIndentationSupport
	{
		/// <summary>
		/// Stream to save data in
		/// </summary>
		private Stream _stream;

		/// <summary>
		/// Whether the stream was opened for the purpose of using it for the writer
		/// </summary>
		private bool _closeStream;

		/// <summary>
		/// Indentation flag is set to true during serialization if it should be used, false otherwise.
		/// Default value is equal to the StorageWithIndentation flag of the current platform's feature decisions. 
		/// </summary>
		public bool Indentation { get; set; } = APEnvironment.FeatureDecisions.StorageWithIndentation;

		/// <summary>
		/// Initializes this writer. Provides the file name and encoding.
		/// </summary>
		/// <param name="stFileName">The name of the file to save to.</param>
		/// <param name="encoding">The encoding to be used for saving. Ignored by the writer.</param>
		public void Initialize(string stFileName, Encoding encoding)
		{
			// The writer opened this stream itself, so it must also close it when Save finishes.
			_stream = AuthFile.Create(stFileName);
	
			// A later Save then lets the StreamWriter close the file instead of leaving it open.
			_closeStream = true;
		}

		/// <summary>
		/// Initializes this writer. Provides stream to be used for loading.
		/// </summary>
		/// <param name="stream">The stream to save the object to. Must be opened for writing and positioned at the offset where the writer should save the object.</param>
		/// <param name="encoding">The encoding to be used to read from the stream. Ignored by the writer.</param>
		public void Initialize(Stream stream, Encoding encoding)
		{
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}

			_stream = stream;
			// A caller-supplied stream stays open after Save; its owner disposes it.
			_closeStream = false;
		}

		/// <summary>
		/// Serializes a service into a stream or file. A service stores itself.
		/// </summary>
		/// <param name="obj"> Has to be an array or must support IArchivable2.</param>
		public void Save(IArchivable obj)
		{
			// Save cannot run before one of the Initialize overloads has set the stream.
			if (_stream == null)
			{
				throw new InvalidOperationException("The writer has not been initialized yet.");
			}

			// The StreamWriter is disposed at the end of Save, which flushes it; leaveOpen keeps a
			// caller-owned stream open and closes one the writer created.
			using (StreamWriter streamWriter = new StreamWriter(_stream, Encoding.UTF8, bufferSize: 1024 * 80, leaveOpen: !_closeStream))
			using (JsonTextWriter jsonWriter = new JsonTextWriter(streamWriter))
			{
				jsonWriter.Formatting = Indentation ? Formatting.Indented : Formatting.None;

				jsonWriter.WriteStartObject();
				{
					// A single object is written without version info, so the storage version
					// checks in ObjectWriter are skipped for it.
					WriteSingleObject(jsonWriter, JsonObjectKeys.PAYLOAD_KEY, obj, null);
					// The format version is written after the payload, as a sibling property of
					// the root object.
					AddVersionToObject(jsonWriter);
				}
				jsonWriter.WriteEndObject();
			}
		}


		/// <summary>
		/// Saves multiple objects under one root node.
		/// </summary>
		/// <param name="objects">A dictionary containing key-value-pairs for the list of objects to be saved.</param>
		/// <param name="profile">The profile the objects belong to</param>
		public void Save(IDictionary<string, IArchivable> objects, Profile profile)
		{
			if (_stream == null)
			{
				throw new InvalidOperationException("The writer has not been initialized yet.");
			}

			// An empty dictionary is rejected together with null, and both raise
			// ArgumentNullException.
			if (objects == null || objects.Count == 0)
			{
				throw new ArgumentNullException(nameof(objects));
			}

			// Without a profile the version info stays null, and objects are written without
			// target version checks.
			ArchiveVersionInfo versionInfo = profile != null ? new ArchiveVersionInfo(profile) : null;

			using (StreamWriter streamWriter = new StreamWriter(_stream, Encoding.UTF8, bufferSize: 1024 * 80, leaveOpen: !_closeStream))
			using (JsonTextWriter jsonWriter = new JsonTextWriter(streamWriter))
			{
				jsonWriter.Formatting = Indentation ? Formatting.Indented : Formatting.None;

				jsonWriter.WriteStartObject();
				{
					jsonWriter.WritePropertyName(JsonObjectKeys.PAYLOAD_KEY);

					jsonWriter.WriteStartObject();
					{
						// Objects are written in the dictionary's own enumeration order, and their
						// keys are not sorted here.
						foreach (KeyValuePair<string, IArchivable> kvp in objects)
						{
							WriteSingleObject(jsonWriter, kvp.Key, kvp.Value, versionInfo);
						}
					}
					jsonWriter.WriteEndObject();

					AddVersionToObject(jsonWriter);
				}
				jsonWriter.WriteEndObject();
			}
		}

		/// <summary>
		/// Adds the version number to given <see cref="JsonTextWriter"/> object.
		/// </summary>
		/// <param name="jsonWriter">The <see cref="JsonTextWriter"/> to add the version number to.</param>
		private void AddVersionToObject(JsonTextWriter jsonWriter)
		{
			jsonWriter.WritePropertyName(JsonObjectKeys.FORMAT_VERSION_KEY);
			jsonWriter.WriteValue(FormatVersionService.Singleton.ActiveVersion.ToString());
		}

		/// <summary>
		/// Writes a single object into the given <see cref="JsonTextWriter"/>.
		/// </summary>
		/// <param name="jsonWriter">The <see cref="JsonTextWriter"/> to write to.</param>
		/// <param name="stRoot">Optional key as root node for a single object.</param>
		/// <param name="obj">The object to write.</param>
		/// <param name="versionInfo">Archive version info.</param>
		private void WriteSingleObject(JsonTextWriter jsonWriter, string stRoot, IArchivable obj, ArchiveVersionInfo versionInfo)
		{
			// Each object gets its own ObjectWriter, so every payload entry carries a TypeInfos
			// table with only the types it uses.
			ObjectWriter objectWriter = new ObjectWriter(jsonWriter, null, versionInfo);

			// A null or empty root key writes no property name, which is valid only when the
			// object is the value of an array or of a property name already written.
			if (!string.IsNullOrEmpty(stRoot))
			{
				jsonWriter.WritePropertyName(stRoot);
			}

			jsonWriter.WriteStartObject();
			{
				jsonWriter.WritePropertyName(Utils.Graph);
				// The graph must be written before TypeInfos, because short names are assigned
				// while the graph is being walked.
				objectWriter.Write(null, obj, false, null, null);

				jsonWriter.WritePropertyName(Utils.TypeInfos);
				objectWriter.WriteTypeInfo();
			}
			jsonWriter.WriteEndObject();
		}
    }
}
