// Stand-in for the IDE's screen parameter assembly (ScreenParametersSettings): a project's screen
// parameter files, each mapping a tag path to a screen parameter, kept as XML files.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ScreenParametersSettings.Documents
{
    public class ScreenParametersDocument
    {
        private readonly List<KeyValuePair<string, string>> parameters = new List<KeyValuePair<string, string>>();

        internal ScreenParametersDocument(string filePath, bool load)
        {
            FilePath = filePath;
            if (load)
                foreach (XElement p in XDocument.Load(filePath).Root.Elements("Parameter"))
                    parameters.Add(new KeyValuePair<string, string>((string)p.Attribute("Tag"), (string)p.Attribute("Parameter")));
        }

        public string FilePath { get; }

        /// <summary>
        /// Set when the container deletes the file; saving a deleted document writes nothing.
        /// </summary>
        internal bool IsDeleted { get; set; }

        /// <summary>
        /// Maps a tag path, e.g. "NRG\NRG_Meter_007\*", to a screen parameter path.
        /// </summary>
        public void AddParameter(string tagPath, string parameter)
        {
            parameters.Add(new KeyValuePair<string, string>(tagPath, parameter));
        }

        public void SaveCurrentDocument()
        {
            if (IsDeleted)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            new XDocument(new XElement("ScreenParameters",
                parameters.Select(p => new XElement("Parameter", new XAttribute("Tag", p.Key), new XAttribute("Parameter", p.Value))))).Save(FilePath);
        }
    }

    /// <summary>
    /// The screen parameter files of a project, named by their path below its folder, e.g.
    /// "NRG\Meter_Main".
    /// </summary>
    public class ParametersContainer
    {
        private readonly string folder;
        private readonly Dictionary<string, ScreenParametersDocument> open = new Dictionary<string, ScreenParametersDocument>();

        public ParametersContainer(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// The file's document, or null when there is no such file.
        /// </summary>
        public ScreenParametersDocument GetParameterFile(string name)
        {
            if (open.TryGetValue(name, out var document))
                return document;
            string path = PathOf(name);
            return File.Exists(path) ? open[name] = new ScreenParametersDocument(path, true) : null;
        }

        /// <summary>
        /// A new empty document; it is written by its SaveCurrentDocument.
        /// </summary>
        public ScreenParametersDocument AddParameterFile(string name)
        {
            return open[name] = new ScreenParametersDocument(PathOf(name), false);
        }

        public void DeleteParameterFile(string name)
        {
            if (open.TryGetValue(name, out var document))
                document.IsDeleted = true;
            open.Remove(name);
            File.Delete(PathOf(name));
        }

        private string PathOf(string name)
        {
            return Path.Combine(folder, name.Replace('\\', Path.DirectorySeparatorChar) + ".xml");
        }
    }
}
