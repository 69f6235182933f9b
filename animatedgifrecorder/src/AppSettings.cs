using System;
using System.IO;
using System.Drawing;
using System.Text;
using System.Reflection;
using System.Configuration;

namespace animatedgifrecorder
{
	/// <summary>
	/// The recorder's settings. This is a static class.
	/// The values are kept in the recorder's own config file in the user's application data folder.
	/// </summary>
	public static class AppSettings
	{
		/// <summary>
		/// Returns the product name (from the AssemblyInfo.cs)
		/// </summary>
		public static string AppProduct
		{
			get
			{
				try
				{
					object[] attributes = typeof(AppSettings).Assembly.GetCustomAttributes(typeof(AssemblyProductAttribute), false);
					return ((AssemblyProductAttribute)attributes[0]).Product;
				}
				catch { }
				return "Animated Gif Recorder";
			}
		}

		/// <summary>
		/// Returns the exe application path
		/// </summary>
		public static string AppPath
		{
			get
			{
				return Path.GetDirectoryName(typeof(AppSettings).Assembly.Location);
			}
		}

		/// <summary>
		/// Returns a Path to save the application settings and data
		/// </summary>
		public static string AppDataFolder
		{
			get
			{
				string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppProduct);
				if (!Directory.Exists(_folder))
				{
					Directory.CreateDirectory(_folder);
				}
				return _folder;
			}
		}

		/// <summary>
		/// Returns the full path to the app configuration file
		/// </summary>
		public static string ConfigFile
		{
			get
			{
				return Path.Combine(AppDataFolder, AppProduct + ".config");
			}
		}

		/// <summary>
		/// The colour of the pixels that did not change since the previous frame; the GIF shows them
		/// as transparent. Made with FromArgb, so it equals the ARGB palette entries.
		/// </summary>
		public static Color TransparentColor
		{
			get { return Color.FromArgb(255, 1, 254); }
		}

		/// <summary>
		/// Folder last used by the save dialog
		/// </summary>
		public static string AnimatedGifLastUsedFolder
		{
			get { return GetString("AnimatedGifLastUsedFolder", @""); }
			set { SaveSettings("AnimatedGifLastUsedFolder", value); }
		}

		/// <summary>
		/// The last recorded area (without the frame's border), saved when a recording starts.
		/// Empty when nothing was recorded yet.
		/// </summary>
		public static Rectangle LastUsedArea
		{
			get
			{
				string[] parts = GetString("LastUsedArea", @"").Split(',');
				int x, y, width, height;
				if (parts.Length == 4 && int.TryParse(parts[0], out x) && int.TryParse(parts[1], out y) &&
					int.TryParse(parts[2], out width) && int.TryParse(parts[3], out height))
				{
					return new Rectangle(x, y, width, height);
				}
				return Rectangle.Empty;
			}
			set { SaveSettings("LastUsedArea", value.X + "," + value.Y + "," + value.Width + "," + value.Height); }
		}

		/// <summary>
		/// Address of the purchase page
		/// </summary>
		public static string BuyURL
		{
			get { return GetString("BuyURL", @"https://www.example.com/buy"); }
		}

		/// <summary>
		/// Returns the path of a shell special folder
		/// </summary>
		public static string GetSpecialFolder(NativeMethods.SpecialFolderCSIDL csidl)
		{
			return Environment.GetFolderPath((Environment.SpecialFolder)csidl);
		}

		/// <summary>
		/// Returns the configuration of the app (creates the config file if it does not exist)
		/// </summary>
		public static Configuration Config()
		{
			CreateConfigIfNotExists();
			var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = ConfigFile };
			return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
		}

		/// <summary>
		/// Create an empty config file
		/// </summary>
		private static void CreateConfigIfNotExists()
		{
			if (!File.Exists(ConfigFile))
			{
				using (StreamWriter w = new StreamWriter(ConfigFile, false, Encoding.UTF8))
				{
					w.Write("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<configuration>\r\n  <appSettings>\r\n  </appSettings>\r\n</configuration>\r\n");
					w.Flush();
				}
			}
		}

		/// <summary>
		/// Get config settings as string
		/// If not found returns DefaultValue
		/// </summary>
		internal static string GetString(string key, string DefaultValue = @"")
		{
			try
			{
				Configuration config = Config();
				string value = config.AppSettings.Settings[key].Value;
				return value ?? DefaultValue;
			}
			catch
			{
				return DefaultValue;
			}
		}

		/// <summary>
		/// Save a config element
		/// </summary>
		internal static void SaveSettings(String SettingName, String SettingValue)
		{
			Configuration config = Config();

			KeyValueConfigurationElement key = config.AppSettings.Settings[SettingName];

			if (key == null)
				config.AppSettings.Settings.Add(SettingName, SettingValue);
			else
				key.Value = SettingValue;

			config.Save();
		}
	}
}
