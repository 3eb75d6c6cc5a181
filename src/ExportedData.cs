/*
 * Holds notes exported per database and reads and writes them as XML with XmlSerializer. Load
 * deserializes a file and records its path in FileName. Save writes the object back to FileName,
 * so a fresh instance needs FileName set before saving, since the constructor leaves it empty.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace NoteCaddy.Business
{
    public class ExportedData
    {
        public DateTime ExportDate { get; set; }
        public List<ExportedDatabase> Databases { get; set; }
        public string FileName { get; set; }

        public ExportedData()
        {
            this.Databases = new List<ExportedDatabase>();
            FileName = "";
            this.ExportDate = DateTime.Now;
        }

        /// <summary>
        /// FileName is serialized too, but Load overwrites it with the path actually read, so a
        /// file that has been moved saves back to its new location.
        /// </summary>
        public static ExportedData Load(string fileName)
        {
            ExportedData data = null;

            // The using block closes the reader even if deserialization throws.
            using (TextReader reader = new StreamReader(fileName))
            {
                XmlSerializer ser = new XmlSerializer(typeof(ExportedData));
                data = (ExportedData)ser.Deserialize(reader);
                data.FileName = fileName;
                return data;
            }
        }

        public void Save()
        {
            XmlSerializer ser = new XmlSerializer(typeof(ExportedData));
            TextWriter writer = new StreamWriter(this.FileName);
            ser.Serialize(writer, this);

            writer.Close();
        }
    }

    public class ExportedDatabase
    {
        public string Name { get; set; }
        public bool IsSelected { get; set; }
        public List<ExportedNote> ExportedNotes { get; set; }

        /// <summary>
        /// Starts with an empty list so notes can be added at once. XmlSerializer also needs this
        /// parameterless constructor.
        /// </summary>
        public ExportedDatabase()
        {
            this.ExportedNotes = new List<ExportedNote>();
        }
    }

    public class ExportedNote
    {
        public int PlayerID { get; set; }
        public string Text { get; set; }
        public string SpecialChar { get; set; }
        public DateTime NoteDate { get; set; }
    }
}
