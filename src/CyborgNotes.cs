/*
 * Holds in-memory notes per player id, with every change serialized on borgLock. For a player,
 * AddCyborgNote keeps only notes from the same hand whose priority is at least the new note's,
 * then appends the new one.
 */
using System;
using System.Collections.Generic;

using RennoRio.Business;

namespace NoteCaddy.Business
{
    public class CyborgNotes
    {
        private Dictionary<int, List<NoteDetails>> cyborgNotes;
        private object borgLock;

        public CyborgNotes()
        {
            this.cyborgNotes = new Dictionary<int, List<NoteDetails>>();
            this.borgLock = new object();
        }

        public void ClearAllCyborgNotes()
        {
            lock (this.borgLock)
            {
                this.cyborgNotes = new Dictionary<int, List<NoteDetails>>();
            }
        }

        public List<NoteDetails> GetPlayerCyborgNotes(int playerID)
        {
            var retVal = new List<NoteDetails>();
            try
            {
                lock (this.borgLock)
                {
                    if (this.cyborgNotes.ContainsKey(playerID))
                    {
                        // A copy is returned so that later adds or removes do not change the
                        // caller's list.
                        retVal = new List<NoteDetails>(this.cyborgNotes[playerID]);
                    }
                }
            }
            catch (Exception) { }

            return retVal;
        }

        public void AddCyborgNote(int playerID, NoteDetails nd)
        {
            try
            {
                lock (this.borgLock)
                {
                    if (!this.cyborgNotes.ContainsKey(playerID))
                    {
                        this.cyborgNotes.Add(playerID, new List<NoteDetails>());
                    }
                    // Example: stored notes for hand 7 with priorities 2 and 5 plus a new hand-7
                    // note of priority 3 leave 5 and 3, while a new note for hand 8 removes both
                    // first.
                    var removeList = new List<NoteDetails>();
                    foreach (var note in this.cyborgNotes[playerID])
                    {
                        if (note.LastHand.ID != nd.LastHand.ID ||
                            note.Definition.NotePriority < nd.Definition.NotePriority)
                        {
                            removeList.Add(note);
                        }
                    }
                    foreach (var r in removeList)
                    {
                        this.cyborgNotes[playerID].Remove(r);
                    }
                    this.cyborgNotes[playerID].Add(nd);
                    //cap the stored players at 1000 to prevent a memory leak
                    if (this.cyborgNotes.Count > 1000)
                    {
                        this.cyborgNotes.Clear();
                    }                    
                }
            }
            catch (Exception) { }
        }

        public void RemoveCyborgNote(int playerID, NoteDetails nd)
        {
            lock (this.borgLock)
            {
                if (this.cyborgNotes.ContainsKey(playerID))
                {
                    // Removal uses NoteDetails equality; an unknown player or a note that is not
                    // stored changes nothing.
                    this.cyborgNotes[playerID].Remove(nd);
                }                
            }
        }
    }
}
