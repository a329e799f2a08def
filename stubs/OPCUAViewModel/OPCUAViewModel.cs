// Stand-in for the IDE's I/O server view model assembly (OPCUAViewModel): the I/O server of a
// project, with the members the wizard plug-in uses. The server is kept in memory and stored in
// its server file as an XML data set with one table per model class.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using UFUAModel;

namespace OPCUAViewModel
{
    public class IODataServer
    {
        private static readonly string[] TagColumns = { "Oid", "Name", "FolderPath", "Description", "InitialValue", "PrototypeName", "PrototypeModel", "DataType", "ModelType", "UseShared", "Views" };

        private readonly string file;
        private readonly UFUAServerConfiguration configuration = new UFUAServerConfiguration();
        private readonly List<string> views = new List<string>();
        private readonly List<UFUAPrototype> prototypes = new List<UFUAPrototype>();
        private readonly List<UFUAFolder> folders = new List<UFUAFolder>();
        private readonly List<UFUATag> tags = new List<UFUATag>();

        /// <summary>
        /// Loads the server file when it exists; otherwise the server starts empty.
        /// </summary>
        public IODataServer(string file)
        {
            this.file = file;
            if (!File.Exists(file))
                return;
            var data = new DataSet();
            data.ReadXml(file);
            foreach (DataRow r in Rows(data, "UFUAServerConfiguration"))
                configuration.HistorianDefaultConnection = Text(r, "HistorianDefaultConnection");
            foreach (DataRow r in Rows(data, "UFUAView"))
                views.Add(Text(r, "Name"));
            foreach (DataRow r in Rows(data, "UFUAPrototype"))
                prototypes.Add(new UFUAPrototype { Name = Text(r, "Name"), NodeId = Guid.Parse(Text(r, "NodeId")) });
            foreach (DataRow r in Rows(data, "UFUAFolder"))
                FolderOfPath(Text(r, "FolderPath"));
            foreach (DataRow r in Rows(data, "UFUATag"))
            {
                var tag = new UFUATag
                {
                    Oid = int.Parse(Text(r, "Oid")),
                    Name = Text(r, "Name"),
                    UFUAFolder = FolderOfPath(Text(r, "FolderPath")),
                    Description = Text(r, "Description"),
                    InitialValue = Text(r, "InitialValue") ?? "",
                    PrototypeName = Text(r, "PrototypeName"),
                    PrototypeModel = Text(r, "PrototypeModel"),
                    DataType = (DataType)Enum.Parse(typeof(DataType), Text(r, "DataType")),
                    ModelType = (ModelType)Enum.Parse(typeof(ModelType), Text(r, "ModelType")),
                    UseShared = bool.Parse(Text(r, "UseShared")),
                };
                tag.Views.AddRange((Text(r, "Views") ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                tags.Add(tag);
            }
        }

        /// <summary>
        /// The server file the server entity is stored in.
        /// </summary>
        public Uri GetServerEntityReference()
        {
            return new Uri(Path.GetFullPath(file));
        }

        public UFUAServerConfiguration GetServerConfiguration()
        {
            return configuration;
        }

        /// <summary>
        /// The folder of that name directly under parent (null: the root), or null.
        /// </summary>
        public UFUAFolder GetFolder(string name, UFUAFolder parent = null)
        {
            return folders.FirstOrDefault(f => f.Name == name && f.Parent == parent);
        }

        public IEnumerable<UFUAFolder> GetFolderList(UFUAFolder parent)
        {
            return folders.Where(f => f.Parent == parent).ToList();
        }

        public UFUAFolder AddFolder(string name, UFUAFolder parent = null)
        {
            var folder = new UFUAFolder { Name = name, Parent = parent };
            folders.Add(folder);
            return folder;
        }

        /// <summary>
        /// The tag of that name directly in folder (null: the root), or null.
        /// </summary>
        public UFUATag GetTag(string name, UFUAFolder folder)
        {
            return tags.FirstOrDefault(t => t.Name == name && t.UFUAFolder == folder);
        }

        public IEnumerable<UFUATag> GetTagList(UFUAFolder folder)
        {
            return tags.Where(t => t.UFUAFolder == folder).ToList();
        }

        /// <summary>
        /// Adds a tag with the next free Oid.
        /// </summary>
        public UFUATag AddTag(string name, UFUAFolder folder, DataType dataType, bool useShared)
        {
            var tag = new UFUATag { Oid = tags.Count == 0 ? 1 : tags.Max(t => t.Oid) + 1, Name = name, UFUAFolder = folder, DataType = dataType, UseShared = useShared };
            tags.Add(tag);
            return tag;
        }

        public void DeleteTag(string name, UFUAFolder folder)
        {
            tags.RemoveAll(t => t.Name == name && t.UFUAFolder == folder);
        }

        public UFUAPrototype GetPrototype(string name)
        {
            return prototypes.FirstOrDefault(p => p.Name == name);
        }

        /// <summary>
        /// Writes the whole server to its file, creating the file's folder if needed.
        /// </summary>
        public void Save()
        {
            var data = new DataSet("UFUAServer");
            AddTable(data, "UFUAServerConfiguration", new[] { "HistorianDefaultConnection" }, new[] { new[] { configuration.HistorianDefaultConnection } });
            AddTable(data, "UFUAView", new[] { "Name" }, views.Select(v => new[] { v }));
            AddTable(data, "UFUAPrototype", new[] { "Name", "NodeId" }, prototypes.Select(p => new[] { p.Name, p.NodeId.ToString() }));
            AddTable(data, "UFUAFolder", new[] { "FolderPath" }, folders.Select(f => new[] { f.FolderPath }));
            AddTable(data, "UFUATag", TagColumns, tags.Select(t => new[] { t.Oid.ToString(), t.Name, t.FolderPath, t.Description, t.InitialValue, t.PrototypeName, t.PrototypeModel,
                t.DataType.ToString(), t.ModelType.ToString(), (t.UseShared ?? false).ToString(), string.Join(",", t.Views) }));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            data.WriteXml(file);
        }

        /// <summary>
        /// The folder at a '/'-separated path from the root, created where missing; null for an
        /// empty path.
        /// </summary>
        private UFUAFolder FolderOfPath(string path)
        {
            UFUAFolder folder = null;
            foreach (string name in (path ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                folder = GetFolder(name, folder) ?? AddFolder(name, folder);
            return folder;
        }

        private static IEnumerable<DataRow> Rows(DataSet data, string table)
        {
            return data.Tables.Contains(table) ? data.Tables[table].Rows.Cast<DataRow>() : Enumerable.Empty<DataRow>();
        }

        private static string Text(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column) && !row.IsNull(column) ? (string)row[column] : null;
        }

        private static void AddTable(DataSet data, string name, string[] columns, IEnumerable<string[]> rows)
        {
            DataTable table = data.Tables.Add(name);
            foreach (string column in columns)
                table.Columns.Add(column);
            foreach (string[] row in rows)
                table.Rows.Add(row);
        }
    }
}
