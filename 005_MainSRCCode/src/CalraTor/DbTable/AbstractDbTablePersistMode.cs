/*
 * Defines interchangeable ways to write a DbTableLorsatia to a file and read it back. The file
 * path is the table's runtime type name plus the strategy's extension, with no directory, so it
 * resolves against the current working directory. The binary strategy serializes the object graph,
 * and the XML strategy uses XmlSerializer for the runtime type. The CSV strategy writes nothing
 * and returns its argument on restore. Restore returns a separate table that the caller copies
 * rows from; the argument itself is not altered.
 */
using System.Xml.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;


namespace CalraTor
{
    public abstract class AbstractDbTablePersistMode
    {
        /// <summary>
        /// The default base name is the runtime type's short name, e.g. "DbTableLorsatia", so Save
        /// and Restore for the same type use the same file.
        /// </summary>
        internal virtual string GetFileName(DbTableLorsatia table) { return table.GetType().Name; }
        internal abstract string FileExtensionName { get; }
        internal abstract void Save(DbTableLorsatia table);
        internal abstract DbTableLorsatia Restore(DbTableLorsatia table);
    }

    public class CsvPersistMode : AbstractDbTablePersistMode
    {
        internal override string FileExtensionName { get { return ".csv"; } }
        internal override void Save(DbTableLorsatia table) { }
        /// <summary>
        /// Hands back the very instance passed in, with no file read.
        /// </summary>
        internal override DbTableLorsatia Restore(DbTableLorsatia table) { return table; }
    }

    public class SerializePersistMode : AbstractDbTablePersistMode
    {
        internal override string FileExtensionName { get { return ".ser"; } }
        
        internal override void Save(DbTableLorsatia table)
        {
            // FileMode.Create truncates any existing file, so each save fully replaces the
            // previous one.
            using (Stream stream = File.Open(GetFileName(table)+FileExtensionName, FileMode.Create))
            {
                BinaryFormatter bFormatter = new BinaryFormatter();
                // The table's event backing fields are marked NonSerialized, so subscribers are
                // not written, but its key generator field is.
                bFormatter.Serialize(stream, table);
            }
        }

        internal override DbTableLorsatia Restore(DbTableLorsatia table)
        {
            // FileMode.Open throws if no save has created the file yet.
            using (Stream stream = File.Open(GetFileName(table) + FileExtensionName, FileMode.Open))
            {
                BinaryFormatter bFormatter = new BinaryFormatter();
                DbTableLorsatia restoreTable = ((DbTableLorsatia)bFormatter.Deserialize(stream));
                return restoreTable;
            }
        }
    }

    public class XmlPersistMode : AbstractDbTablePersistMode
    {
        internal override string FileExtensionName { get { return ".xml"; } }

        internal override void Save(DbTableLorsatia table)
        {
            // The serializer is built for the runtime type, so a subclass is handled with its own
            // members.
            XmlSerializer xmlSerial = new XmlSerializer(table.GetType());
            // This StreamWriter constructor overwrites an existing file rather than appending.
            using (StreamWriter writer = new StreamWriter(GetFileName(table) + FileExtensionName))
            {
                xmlSerial.Serialize(writer, table);
            }
        }

        internal override DbTableLorsatia Restore(DbTableLorsatia table)
        {
            XmlSerializer xmlSerial = new XmlSerializer(table.GetType());
            using (StreamReader reader = new StreamReader(GetFileName(table) + FileExtensionName))
            {
                DbTableLorsatia restoreTable = (DbTableLorsatia)xmlSerial.Deserialize(reader);
                return restoreTable;
            }
        }
    }
}
