/*
 * Holds key/value pairs from a main build configuration file and an optional tweak file, where a
 * tweak entry overrides the main entry with the same key. GetContentFromFile and GetTweakFromFile
 * load the two dictionaries. Each string property reads the key equal to its own name through
 * Read. CheckValid sets Valid by checking that every public string property name is present in the
 * main content. ReadTable turns keys that start with a table name and an underscore into
 * "column=value" lines. As this is a struct, loading content or setting Valid changes only the
 * copy the call is made on.
 */
namespace Dormerio
{
	using Dormerio.Contracts;
	using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Reflection;

	/// <summary>
	/// This class wraps the functionality to read and build a main and an "optional" 
	/// tweak configuration file into a simple key-value dict, with type valid feedback.
	/// Currently does not feature parsing from arbitrary data containers, e.g. MSI tables.
	/// </summary>
	public partial struct BuildConfiguration : IRegAndVersion
	{
		/// <summary>
		/// Null until GetContentFromFile runs. ReadTable and CheckValid read it without a null
		/// check.
		/// </summary>
		private Dictionary<string, string> mainContent;

		private Dictionary<string, string> tweakContent;

		public BuildConfiguration()
		{
			this.mainContent = null;
			this.tweakContent = null;
			this.Valid = false;
		}

		public bool Valid { get; private set; }

		public string Name => this.Read(nameof(this.Name));

		public string Version => this.Read(nameof(this.Version));

		public string Tag => this.Read(nameof(this.Tag));

		public string Reg => this.Read(nameof(this.Reg));

		public string UpgradeOption => this.Read(nameof(this.UpgradeOption));

		public string IncludeSetupSchedTasks => this.Read(nameof(this.IncludeSetupSchedTasks));

		public string WibuVersion => this.Read(nameof(this.WibuVersion));

		/// <summary>
		/// A missing key returns 0, because Read then yields an empty string and int.TryParse sets
		/// result to 0 on failure. An unparsable value also returns 0.
		/// </summary>
		public int ForceUiCulture
		{
			get
			{
				string raw = this.Read(nameof(this.ForceUiCulture));
				var valid = int.TryParse(raw, out var result);
				return result;
			}
		}

		public Version FileVersion
		{
			get
			{
				var key = nameof(this.FileVersion);
				var raw = this.Read(key);
				// A missing key or a text that is not a version gives null. For example, "1.2.3"
				// parses, while "1" fails because Version.TryParse needs at least two components.
				var valid = System.Version.TryParse(raw, out var result);
				if (valid)
				{
					return result;
				}
				return null;
			}
		}

		/// <summary>
		/// Reads a bundled table from content.
		/// Lines are returned in MSI table format, to unify handling by custom actions.
		/// That is as "key=value" without quotes.
		/// Due to source code being a trivial construct (i.e. not a real table)
		/// there may be invalid lines in output, e.g. when optimized integer valud pairs are not matching.
		/// But since lines ar not used standalone, this does not matter.
		/// An alternative in contrast would be to "de-terseize" the array as a whole in this class.
		/// </summary>
		/// <param name="name">Table name.</param>
		/// <returns></returns>
		public string[] ReadTable(string name)
		{
			var prefix = name + "_";
			var prefixLength = prefix.Length;
			var lines = new List<string>();

			// Only keys present in the main content are emitted. A tweak cannot add a row, only
			// replace one.
			foreach (var key in this.mainContent.Keys)
			{
				if (key.StartsWith(prefix))
				{
					string rawValue;
					if (this.tweakContent != null && this.tweakContent.ContainsKey(key))
					{
						// A tweak value is taken as the whole line without prefixing the column
						// name. A tweak for key "T_A" therefore has to hold the text "A=..."
						// itself.
						rawValue = this.tweakContent[key];
						ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Reading tweak content for BuildConfiguration " + key + "=" + rawValue + ".", "#L#");
					}
					else
					{
						// For table "T", main key "T_A" with value "5" becomes the line "A=5".
						rawValue = key.Substring(prefixLength) + "=" + this.mainContent[key];
					}

					lines.Add(rawValue);
				}
			}

			return lines.ToArray();
		}

		/// <summary>
		/// Reads top level pairs from base file.
		/// If present it applies tweaks to those pairs.
		/// No tweaks are possible to the flat table access.
		/// For this tweaks are appended to result below, which is done by caller.
		/// </summary>
		/// <param name="key">Key.</param>
		/// <returns>String value.</returns>
		public string Read(string key)
		{
			// Tweaks take precedence over the main content. A key found in neither returns the
			// empty string after an error is logged.
			string result = string.Empty;
			if (this.tweakContent != null && this.tweakContent.ContainsKey(key))
			{
				result = this.tweakContent[key];
				ServiceProvider.ILoggingService.Log(LogLevel.Standard, "Reading tweak content for BuildConfiguration " + key + "=" + result + ".", "#L#");
			}
			else if (this.mainContent != null && this.mainContent.ContainsKey(key))
			{
				result = this.mainContent[key];
			}
			else
			{
				ServiceProvider.ILoggingService.Log(LogLevel.Error, "Can't read content for BuildConfiguration key.", "#L#");
			}

			return result;
		}

		/// <summary>
		/// Validates output values for missing values to detect incomplete built configurations.
		/// Sets flag which can be checked subsequently.
		/// </summary>
		public void CheckValid()
		{
			var content = this.mainContent;

			var runningResult = true;

			// String properties
			foreach (var info in this.GetType().GetProperties())
			{
				if (info.PropertyType == typeof(string))
				{
					if (!content.ContainsKey(info.Name))
					{
						runningResult = false;
					}
				}
			}

			// Every property is checked without stopping at the first gap, and the result replaces
			// any earlier Valid value.
			this.Valid = runningResult;
		}

		public void GetContentFromFile(TextReader tr)
		{
			// Replaces any earlier main content instead of merging with it.
			this.mainContent = DormerioServices.ReadKeyValueFile(tr);
		}

		public void GetTweakFromFile(TextReader tr)
		{
			this.tweakContent = DormerioServices.ReadKeyValueFile(tr);
		}
	}
}
