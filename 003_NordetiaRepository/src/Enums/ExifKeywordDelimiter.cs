/*
 * Defines the keyword delimiters as a closed set of instances. Each instance carries an ordinal, a
 * localized display name from the resources and the literal separator text. Lookups by ordinal or
 * by separator go through dictionaries built from All. An unknown ordinal, an unknown string or a
 * null string falls back to Default, which is Semicolon. Implicit conversions turn an int or a
 * string into an instance, and an instance back into its separator text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Nordetia.Repository.Enums
{
	public sealed class ExifKeywordDelimiter
	{
		public readonly static ExifKeywordDelimiter Comma = new ExifKeywordDelimiter(1, Properties.Resources.Enum_ExifKeywordDelimiter_Comma, ",");
		public readonly static ExifKeywordDelimiter Semicolon = new ExifKeywordDelimiter(2, Properties.Resources.Enum_ExifKeywordDelimiter_Semicolon, ";");

		/// <summary>
		/// Static fields initialize in declaration order, so Comma and Semicolon must stay above
		/// Default, all and the dictionaries, or those would capture nulls.
		/// </summary>
		public readonly static ExifKeywordDelimiter Default = Semicolon;
		private readonly static List<ExifKeywordDelimiter> all = new List<ExifKeywordDelimiter> { Comma, Semicolon };

		public readonly static ReadOnlyCollection<ExifKeywordDelimiter> All = all.AsReadOnly();
		/// <summary>
		/// ToDictionary throws on a duplicate key, so every ordinal and every separator must be
		/// unique or the type initializer fails.
		/// </summary>
		private readonly static Dictionary<int, ExifKeywordDelimiter> byOrdinal = All.ToDictionary(o => o.Ordinal);
		private readonly static Dictionary<string, ExifKeywordDelimiter> byValue = All.ToDictionary(o => o.Value);

		public int Ordinal { get; }
		public string Name { get; }
		public string Value { get; }

		private ExifKeywordDelimiter(int ordinal, string name, string value)
		{
			Ordinal = ordinal;
			Name = name;
			Value = value;
		}

		public override string ToString() => Name;
		public override int GetHashCode() => Ordinal;
		public override bool Equals(object obj) => (obj as ExifKeywordDelimiter)?.Ordinal == Ordinal;
		public static implicit operator ExifKeywordDelimiter(int ordinal) => GetByOrdinal(ordinal);
		public static implicit operator ExifKeywordDelimiter(string value) => GetByValue(value);
		public static implicit operator string(ExifKeywordDelimiter delimeter) => delimeter.Value;

		public static ExifKeywordDelimiter GetByOrdinal(int ordinal) => byOrdinal.ContainsKey(ordinal) ? byOrdinal[ordinal] : Default;
		/// <summary>
		/// Example: GetByValue("|") and GetByValue(null) both return Semicolon.
		/// </summary>
		public static ExifKeywordDelimiter GetByValue(string value) => value != null && byValue.ContainsKey(value) ? byValue[value] : Default;
	}
}
