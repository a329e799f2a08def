// Stand-in for the SCADA server's script host, which hands its script manager to the engine.
// It keeps the server's tags in memory by path; the real host reads and writes live tags.
using System;
using System.Collections.Concurrent;
using Opc.Ua;

namespace ServerScriptManager
{
    /// <summary>
    /// One server tag: a value with its timestamp and OPC UA status.
    /// </summary>
    public class Tag
    {
        public Tag(string path)
        {
            Path = path;
        }

        public string Path { get; }
        public object Value { get; set; }
        public DateTime Timestamp { get; set; }
        /// <summary>Settable by the host: a field tag that lost communication is bad.</summary>
        public StatusCode StatusCode { get; set; } = StatusCode.Good;
    }

    public class ServerScriptManager
    {
        readonly ConcurrentDictionary<string, Tag> tags = new ConcurrentDictionary<string, Tag>();

        /// <summary>
        /// The tag at that path; a tag is created (value null, status good) the first time its
        /// path is asked for.
        /// </summary>
        public Tag GetTag(string path)
        {
            return tags.GetOrAdd(path, p => new Tag(p));
        }

        /// <summary>Every tag the host holds, by path.</summary>
        public System.Collections.Generic.IEnumerable<Tag> Tags => tags.Values;
    }
}
