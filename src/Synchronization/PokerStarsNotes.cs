/*
 * Holds an XML notes file as a list of labels (id, colour, text) and a list of notes (player,
 * label id, update stamp, text), parsed and written with string handling line by line. LoadFile
 * backs the file up, logs its lines when logging is on, and scans for lines opening a label or a
 * note, gathering multi-line note text until the closing tag. SaveFile writes a fixed header,
 * every label, then the notes sorted by player that have a numeric label and a non-empty player.
 * The static maps convert between colour names, label numbers and hex strings, and
 * DetectStarsNotesFile looks through a user folder for a file LoadFile accepts and stores its path
 * in settings.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using RennoRio.Business;
using System.Security.Principal;
using System.Linq;
using System.Text;
using System.Threading;
using System.Security;

namespace NoteCaddy.Business.Synchronization
{
    [Serializable]
    [XmlRoot("notes")]
    public class PokerStarsNotes
    {
        [XmlAttribute("version")]
        public int Version { get; set; }
        public List<label> labels { get; set; }
        public List<note> notes { get; set; }

        /// <summary>
        /// An empty version-1 document; LoadFile returns one like this when the notes file does not
        /// exist.
        /// </summary>
        public PokerStarsNotes()
        {
            Version = 1;
            labels = new List<label>();
            notes = new List<note>();
        }

        public static PokerStarsNotes LoadFile(string fileName)
        {
            try
            {
                // backup the note file//
                long timeKey = DateTime.Now.Ticks;
                var f = new FileInfo(fileName);
                if (!Directory.Exists(f.DirectoryName + @"\note_backups"))// backup the notes file
                {
                    Directory.CreateDirectory(f.DirectoryName + @"\note_backups");
                }
                // The same tick value names each backup, so repeated loads never overwrite one
                // another; on a missing file this copy already throws FileNotFoundException.
                File.Copy(f.FullName, f.DirectoryName + @"\note_backups\bak" + timeKey + ".xml");

                // Read the file data ///
                PokerStarsNotes result = new PokerStarsNotes();
                // Parsing relies on each label sitting on one line and each note starting on the
                // line that carries its attributes.
                string[] fullFile = File.ReadAllLines(fileName);
                Logger.WriteLog("opened file stars color file: " + fileName);
                if (RennoRio.Business.GlobalController.IsLogging)
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (string line in fullFile)
                    {
                        sb.Append(line + "\r\n");
                    }
                    Logger.WriteLog(sb.ToString());
                }
                for (int row = 0; row < fullFile.Length; row++)
                {
                    string line = fullFile[row];
                    if (line.Trim().StartsWith("<label "))
                    {
                        // A value is cut from just after the opening quote to the next quote,
                        // searched from start + 1; e.g. in <label id="0"
                        // color="Yellow">Fish</label> this yields "0", then "Yellow", then Fish as
                        // the text between the first '>' and the next '<'. Values must therefore
                        // be at least one character long.
                        int start = line.IndexOf("id=\"") + "id=\"".Length;
                        int end = line.IndexOf("\"", start + 1);
                        string index = line.Substring(start, end - start);
                        start = line.IndexOf("color=\"") + "color=\"".Length;
                        end = line.IndexOf("\"", start + 1);
                        string color = line.Substring(start, end - start);
                        start = line.IndexOf(">") + ">".Length;
                        end = line.IndexOf("<", start);
                        string Text = Descape(line.Substring(start, end - start));
                        result.labels.Add(new label() { color = color, index = index, Text = Text });
                    }
                    if (line.Trim().StartsWith("<note "))
                    {
                        int start = line.IndexOf("player=\"") + "player=\"".Length;
                        int end = line.IndexOf("\"", start + 1);
                        // Only the player name and the note text are descaped; label and update
                        // are kept exactly as read.
                        string player = Descape(line.Substring(start, end - start));
                        start = line.IndexOf("label=\"") + "label=\"".Length;
                        end = line.IndexOf("\"", start + 1);
                        string label = line.Substring(start, end - start);
                        start = line.IndexOf("update=\"") + "update=\"".Length;
                        end = line.IndexOf("\"", start + 1);
                        string update = line.Substring(start, end - start);
                        string note = "";
                        // Each pass sets start just past the first '>' on the current line, which
                        // is 0 when the line has none, and looks for the closing tag only when a
                        // '>' exists. Cases: "<note ...>abc</note>" gives "abc"; "<note
                        // ...></note>" has start equal to end and gives ""; "<note ...>a" adds "a"
                        // plus CRLF and moves on, a continuation line "b" is added whole, and
                        // "c</note>" has its '>' after the tag, so the text before the tag is
                        // taken, giving "a\r\nb\r\nc".
                        while (true)
                        {
                            start = line.IndexOf(">") + ">".Length;
                            end = -1;
                            if (start > 0)
                            {
                                end = line.IndexOf("</note>");
                            }
                            // Start equal to end means nothing lies between the opening tag and
                            // the closing tag.
                            if (start == end) // this is how it is stored as an ampty line
                            {
                                break;
                            }
                            else if (end != -1)// </note> found
                            {
                                if (start == -1) // in the event that the file was corrupted with odd char
                                {
                                    start = 0;
                                }
                                if (end > start)
                                {
                                    note += line.Substring(start, end - start);
                                    break;
                                }
                                else
                                {
                                    // The closing tag comes before the first '>' on this line, so
                                    // this is a continuation line; e.g. a final line that is just
                                    // "</note>" adds nothing and leaves the earlier CRLF in place.
                                    note += line.Substring(0, end);
                                    break;
                                }
                            }
                            else //not contain </note>
                            {
                                if (start == -1)
                                {
                                    note += line + "\r\n"; // maintain the empty lines
                                }
                                else
                                {
                                    note += line.Substring(start) + "\r\n";
                                }
                                // Steps to the next line; a note with no closing tag before the
                                // end of the file makes this index go out of range, and that
                                // exception leaves LoadFile.
                                line = fullFile[++row];
                                continue;
                            }
                        }
                        // The joined text is descaped once, after all its lines are gathered.
                        result.notes.Add(new note() { label = label, Note = Descape(note), player = player, update = update });
                    }
                }
                return result;
            }
            catch (FileNotFoundException) // no notes file yet: start an empty one
            {
                // Only a missing file is handled; parse errors such as a failed Substring
                // propagate, which DetectStarsNotesFile relies on to skip files that are not notes
                // files.
                return new PokerStarsNotes();
            }
        }

        /// <summary>
        /// Builds the whole document in memory and overwrites the file with a single write; labels
        /// always come before notes.
        /// </summary>
        public void SaveFile(string fileName, bool isLogging = false)
        {
            StringBuilder sb = new StringBuilder(
@"<?xml version=""1.0"" encoding=""UTF-8""?>
<notes version=""1"">
	<labels>
");
            foreach (label label in labels)
            {
                // Only the label text is escaped; id and colour are written as stored.
                sb.Append("\t\t<label id=\"" + label.index + "\" color=\"" + label.color + "\">" + Escape(label.Text) + "</label>\r\n");
            }
            sb.Append("\t</labels>\r\n");

            // notes.ToArray() copies the list, and the copy or the sort can still throw if the
            // list is changed meanwhile; the catch waits 10 ms and the pass starts over with an
            // empty noteList. sb only receives a fully built list, so a failed pass leaves no
            // partial notes, and the loop exits only after a pass succeeds.
            while (true)
            {
                StringBuilder noteList = new StringBuilder();
                try // if the FileNotes list has been altered as the notes are being sorted may crash
                {
                    noteList = new StringBuilder();
                    foreach (note note in notes.ToArray().OrderBy(n => n.player))
                    {
                        int i;
                        // E.g. label "3" or "-1" is written, while a label of "" or "abc" or an
                        // empty player drops that note from the output.
                        if (int.TryParse(note.label, out i) && note.player != "") // do not allow tilt-15 come in (I think this smashed the nots file)
                        {
                            // Player and text are escaped; label and update are written as stored.
                            noteList.Append("\t<note player=\"" + Escape(note.player) + "\" label=\"" + note.label + "\" update=\"" + note.update +
                                "\">" + Escape(note.Note) + "</note>\r\n");
                        }
                    }
                    sb.Append(noteList.ToString());
                }
                catch
                {
                    Thread.Sleep(10);
                    continue;
                }
                break;
            }
            sb.Append("</notes>");
            Logger.WriteLog("saving stars color file: " + fileName + "\r\n\r\n" + sb.ToString());
            // File.WriteAllText writes UTF-8 without a byte order mark, matching the encoding the
            // header declares.
            File.WriteAllText(fileName, sb.ToString());
        }

        public string Sanitize(string text)
        {
            // SecurityElement.Escape escapes the five XML special characters, and the apostrophe
            // entity is then turned back into a plain apostrophe.
            return SecurityElement.Escape(text).Replace("&apos;", "'");
        }

        static string Escape(string input)
        {
            // The ampersand is replaced first so that the '&' of entities added afterwards is not
            // escaped again; apostrophes stay as they are. E.g. a<b&c becomes a&lt;b&amp;c.
            return input.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        static string Descape(string input)
        {
            // Reverses Escape with &amp; decoded last, so a stored &amp;lt; becomes &lt; rather
            // than <; other entities, such as &apos; or numeric ones, pass through unchanged.
            return input.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"").Replace("&amp;", "&");
        }

        /// <summary>
        /// One label definition; its index is the id that note.label refers to, both kept as
        /// strings.
        /// </summary>
        [Serializable]
        public class label
        { // <label id="0" color="Yellow">Fish</label>
            [XmlAttribute("index")]
            public string index { get; set; }
            [XmlAttribute("color")]
            public string color { get; set; }
            [XmlText]
            public string Text { get; set; }
        }

        /// <summary>
        /// One player's note: label holds a label id and update the stamp as read, both strings.
        /// </summary>
        [Serializable]
        public class note
        {
            [XmlAttribute("player")]
            public string player { get; set; }
            [XmlAttribute("label")]
            public string label { get; set; }
            [XmlAttribute("update")]
            public string update { get; set; }
            [XmlText]
            public string Note { get; set; }
        }

        /// <summary>
        /// Inverse of MapLabelToColor for the eight ids 0 to 7; any other name, null included, maps
        /// to 0, so unknown colours come back as "Yellow".
        /// </summary>
        public static int MapColorToLabel(string color)
        {
            switch (color)
            {
                case "Yellow": return 0;
                case "LimeGreen": return 1;
                case "LightBlue": return 2;
                case "Blue": return 3;
                case "DarkBlue": return 4;
                case "Purple": return 5;
                case "Red": return 6;
                case "Orange": return 7;
                default: return 0;// for unknown assume vilage
            }
        }

        /// <summary>
        /// Ids outside 0 to 7 fall back to "Yellow", the name for id 0.
        /// </summary>
        public static string MapLabelToColor(int label)
        {
            switch (label)
            {
                case 0: return "Yellow";
                case 1: return "LimeGreen";
                case 2: return "LightBlue";
                case 3: return "Blue";
                case 4: return "DarkBlue";
                case 5: return "Purple";
                case 6: return "Red";
                case 7: return "Orange";
                default: return "Yellow";// for unknown assume vilage
            }
        }

        /// <summary>
        /// Unlike the other two maps, an id outside 0 to 7 throws instead of falling back.
        /// </summary>
        public static string MapLabelToAsciiColor(int label)
        {
            switch (label)// asci colors need to be the outside HTML colors (reverse) compaired to xml color <FF30E338>...</FF***> 
            {
                case 0: return "FFFF";
                case 1: return "30FF97";
                case 2: return "E1FF80";
                case 3: return "FF9B30";
                case 4: return "FF304E";
                case 5: return "FF30D7";
                case 6: return "303EFF";
                case 7: return "1985FF";
                default: throw new Exception("unsupported label");
            }
        }

        /// <summary>
        /// Marks the attempt and saves the settings before searching, so the attempt is recorded
        /// even when nothing is found or the search throws; the outer catch swallows every
        /// exception.
        /// </summary>
        public static void DetectStarsNotesFile(CaddySettings settings)
        {
            try
            {
                string pokerStarsFolderPath = "";
                settings.AttemptedNoteFileAutoDetect = true;
                settings.Save();
                OperatingSystem os = Environment.OSVersion;
                // Major version 5 checks two fixed program folders in turn; if neither exists the
                // path stays "" and Directory.Exists below fails, ending the search without a
                // result.
                if (os.Version.Major == 5)// windows xp (and related) formerly problematic with Pokerstars seemed to have problems seeing the local machines programs are
                {
                    // so it is hard coded
                    if (Directory.Exists(@"c:\program files\pokerstars"))
                    {
                        pokerStarsFolderPath = @"c:\program files\pokerstars";
                    }
                    else if (Directory.Exists(@"c:\program files (x86)\pokerstars"))
                    {
                        pokerStarsFolderPath = @"c:\program files (x86)\pokerstars";
                    }
                }
                else// windows Vista and later
                {
                    // The identity name may carry a domain prefix; only the part after the last
                    // backslash is kept, e.g. "PC\name" gives "name".
                    string user = WindowsIdentity.GetCurrent().Name;
                    user = user.Split('\\')[user.Split('\\').Length - 1];
                    pokerStarsFolderPath = @"c:\users\" + user + "\\AppData\\Local\\PokerStars\\";
                }

                if (Directory.Exists(pokerStarsFolderPath))
                {
                    DirectoryInfo d = new DirectoryInfo(pokerStarsFolderPath);
                    FileInfo[] Files = d.GetFiles("*.xml");
                    foreach (FileInfo file in Files)
                    {
                        // Skipped by name suffix, which also catches names such as myserver.xml.
                        if (!file.Name.EndsWith(@"server.xml") && !file.Name.EndsWith(@"client.xml"))
                        {
                            try// try opening the file as a test
                            {
                                using (XmlReader reader = XmlReader.Create(file.FullName))
                                    if (!reader.IsStartElement("notes")) continue; // LoadFile reads any xml file, so look for the notes root first
                                // The first file with a notes root element that LoadFile parses
                                // without throwing is taken, in the order GetFiles returns;
                                // LoadFile also copies each file it tries into note_backups.
                                LoadFile(file.FullName);
                                settings.StarsNotes = file.FullName;// if it works set it
                                settings.Save();
                                return;
                            }
                            catch // session information storage and such
                            {
                                // move on to the next file it is not our file
                            }
                        }
                    }
                }
            }
            catch // nothing we can do fail silently
            {
            }
        }
    }
}
