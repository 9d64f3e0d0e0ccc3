using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace INIParser
{
	public partial class ConfigFileReader
	{
		// Private internal class variables
		private static readonly UTF8Encoding UTF8 = new UTF8Encoding(false);
		private static readonly Regex keyValuePattern = LineRegex();
		internal Dictionary<string, Dictionary<string, int>> lineNumbersBySectionKey = new(); // Used for more descriptive error messages on non-strict configurations.
		// Public class variables
		public Dictionary<string, Section> Sections = new();
		/// Looks for any sections in the form [Section.Subsection] and registers them.
		public Dictionary<string, List<Section>> Subsections = new();
		public string FileName = "<unknown>";
		private readonly List<string> OrderedSections = new();
		/// Holds the keys that stand before the first section header.
		public const string DefaultSectionName = "__DEFAULT__";

		// Initializing by filename or raw data
		public ConfigFileReader(string fileNameOrData, bool strict = true)
		{
			if (File.Exists(fileNameOrData))
			{
				this.FileName = fileNameOrData;
				var iniData = File.ReadAllText(fileNameOrData, UTF8);
				this.ParseINIContents(iniData, strict: strict);
			}
			else if (fileNameOrData.Contains('\n'))
				this.ParseINIContents(fileNameOrData, strict: strict);
			else
				throw new FileNotFoundException($"{fileNameOrData} not found");
		}

		// Initializing through a writer
		public ConfigFileReader(ConfigFileWriter w, bool strict = true) =>
			this.ParseINIContents(w.WriteConfiguration(), strict: strict);


		/// Reads a .ini file.
		/// Set strict to false to allow duplicate keys in the same section. Strict is on by default as it produces ambiguous configuration files.
		/// When strict is off and there are duplicate keys in the same section, the last value seen for that key will be chosen.
		private void ParseINIContents(string contents, string defaultSectionName = DefaultSectionName, bool strict = false)
		{
			var curSection = defaultSectionName;
			Sections.Add(curSection, new(this, curSection, 1));
			var keyLineNumbers = lineNumbersBySectionKey[curSection] = new();

			var lines = contents.ReplaceLineEndings("\n").Split('\n');
			for (int idx = 0; idx < lines.Length; idx++)
			{
				var rawLine = lines[idx].Trim();
				if (string.IsNullOrWhiteSpace(rawLine) || rawLine.StartsWith(';') || rawLine.StartsWith('#'))
					continue;
				if (rawLine.StartsWith('['))
				{
					var rbrace = rawLine.IndexOf(']');
					if (rbrace == -1)
						throw new Exception($"{FileName}::{idx + 1}: invalid section declaration \"{rawLine}\".");
					var newSection = rawLine[1..rbrace];
					if (Sections.TryGetValue(newSection, out var existingSection))
						throw new Exception($"{FileName}::{idx + 1}: duplicate section [{newSection}]; first instance on line {existingSection?.LineNo}.");

					var section = new Section(this, newSection, idx + 1);
					Sections.Add(newSection, section);
					OrderedSections.Add(newSection);
					keyLineNumbers = lineNumbersBySectionKey[newSection] = new();

					curSection = newSection;
					var lastDot = newSection.LastIndexOf('.');
					if (lastDot != -1)
					{
						var subSect = newSection[..lastDot];
						if (!Subsections.ContainsKey(subSect))
							Subsections.Add(subSect, new());
						Subsections[subSect[..lastDot]].Add(section);
					}
				}
				else if (rawLine.Contains('='))
				{
					var match = keyValuePattern.Match(rawLine);
					if (!match.Success)
						throw new Exception($"{FileName}::{idx + 1}: invalid key=value format.");
					var key = match.Groups[1].Value.Trim(); // No trailing or leading whitespace for the key
					var value = match.Groups[2].Value.Trim(); // No trailing or leading whitespace for the value either
					if (key.Contains(';'))
						throw new Exception($"{FileName}::{idx + 1}: key has forbidden ';' character ({key}).");
					if (strict && Sections[curSection].HasKey(key))
						throw new Exception($"{FileName}::{idx + 1}: duplicate key \"{key}\" in section [{curSection}]; first instance on line {lineNumbersBySectionKey[curSection][key]}. If this is intentional, use non-strict parsing.");
					keyLineNumbers[key] = idx + 1;
					Sections[curSection].AddKey(key, value, ignoreDuplicate: !strict);
				}
				else
					throw new Exception($"{FileName}::{idx + 1}: unknown or malformed line.");
			}
			// Remove the default section key if it was not used.
			if (lineNumbersBySectionKey[defaultSectionName].Count == 0)
			{
				Sections.Remove(defaultSectionName);
				lineNumbersBySectionKey.Remove(defaultSectionName);
			}
		}

		public bool HasSection(string secName) => !string.IsNullOrWhiteSpace(secName) && Sections.ContainsKey(secName.Trim());

		/// Alias for Sections[name] with exception handling in case the section is missing
		/// @undefined The section does not exist.
		public Section GetSection(string secName)
		{
			if (!HasSection(secName))
				throw new KeyNotFoundException($"[{secName.Trim()}] not present in {FileName}");
			return Sections[secName.Trim()];
		}

		/// Returns a list of the sections defined in the .ini file in the order they were defined.
		public List<Section> GetSections()
		{
			var vals = new List<Section>();
			foreach (var section in OrderedSections)
				vals.Add(Sections[section]);
			return vals;
		}

		/// Combines HasSection() and GetSection() in one method. Only initializes the section when possible.
		/// @returns Whether the given section exists or not.
		public bool TryGetSection(string secName, [NotNullWhen(true)] out Section? section)
		{
			section = null;
			if (!HasSection(secName))
				return false;
			section = Sections[secName.Trim()];
			return true;
		}

		/// Retrieves whether the given section has a subsection associated with it.
		public bool HasSubsections(string secName) => Subsections.TryGetValue(secName, out var list) && list.Count > 0;

		/// Retrieves a section's subsections, if present.
		/// @returns List of Sections that belong underneath the given section.
		public List<Section> GetSubsections(string secName)
		{
			if (!HasSubsections(secName))
				throw new KeyNotFoundException($"[{secName}] has no subsections.");
			return Subsections[secName];
		}

		/// Retrieves a section's subsections, if present.
		/// @returns true if this section had subsections.
		public bool TryGetSubsections(string secName, [NotNullWhen(true)] out List<Section>? subsections)
		{
			subsections = null;
			if (!HasSubsections(secName))
				return false;
			subsections = Subsections[secName];
			return true;
		}

		[GeneratedRegex("^(?'key'\\w*)\\s*=\\s*(?'value'[\\p{L}\\p{M}\\p{N}\\p{P}\\p{S}\\p{Zs}\\p{Cf}\\s]*)$")]
		private static partial Regex LineRegex();
	}
}
