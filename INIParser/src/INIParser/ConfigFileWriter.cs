using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace INIParser
{
	/// Basic class to write out configuration files without having to muck around with StringBuilders all the time.
	/// One implementation might be to store a configuration in within the ConfigFileWriter, to update it with user-provided information.
	/// Also blows away comments and other bits of formatting for a clean output file at the cost of writing the existing file.
	public class ConfigFileWriter
	{
		private static readonly UTF8Encoding UTF8 = new UTF8Encoding(false);

		// Configuration is stored in this 2-tier dictionary.
		private readonly Dictionary<string, Dictionary<string, string>> sections = new();
		private readonly List<string> sectionOrder = new();
		private readonly Dictionary<string, List<string>> keyOrder = new();

		/// Used to generate an empty in-memory configuration file.
		public ConfigFileWriter() { }

		/// Creates a "working copy" of an existing configuration file.
		/// Using this allows changing a configuration file programmatically.
		public ConfigFileWriter(ConfigFileReader r)
		{
			// GetSections() leaves out the default section, which holds the keys before the first section header.
			var readSections = r.GetSections();
			if (r.Sections.TryGetValue(ConfigFileReader.DefaultSectionName, out var defaultSection))
				readSections.Insert(0, defaultSection);
			foreach (var section in readSections)
			{
				AddSection(section.SectionName);
				foreach (var key in section.GetKeys())
					AddKey(section.SectionName, key, section.GetRawValue(key));
			}
		}

		/// Writes the stored configuration file out to the provided filename.
		public void WriteConfiguration(string fileName)
		{
			var data = MakeConfigurationData();
			File.WriteAllText(fileName, data, UTF8);
		}

		/// Alternative method instead of writing the configuration to disk. Returns the configuration data directly.
		public string WriteConfiguration() => MakeConfigurationData();

		private string MakeConfigurationData()
		{
			var sb = new StringBuilder();
			foreach (string sectionName in sectionOrder)
			{
				if (sectionName != ConfigFileReader.DefaultSectionName) // its keys go before the first header, where the reader looks for them
					sb.AppendLine($"[{sectionName}]");
				foreach (string key in keyOrder[sectionName])
				{
					// Section keys with an empty value are output "key = " to ensure that the given key is reinterpreted as an empty string and not as "true", which is only the behavior for non-strict parsing.
					if (string.IsNullOrEmpty(sections[sectionName][key]))
						sb.AppendLine($"{key} = ");
					else
						sb.AppendLine($"{key} = {sections[sectionName][key].ReplaceLineEndings("\\n")}");
				}
				sb.AppendLine();
			}
			return sb.ToString();
		}

		/// Whether the .ini file's stored data has the given section.
		public bool HasSection(string sectionName)
			=> sections.ContainsKey(sectionName);

		/// Whether the .ini file's stored data has the given key.
		public bool HasKey(string sectionName, string key)
			=> sections.TryGetValue(sectionName, out var section) && section.ContainsKey(key);

		/// Adds a section to the .ini file's stored data.
		public void AddSection(string sectionName)
		{
			if (sections.ContainsKey(sectionName))
				throw new System.Exception($"Section \"{sectionName}\" is already present.");
			sections.Add(sectionName, new());
			sectionOrder.Add(sectionName);
			keyOrder.Add(sectionName, new());
		}

		/// Updates a section name and retains any pre-existing key/value pairs in that section.
		public void UpdateSection(string sectionName, string newSectionName)
		{
			if (!sections.TryGetValue(sectionName, out var existingData))
				throw new KeyNotFoundException($"Section \"{sectionName}\" is not present.");
			if (sections.ContainsKey(newSectionName))
				throw new System.Exception($"Section \"{newSectionName}\" is already present.");

			var oldOrder = keyOrder[sectionName];
			sections.Remove(sectionName);
			sectionOrder.Remove(sectionName);
			keyOrder.Remove(sectionName);
			sections.Add(newSectionName, existingData);
			sectionOrder.Add(newSectionName);
			keyOrder.Add(newSectionName, oldOrder);
		}

		/// Removes a section and every key within in the given section, from the .ini file's stored data.
		public void RemoveSection(string sectionName)
		{
			if (!sections.ContainsKey(sectionName))
				throw new KeyNotFoundException($"Section \"{sectionName}\" is not present.");
			sections.Remove(sectionName);
			sectionOrder.Remove(sectionName);
			keyOrder.Remove(sectionName);
		}

		/// Adds a key with the given string value to a section in the .ini file's stored data.
		public void AddKey(string sectionName, string keyName, string value)
		{
			if (!sections.TryGetValue(sectionName, out var section))
				throw new KeyNotFoundException($"Section \"{sectionName}\" is not present.");
			if (section.ContainsKey(keyName))
				throw new System.Exception($"Key \"{keyName}\" is already present in section \"{sectionName}\".");
			section.Add(keyName, value);
			keyOrder[sectionName].Add(keyName);
		}

		/// Updates a key's value in the given section.
		public void UpdateKey(string sectionName, string keyName, string value)
		{
			if (!sections.TryGetValue(sectionName, out var section))
				throw new KeyNotFoundException($"Section \"{sectionName}\" is not present.");
			if (!section.ContainsKey(keyName))
				throw new KeyNotFoundException($"Key \"{keyName}\" is not present in section \"{sectionName}\".");
			section[keyName] = value;
		}

		/// Removes the given key from a section, if it is present.
		public void RemoveKey(string sectionName, string keyName)
		{
			if (!sections.TryGetValue(sectionName, out var section))
				throw new KeyNotFoundException($"Section \"{sectionName}\" is not present.");
			if (!section.ContainsKey(keyName))
				throw new System.Exception($"Key \"{keyName}\" is not present in section \"{sectionName}\".");
			section.Remove(keyName);
			keyOrder[sectionName].Remove(keyName);
		}
	}
}
