// Stand-in for the IDE's I/O server model assembly (UFUAModel): folders, tags, prototypes, views
// and the server configuration, with the members the wizard plug-in uses.
using System;
using System.Collections.Generic;

namespace UFUAModel
{
    public enum DataType
    {
        Bool,
        String,
        Folder
    }

    public enum ModelType
    {
        Tag,
        FolderTag
    }

    public class UFUAView
    {
        public string Name { get; set; }
    }

    public class UFUAServerConfiguration
    {
        public string HistorianDefaultConnection { get; set; }
    }

    public class UFUAPrototype
    {
        public string Name { get; set; }

        public Guid NodeId { get; set; }
    }

    public class UFUAFolder
    {
        public string Name { get; set; }

        /// <summary>
        /// Null for a folder at the root of the server.
        /// </summary>
        public UFUAFolder Parent { get; set; }

        /// <summary>
        /// Folder names from the root joined by '/', e.g. "NRG/Meters".
        /// </summary>
        public string FolderPath => Parent == null ? Name : Parent.FolderPath + "/" + Name;
    }

    public class UFUATag
    {
        public int Oid { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public DataType DataType { get; set; }

        public ModelType ModelType { get; set; }

        /// <summary>
        /// The value the tag starts with, as text.
        /// </summary>
        public string InitialValue { get; set; } = "";

        /// <summary>
        /// Set on an instance of a prototype; empty for a plain tag.
        /// </summary>
        public string PrototypeName { get; set; }

        /// <summary>
        /// NodeId of the prototype a folder tag is modelled on.
        /// </summary>
        public string PrototypeModel { get; set; }

        public bool? UseShared { get; set; }

        /// <summary>
        /// Null for a tag at the root of the server.
        /// </summary>
        public UFUAFolder UFUAFolder { get; set; }

        /// <summary>
        /// Names of the views the tag is shown in.
        /// </summary>
        public List<string> Views { get; } = new List<string>();

        /// <summary>
        /// Member tags of a prototype instance; null for a plain tag.
        /// </summary>
        public List<UFUATag> Members { get; set; }

        /// <summary>
        /// The instance's sub-prototypes, each holding its own Members.
        /// </summary>
        public List<UFUATag> SubPrototypeMembers { get; set; }

        public string FolderPath => UFUAFolder?.FolderPath ?? "";

        /// <summary>
        /// Folder path and name joined by '/', e.g. "Line1/Meter".
        /// </summary>
        public string GetFullName()
        {
            return FolderPath.Length == 0 ? Name : FolderPath + "/" + Name;
        }
    }
}
