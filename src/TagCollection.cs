/*
 * Keeps a list of tag strings and stores it as XML. LoadFromFile reads the file when it exists.
 * When the file is missing, it builds a default set of tags and writes it out, so later loads find
 * the file. Any exception during loading returns a fresh default set and writes nothing.
 * SaveToFile serializes the whole object, including the Tags list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.Xml.Serialization;
using System.Windows.Media.Animation;

namespace NoteCaddy.Business
{
    public class TagCollection
    {
       public List<String> Tags { get; set; }

        public TagCollection()
        {
            Tags = new List<string>();
        }

        private static TagCollection CreateDefault()
        {
            // The initializer adds to the list the constructor created rather than replacing it,
            // so the default holds these eighteen tags.
            TagCollection tc = new TagCollection() { Tags = { "Badges", "Blinds", "Continuation Bets", "Cyborg", "Dry Flops", "Flop", "Heads Up", "In Position",
                "Malkovich Collection", "MTT Only", "Omaha Only", "Out of Position", "Reraises", "River", "SNG Only", "Turn", "Versus Hero", "Wet Flops" } };
            
            return tc;
        }
        
       static public TagCollection LoadFromFile(string fileName)
        {
            try
            {
                TagCollection tc = null;
                if (File.Exists(fileName))
                {
                    // The text is re-encoded as UTF-8 bytes so the serializer can read it from an
                    // in-memory stream.
                    string contents = File.ReadAllText(fileName);
                    XmlSerializer serializer = new XmlSerializer(typeof(TagCollection));
                    UTF8Encoding encoding = new UTF8Encoding();
                    Byte[] buffer = encoding.GetBytes(contents);
                    MemoryStream stream = new MemoryStream(buffer);
                    tc = (TagCollection)serializer.Deserialize(stream);
                }
                else
                {
                    tc = CreateDefault();
                    // Saving the defaults right away means the next call takes the deserialize
                    // branch.
                    tc.SaveToFile(fileName);
                }

                return tc;
            }
            catch
            {
                // A malformed file or a failed save both end here, and the defaults returned are
                // not written to disk.
                return CreateDefault();
            }

        }

        public void SaveToFile(String fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(TagCollection));
            TextWriter tw = new StreamWriter(fileName);
            serializer.Serialize(tw, this);
            tw.Close();
        }
    }

}
