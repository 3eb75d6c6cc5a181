/*
 * Holds string-to-string word mappings in Words and stores them as XML. LoadFromFile first writes
 * the text of DefaultMappings.Mappings when the file is missing, then deserializes whatever the
 * file holds. It has no error handling, so I/O and XML errors reach the caller. SaveToFile works
 * out a full path from a folder and a file name before serializing. GenerateDefaultMappings builds
 * six position mappings in memory only and writes nothing to disk.
 */
using System;
using System.Linq;
using System.Text;
using RennoRio.Business;
using System.Xml.Serialization;
using System.IO;

namespace NoteCaddy.Business
{
    // <summary>
    /// Class for storing the word mappings
    ///  include both the generation of defaults
    ///  as well as methods for saving/loading
    ///  the word mappings
    /// </summary>
    [Serializable()]
    public class WordMappings
    {

        #region Public Methods

        public SerializableDictionary<string, string> Words { get; set; }

        public static WordMappings LoadFromFile(string fileName)
        {
            if (File.Exists(fileName) == false)
            {
                File.WriteAllText(fileName, DefaultMappings.Mappings);
            }

            string contents = File.ReadAllText(fileName);
            XmlSerializer serializer = new XmlSerializer(typeof(WordMappings));
            UTF8Encoding encoding = new UTF8Encoding();
            Byte[] buffer = encoding.GetBytes(contents);
            MemoryStream stream = new MemoryStream(buffer);
            return (WordMappings)serializer.Deserialize(stream);
        }

        public void SaveToFile(string outputPath)
        {
            // Uses "defaultmappings.xml" as the file name when none is given.
            SaveToFile(outputPath, "defaultmappings.xml");
        }
        public void SaveToFile(string outputPath, string fileName)
        {
            string fullPath = "";
            // This is a substring test. "C:\data" with "defaultmappings.xml" becomes
            // "C:\data\defaultmappings.xml". A path that already contains the name anywhere is
            // used unchanged.
            if (outputPath.Contains(fileName))
            {
                fullPath = outputPath;
            }
            else
            {
                fullPath = outputPath + "\\" + fileName;
            }

            XmlSerializer serializer = new XmlSerializer(typeof(WordMappings));
            TextWriter tw = new StreamWriter(fullPath);
            serializer.Serialize(tw, this);
            tw.Close();
        }

        #endregion

        #region Constructor

        public WordMappings()
        {
            // Starting with an empty dictionary lets GenerateDefaultMappings call Add straight
            // away.
            Words = new SerializableDictionary<string, string>();
        }
        #endregion


        #region Default Settings Methods

        public static WordMappings GenerateDefaultMappings()
        {
            WordMappings wm = new WordMappings();
            wm.Words.Add("SmallBlind", "Small Blind");
            wm.Words.Add("BigBlind", "Big Blind");
            wm.Words.Add("UnderTheGun", "Under the Gun");
            wm.Words.Add("MiddlePosition", "Middle Position");
            wm.Words.Add("Cutoff", "Cutoff");
            wm.Words.Add("Button", "Button");

            return wm;
        }
        #endregion

    }
}
