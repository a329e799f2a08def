// Stand-in for the third-party object-relational library (DevExpress.Xpo, DevExpress.Xpo.DB),
// for the one use the wizard plug-in makes of it: reading the objects of a class from an
// in-memory data store kept in an XML file (one table per class, one column per property).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using DevExpress.Xpo.DB;

namespace DevExpress.Xpo.DB
{
    public enum AutoCreateOption
    {
        DatabaseAndSchema
    }

    public static class InMemoryDataStore
    {
        /// <summary>
        /// Connection string of an in-memory store kept in the XML file at path.
        /// </summary>
        public static string GetConnectionString(string path)
        {
            return new DbConnectionStringBuilder { ["XpoProvider"] = "InMemoryDataStore", ["data source"] = path }.ConnectionString;
        }
    }
}

namespace DevExpress.Xpo
{
    public interface IDataLayer : IDisposable
    {
    }

    public static class XpoDefault
    {
        /// <summary>
        /// Reads the store the connection string names. A class with no table in it reads as no
        /// objects, as DatabaseAndSchema creates missing tables; a missing file throws
        /// FileNotFoundException or DirectoryNotFoundException.
        /// </summary>
        public static IDataLayer GetDataLayer(string connectionString, AutoCreateOption autoCreateOption)
        {
            var data = new DataSet();
            data.ReadXml((string)new DbConnectionStringBuilder { ConnectionString = connectionString }["data source"]);
            return new XmlDataLayer(data);
        }
    }

    internal sealed class XmlDataLayer : IDataLayer
    {
        internal readonly DataSet Data;

        internal XmlDataLayer(DataSet data)
        {
            Data = data;
        }

        public void Dispose()
        {
            Data.Dispose();
        }
    }

    public class UnitOfWork : IDisposable
    {
        internal readonly DataSet Data;

        public UnitOfWork(IDataLayer layer)
        {
            Data = ((XmlDataLayer)layer).Data;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// The objects of class T in the session's store: one per row of the table named after the
    /// class, each column copied into the writable property of the same name.
    /// </summary>
    public class XPQuery<T> : IEnumerable<T> where T : new()
    {
        private readonly UnitOfWork session;

        public XPQuery(UnitOfWork session, bool inTransaction)
        {
            this.session = session;
        }

        public IEnumerator<T> GetEnumerator()
        {
            DataTable table = session.Data.Tables[typeof(T).Name];
            if (table == null)
                yield break;
            foreach (DataRow row in table.Rows)
            {
                var item = new T();
                foreach (DataColumn column in table.Columns)
                {
                    var property = typeof(T).GetProperty(column.ColumnName);
                    if (property != null && property.CanWrite && !row.IsNull(column))
                        property.SetValue(item, Convert.ChangeType(row[column], property.PropertyType, CultureInfo.InvariantCulture));
                }
                yield return item;
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
