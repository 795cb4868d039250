using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace MaplePlugin
{
    /// <summary>
    /// The plug-in's settings, read from settings.xml beside the plug-in.
    /// </summary>
    public class Settings
    {
        public Settings()
        {
            Debug = false;
            MaplePath = "maple";
        }

        /// <summary>
        /// When on, the interpreter's output and each step are logged to maple.log.
        /// </summary>
        public bool Debug { get; set; }

        /// <summary>
        /// The Maple command-line interpreter, relative to the plug-in's folder.
        /// </summary>
        public string MaplePath { get; set; }
    }

    /// <summary>
    /// State shared by every function and region of the plug-in.
    /// </summary>
    public static class GlobalConfig
    {
        /// <summary>
        /// The folder that holds the plug-in's assembly where it was installed, even when the host
        /// runs a shadow copy of it.
        /// </summary>
        internal static readonly string PluginDir = Path.GetDirectoryName(new System.Uri(typeof(GlobalConfig).Assembly.CodeBase).LocalPath);

        public static Settings Settings = Load(Path.Combine(PluginDir, "settings.xml"));

        /// <summary>
        /// Lets one region at a time run the interpreter.
        /// </summary>
        public static readonly Mutex MapleAccess = new Mutex();

        static Settings Load(string fileName)
        {
            if (!File.Exists(fileName)) return new Settings();

            using (var stream = File.OpenRead(fileName))
            {
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
            }
        }
    }
}
