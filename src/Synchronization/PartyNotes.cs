/*
 * Reads and writes a plain-text notes file in which each entry is a player name, a tilde and the
 * note, ended by '>'. LoadFile first copies the file into a note_backups folder beside it, then
 * splits the text; SaveFile rebuilds the whole file from Notes and overwrites it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace NoteCaddy.Business.Synchronization
{
    public class PartyNotes
    {
        public List<PNote> Notes { get; set; }

        public static PartyNotes LoadFile(string fileName)
        {
            var f = new FileInfo(fileName);
            if (!Directory.Exists(f.DirectoryName + @"\note_backups"))// backup the notes file
            {
                Directory.CreateDirectory(f.DirectoryName + @"\note_backups");
            }
            // Ticks give each load its own backup name, so backups accumulate; a missing notes
            // file makes this copy throw before anything is read.
            File.Copy(f.FullName, f.DirectoryName + @"\note_backups\bak" + DateTime.Now.Ticks + ".txt");

            string allNotes = File.ReadAllText(fileName);
            PartyNotes result = new PartyNotes();
            result.Notes = new List<PNote>();
            string[] notes = allNotes.Split('>');
            foreach (string note in notes)
            {
                // Splits at the first tilde only, so a note may contain tildes; pieces with none,
                // such as the empty text after the final '>', are skipped.
                int i = note.IndexOf("~");
                if (i != -1)
                {
                    PNote p = new PNote();
                    p.Player = note.Substring(0, i);
                    p.Note = note.Substring(i + 1);
                    result.Notes.Add(p);
                }
            }
            return result;
        }

        public void SaveFile(string fileName)
        {
            string text = "";
            foreach (PNote note in Notes)
            {
                // Only the note is trimmed; e.g. note "x\r\n" is written as "name~x>".
                text += (note.Player + "~" + note.Note.Trim() + ">");
            }
            using (StreamWriter sw = new StreamWriter(fileName, false))
            {
                sw.Write(text);
            }
        }

        public class PNote
        {
            public string Player { get; set; }
            public string Note { get; set; }
        }
    }
}
