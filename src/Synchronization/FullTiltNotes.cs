using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace NoteCaddy.Business.Synchronization
{
    // this file represents the Full Tilt Player Notes file hierarchy and serialization, following the Full Tilt Note xsd
    [Serializable, XmlRoot("PLAYERDATA")]
    public class FullTiltNotes
    {
        [Serializable]
        public class NOTE
        {
            // general wrapper for each player's note
            [XmlAttribute("PlayerId")]
            public string PlayerId { get; set; }
            [XmlAttribute("ColourIx")]
            public string ColourIx { get; set; }
            [XmlAttribute("Text")]
            public string Text { get; set; }
        }

        [XmlAttribute("version")]
        public decimal Version { get; set; }

        public List<NOTE> NOTES { get; set; }

        public FullTiltNotes()
        {
            Version = 1M;
            NOTES = new List<NOTE>();
        }

        public static FullTiltNotes LoadFile(string fileName)
        {
            string notes = "";

            // figure out the containing directory
            FileInfo file = new FileInfo(fileName);
            if(!Directory.Exists(file.DirectoryName + @"\note_backups"))
                Directory.CreateDirectory(file.DirectoryName + @"\note_backups");

            // make a copy the current notes folder for backup.
            File.Copy(file.FullName, file.DirectoryName + @"\note_backups\bak" + DateTime.Now.Ticks + ".xml");

            using (TextReader reader = new StreamReader(fileName))
            {
                notes = reader.ReadToEnd();
            }

            // remove the schema reference because it is bad
            notes = notes.Replace(" xsi:schemaLocation=\"http://www.fulltiltpoker.com/schemas/client http://www.fulltiltpoker.com/schemas/client/PlayerNotes.xsd\" xmlns=\"http://www.fulltiltpoker.com/schemas/client\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "");
            notes = notes.Replace(" xsi:schemaLocation=\"http://www.fulltiltpoker.co.uk/schemas/client http://www.fulltiltpoker.co.uk/schemas/client/PlayerNotes.xsd\" xmlns=\"http://www.fulltiltpoker.co.uk/schemas/client\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "");

            using (StreamWriter sw = new StreamWriter(fileName, false))
            {
                sw.Write(notes);
            }

            using (TextReader reader = new StreamReader(fileName))
            {
                // load the XML notefile into an object (my class above) for easier data manipulation
                XmlSerializer serializer = new XmlSerializer(typeof(FullTiltNotes));
                return (FullTiltNotes)serializer.Deserialize(reader);
            }
        }

        public void SaveFile(string fileName)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(FullTiltNotes));
            TextWriter writer = new StreamWriter(fileName);
            serializer.Serialize(writer, this);
            writer.Close();

            // there is a magic word in the notes file when it is serialized... I don't know what is so special with the colorix="-1", but it needs to be off to not break the file
            // load the file out
            string s = "";
            using (TextReader reader = new StreamReader(fileName))
            {
                s = reader.ReadToEnd();
            }
            // do the replacement
            s = s.Replace("ColourIx=\"-1\"", "");
            // save the file back out
            using (StreamWriter sw = new StreamWriter(fileName, false))
            {
                sw.Write(s);
            }
        }

        public static int MapColorToLabel(string color)
        {
            switch (color)
            {
                case "Yellow":
                    return 5;
                case "LimeGreen":
                    return 7;
                case "LightBlue":
                    return 9;
                case "Blue":
                    return 10;
                case "DarkBlue":
                    return 11;
                case "Purple":
                    return 12;
                case "Red":
                    return 2;
                case "Orange":
                    return 3;
                default:
                    return 5;
            }
        }

        // I added the default: because the note files sometimes generate colors of none of these (for unknown reasons);
        public static string MapLabelToColor(int label)
        {
            switch (label)
            {
                case 5:
                    return "Yellow";
                case 7:
                    return "LimeGreen";
                case 9:
                    return "LightBlue";
                case 10:
                    return "Blue";
                case 11:
                    return "DarkBlue";
                case 12:
                    return "Purple";
                case 2:
                    return "Red";
                case 3:
                    return "Orange";
                default:
                    return "Yellow";
            }
        }

        public static void DetectFullTiltNotesFile(CaddySettings settings)
        {
            try
            {
                // autodetect op notes file
                string fileFound = "";
                DirectoryInfo di = null;
                settings.AttemptedNoteFileAutoDetect = true;
                settings.Save();
                if (Directory.Exists(@"c:\program files\full tilt poker"))
                    di = new DirectoryInfo(@"c:\program files\full tilt poker");
                else
                    if (Directory.Exists(@"c:\program files (x86)\full tilt poker"))
                        di = new DirectoryInfo(@"c:\program files (x86)\full tilt poker");

                if (di == null) return;

                // we have a full tilt install dir in our progs folder
                FileInfo[] files = di.GetFiles("*.xml");
                foreach (FileInfo fi in files)
                {
                    // check for the file deserializable as an op file and without the server.xml or client.xml
                    if (!(fi.Name.EndsWith("server.xml") || fi.Name.EndsWith("client.xml")))
                        try
                        {
                            using (XmlReader reader = XmlReader.Create(fi.FullName))
                                if (!reader.IsStartElement("PLAYERDATA")) continue; // LoadFile backs up and rewrites the file, so only a notes file may reach it
                            FullTiltNotes.LoadFile(fi.FullName);
                            fileFound = fi.FullName;
                            break;
                        }
                        catch { }
                }
                if (fileFound != "")
                {
                    settings.FtpNotes = fileFound;
                    settings.Save();
                }
            }
            catch { }
        }
    }
}
