/*
 * Holds the shared section names and a helper that returns a type's converter only when it can
 * convert both from and to string.
 */
using System;
using System.ComponentModel;

namespace ELREVIA.Git.GitJsonArchive
{
	internal static class Utils
	{
		internal const string Graph = nameof(Graph);
		internal const string TypeInfos = nameof(TypeInfos);
#pragma warning disable 612 // obsolete warning
		public static TypeConverter GetStringConverter(Type type)
		{
			TypeConverter converter = TypeDescriptor.GetConverter(type);
			// Null means one direction is missing, so callers must check before use.
			if (converter.CanConvertFrom(typeof(string)) && converter.CanConvertTo(typeof(string)))
			{
				return converter;
			}
			return null;
		}
#pragma warning restore 612
	}
}
