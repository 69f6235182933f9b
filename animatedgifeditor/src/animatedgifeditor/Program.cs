using System;
using System.IO;
using System.Drawing;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Configuration;
namespace animatedgifeditor
{

	/// <summary>
	/// The application settings. This is a static class.
	/// Here you must initialize the settings you want to be saved
	/// or specify some special settings like the app Registry path
	/// </summary>
	internal static class AppSettings
	{
        public const string TEMPLATES_FOLDER = "templates";
        /// <summary>
        /// Returns the current version of the app
        /// </summary>
        public static string AppProductVersion
        {
            get
            {
                var assembly = Assembly.GetExecutingAssembly();
                var fvi = FileVersionInfo.GetVersionInfo(assembly.Location);
                return fvi.ProductVersion;
            }
        }

        /// <summary>
        /// Returns the product name (from the AssemblyInfo.cs)
        /// </summary>
        public static string AppProduct
        {
            get
            {
                try
                {
                    // With no product attribute, attributes[0] throws and the fixed name below is
                    // used.
                    object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                    return ((AssemblyProductAttribute)attributes[0]).Product;
                }
                catch { }
                return "Animated Gif Editor";
            }
        }

        /// <summary>
        /// Returns the app title (from the AssemblyInfo.cs)
        /// </summary>
        public static string AppTitle
        {
            get
            {
                try
                {
                    object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                    return ((AssemblyTitleAttribute)attributes[0]).Title;
                }
                catch { }
                return "Animated Gif Editor";
            }
        }

        /// <summary>
        /// Returns the root Registry path
        /// </summary>
        public static string RegistryPath
        {
            // The product name is part of the key path, so a changed AssemblyProduct gives a
            // different registry location.
            get { return @"Software\Help Generator\" + AppProduct + @"\"; }
        }

        /// <summary>
        /// Returns the exe application path
        /// </summary>
        public static string AppPath
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Returns the exe file name (with the .exe)
        /// </summary>
        public static string AppFileName
        {
            get
            {
                return Path.GetFileName(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Returns the process name of the current exe (running)
        /// </summary>
        public static string AppProcessName
        {
            get
            {
                return Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().Location);
            }
        }

        /// <summary>
        /// Returns a Path to save the application settings and data
        /// </summary>
        public static string AppDataFolder
        {
            get
            {
                // This getter creates the folder whenever it is missing, so reading the path has a
                // side effect.
                string _folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppProduct);
                if (!Directory.Exists(_folder))
                {
                    Directory.CreateDirectory(_folder);
                }
                return _folder;
            }
        }

        /// <summary>
        /// Returns the full path to save the application templates
        /// </summary>
        public static string AppDataTemplatesFolder
        {
            get
            {
                return Path.Combine(AppDataFolder, TEMPLATES_FOLDER);
            }
        }

        /// <summary>
        /// Returns the full path to save the application predefined templates
        /// </summary>
        public static string AppTemplatesFolder
        {
            get
            {
                return Path.Combine(AppPath, TEMPLATES_FOLDER);
            }
        }

        private static string _configFile = null;
        /// <summary>
        /// Returns the full path to the app configuration file
        /// </summary>
        public static string ConfigFile
        {
            get
            {
                if (_configFile == null)
                {
                    // The path is computed once and cached. Computing it also creates
                    // AppDataFolder.
                    _configFile = Path.Combine(AppDataFolder, AppProduct + ".config");
                }
                return _configFile;
            }
        }
        /// <summary>
        /// Global color table of the generated animated Gif
        /// </summary>
        public static bool GlobalColorTable
        {
            get { return GetBoolean("GlobalColorTable", false); }
            set
            {
                // Stored as "1"/"0", which GetBoolean reads back as true/false.
                string _val = (value ? @"1" : @"0");
                SaveSettings("GlobalColorTable", _val);
            }
        }
        /// <summary>
        /// Folder last used by open or save dialog
        /// </summary>
        public static string AnimatedGifLastUsedFolder
        {
            get { return GetString("AnimatedGifLastUsedFolder", @""); }
            set { SaveSettings("AnimatedGifLastUsedFolder", value); }
        }
        private static string[] _templates = new[] { "animated_gif_start_stop.htm", "animated_gif_start_stop_with_audio_html5.htm" };
        /// <summary>
        /// Returns the predefined available templates
        /// </summary>
        public static string[] Templates
        {
            get
            {
                return _templates;
            }
        }
        public static string AppTempFolder
        {
            get
            {
                // The temp subfolder is named after the executable without its extension and is
                // created on demand.
                string _temp = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(AppFileName));
                if (!Directory.Exists(_temp))
                {
                    Directory.CreateDirectory(_temp);
                }
                return _temp;
            }
        }

        public static string CssTemplate
        {
            get
            {
                // A user copy in the per-user templates folder takes precedence over the shipped
                // one. Returns an empty string when neither exists.
                string _file_path = Path.Combine(AppDataTemplatesFolder, "subtitles.css");
                if (!File.Exists(_file_path))
                {
                    _file_path = Path.Combine(AppTemplatesFolder, "subtitles.css");
                }
                if (!File.Exists(_file_path))
                {
                    _file_path = string.Empty;
                }
                return _file_path;
            }
        }

        /// <summary>
        /// Returns the configuration of the app (try to create the config file if not exists)
        /// </summary>
        /// <returns></returns>
        public static Configuration Config()
        {

            //restore if file does not exsit
            CreateConfigIfNotExists();
            // Every call reopens the file from disk, so each read or save pays for a full load.
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = ConfigFile };
            return ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Create an empty config file with the defaults
        /// </summary>
        private static void CreateConfigIfNotExists()
        {
            if (!Directory.Exists(AppDataFolder))
            {
                Directory.CreateDirectory(AppDataFolder);
            }
            // The defaults are not written when either the per-user file or a file with the same
            // name beside the executable exists. Config() still opens only the per-user path.
            if (!File.Exists(ConfigFile) && !File.Exists(Path.Combine(AppPath, Path.GetFileName(ConfigFile))))
            {
                // This overwrites the file using the system ANSI code page.
                using (StreamWriter w = new StreamWriter(ConfigFile, false, Encoding.Default))
                {
                    w.Write(animatedgifeditor.Properties.Resources.config);
                    w.Flush();
                }
            }

        }


        /// <summary>
        /// Get config settings as boolean
        /// settings is true if value is true or 1
        /// </summary>
        /// <param name="key">key name</param>
        /// <param name="defaultValue">not found value</param>
        /// <returns></returns>
        internal static bool GetBoolean(string key, bool defaultValue)
        {
            try
            {
                var config = Config();
                // Only "1" or "true" (any case) give true, and any other stored text gives false.
                // defaultValue is returned only when reading throws, e.g. a missing key makes the
                // indexer return null and .Value throws.
                switch ((config.AppSettings.Settings[key].Value ?? string.Empty).ToLower())
                {
                    case @"1":
                    case @"true":
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Get config settings as string
        /// If not found returns empty string
        /// </summary>
        /// <param name="key">key name</param>
        /// <returns></returns>
		internal static string GetString(string key, string DefaultValue = @"")
		{
			try
			{
				Configuration config = Config();
				// A missing key throws and ends at DefaultValue. A present key returns its value,
				// even when that value is empty.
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
        /// <param name="SettingName"></param>
        /// <param name="SettingValue"></param>
		internal static void SaveSettings(String SettingName, String SettingValue)
		{
			// Each save reloads the file, adds the key or updates it, and writes the whole file
			// back.
			Configuration config = Config();

			KeyValueConfigurationElement key = config.AppSettings.Settings[SettingName];

			if (key == null)
				config.AppSettings.Settings.Add(SettingName, SettingValue);
			else
				key.Value = SettingValue;

			config.Save();
		}

	}

	internal class Buy
	{

		internal static void GotoOrderPage()
		{

			string buyURL = null;

            // The URL is looked up under a fixed publisher, application and version "0".
            buyURL = regGetBuyURL("AGORA Software BV", "Gif Recorder", "0");

            // A missing or empty registry value falls back to the built-in purchase page.
            if ((string.IsNullOrEmpty(buyURL))) {
                animatedgifrecorder.OpenWebPage.Buy();
            } else {
                // The stored URL is handed to the shell, which opens it with the default handler
                // for its scheme.
                System.Diagnostics.Process.Start(buyURL);
            }		  
		}


		private static string regGetBuyURL(string publisher, string appName, string appVer)
		{

			string regKey = null;

			// The leading backslash lets the hive name be prepended directly.
			regKey = @"\SOFTWARE\Digital River\SoftwarePassport\" + publisher + @"\" + appName + @"\" + appVer;

			string buyURL = null;
			// HKEY_LOCAL_MACHINE wins over HKEY_CURRENT_USER. GetValue returns null when the key
			// or value is absent.
			buyURL = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE" + regKey, "BuyURL", null);
			if (buyURL == null)
			{
				buyURL = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CURRENT_USER" + regKey, "BuyURL", null);
			}
			return buyURL;
		}
    }
}
namespace Loader
{
	public class ResourceLoader
	{
		/// <summary>
		/// Localizes a form or component from its embedded .resources data. A culture-specific
		/// resource is tried first, then the neutral one. Any exception is swallowed, so on failure
		/// the object keeps the values it already has.
		/// </summary>
		public static void load_resources(object obj)
		{
			try
			{
			if(obj is System.Windows.Forms.Control)
				((System.Windows.Forms.Control)obj).SuspendLayout();

			try
			{

				Type cls = obj.GetType();
				System.Reflection.MethodInfo get = null;
                System.Globalization.CultureInfo culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // The key is built from CurrentCulture's exact name, e.g.
                // "Ns.MainForm.de-DE.resources". Parent cultures such as "de" are not tried here.
                // The neutral resource is the only fallback.
                string resource_name = cls.FullName + "." + culture.Name + ".resources";
                System.IO.Stream resources = cls.Assembly.GetManifestResourceStream(resource_name);

                if (resources == null)
                {
					resources = cls.Assembly.GetManifestResourceStream(cls.FullName + ".resources");
					if(resources == null)
						return;
                }

                System.Resources.ResourceSet rsSet = new System.Resources.ResourceSet(resources);
                System.Collections.IDictionaryEnumerator res_en = rsSet.GetEnumerator();
                System.Collections.Hashtable loaded = new System.Collections.Hashtable();
                while (res_en.MoveNext())
                    loaded.Add(res_en.Key, res_en.Value);
                rsSet.Close();

                // An empty resource set means there is nothing to apply. The finally block still
                // resumes the root layout.
                if (loaded.Count == 0)
                    return;

                System.Reflection.FieldInfo[] fields;
                // For components, fields are gathered from every class between the runtime type
                // and Component. Fields of Component and the classes above it are left out.
                if (obj is System.ComponentModel.Component)
                {
                    //While the Component base class provides all kinds of functionality, only the fields in classes derived from the Component
                    //are user defined
                    int cnt = 0;
                    Type inner = cls;
                    while (inner != null)
                    {
                        System.Reflection.FieldInfo[] _fields = inner.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        cnt += _fields.Length;
                        inner = inner.BaseType;
                        // The test runs after moving to the base type, so Component's own fields
                        // are never read.
                        if (inner == typeof(System.ComponentModel.Component))
                            break;
                    }

                    // This second walk must follow exactly the same chain as the counting walk, or
                    // the array is left short or overflows.
                    fields = new System.Reflection.FieldInfo[cnt];
                    inner = cls;
                    cnt = 0;
                    while (inner != null)
                    {
                        System.Reflection.FieldInfo[] _fields = inner.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                        for (int i = 0; i < _fields.Length; i++)
                        {
                            fields[cnt] = _fields[i];
                            cnt++;
                        }
                        inner = inner.BaseType;
                        if (inner == typeof(System.ComponentModel.Component))
                            break;
                    }
                }
                else
                {
                    // Other objects contribute only the fields their own type declares.
                    fields = cls.GetFields(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                }

                for (int i = 0; i < fields.Length; i++)
                {
                    System.Reflection.FieldInfo fi = fields[i];
                    // Child controls that contain controls get their layout suspended before any
                    // values change. They are resumed in reverse order further down.
                    if (fi.FieldType.IsClass)
                    {
                        object val = fi.GetValue(obj);
                        if (val != null && val is System.Windows.Forms.Control)
                        {
                            System.Windows.Forms.Control control = (System.Windows.Forms.Control)val;
                            if (control.Controls.Count > 0)
                                control.SuspendLayout();
                        }
                    }
                }
                // Property values come from ComponentResourceManager, which does its own lookup
                // using CurrentUICulture. The stream read above only decides whether to go on and
                // supplies the key names checked for collection items.
                System.ComponentModel.ComponentResourceManager resourceManager = new System.ComponentModel.ComponentResourceManager(cls);

                for (int i = 0; i < fields.Length; i++)
                {
                    System.Reflection.FieldInfo fi = fields[i];
                    // Fields marked [NonSerialized] are skipped as resource targets.
                    if (!fi.IsNotSerialized && fi.FieldType.IsClass)
                    {
                        object val = fi.GetValue(obj);
                        if (val != null)
                        {

                            //Retrieve the name
                            System.Reflection.PropertyInfo pi = val.GetType().GetProperty("Name", typeof(string));
                            string name = null;
                            if (pi != null)
                            {
                                try
                                {
                                    name = (string)pi.GetValue(val, null);
                                }
                                catch { }
                            }

                            //If the name is empty, use member detection instead
                            if (name == null || name == "")
                            {
                                System.Reflection.PropertyInfo[] ps = cls.GetProperties(System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);

                                for (int a = 0; a < ps.Length; a++)
                                {
                                    get = ps[a].GetGetMethod(true);
                                    if (get == null || get.ReturnType != val.GetType() || get.GetParameters().Length != 0)
                                        continue;
                                    object res = get.Invoke(obj, null);
                                    if (res == val)
                                    {
                                        name = ps[a].Name;
                                        break;
                                    }
                                }
                            }

                            // Still empty, use the fieldname
                            if (name == null || name == "")
                            {
                                name = fi.Name;
                            }
                            if (name != null && name != "")
                            {
                                // This applies every "name.Property" entry, e.g. "button1.Text".
                                resourceManager.ApplyResources(val, name);

                                //Detect localizable collections
                                System.ComponentModel.PropertyDescriptorCollection properties = System.ComponentModel.TypeDescriptor.GetProperties(val);
                                for (int a = 0; a < properties.Count; a++)
                                {
                                    System.ComponentModel.PropertyDescriptor prop = properties[a];
                                    // Items of Content-serialized IList properties are keyed
                                    // without a suffix for index 0 and with the index for the
                                    // rest. Example: "comboBox1.Items", "comboBox1.Items1",
                                    // "comboBox1.Items2".
                                    if (prop.SerializationVisibility == System.ComponentModel.DesignerSerializationVisibility.Content)
                                    {
                                        //The collection items
                                        object col = prop.GetValue(val);
                                        if (col is System.Collections.IList)
                                        {
                                            for (int c = 0; c < ((System.Collections.IList)col).Count; c++)
                                            {
                                                string col_item_name = name + '.' + prop.Name;
                                                if (c > 0)
                                                    col_item_name += c.ToString();

                                                if (loaded.ContainsKey(col_item_name))
                                                {
                                                    object itm = resourceManager.GetObject(col_item_name);
                                                    // Lists that refuse assignment keep their current
                                                    // item.
                                                    try { ((System.Collections.IList)col)[c] = itm; }
                                                    catch { }
                                                }
                                            }//For all items in the collection
                                        }//If it's value is ICollection
                                    }//If the property is a content type
                                }//For all properties of the field of the object

                            }//If the name of the field isn't empty or null

                        }//If the value of the field isn't null

                    }//If the field is a class

                }//All fields in the class

                // Is the boject localizable? I can't find a property the mimics the is localizable property in VS, so I use this check
                try { resourceManager.ApplyResources(obj, "$this"); }
                catch { }

                //Special check for the container, if that exists
                if (loaded.ContainsKey("$this.AutoScaleDimensions"))
                {
                    object val = resourceManager.GetObject("$this.AutoScaleDimensions");
                    if (val is Size)
                    {
                        ((System.Windows.Forms.ContainerControl)obj).AutoScaleDimensions = new System.Drawing.SizeF((float)((Size)val).Width, (float)((Size)val).Height);
                    }
                }

                //Resume the layout again
                for (int i = fields.Length - 1; i >= 0; i--)
                {
                    System.Reflection.FieldInfo fi = fields[i];
                    if (fi.FieldType.IsClass)
                    {
                        object val = fi.GetValue(obj);
                        if (val != null && val is System.Windows.Forms.Control)
                        {
                            System.Windows.Forms.Control control = (System.Windows.Forms.Control)val;
                            if (control.Controls.Count > 0)
                            {
                                control.ResumeLayout(false);
                                control.PerformLayout();
                            }
                        }
                    }
                }
            }
			finally
			{ 
				// Runs on every exit path, including the early returns, so the root never stays
				// suspended.
				if(obj is System.Windows.Forms.Control)
					((System.Windows.Forms.Control)obj).ResumeLayout(false);
			}	
			}
			catch { }
		}
	}
}
