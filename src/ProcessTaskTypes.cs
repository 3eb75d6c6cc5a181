/*
 * Lists the kinds of processing task, each fixed to an integer value from zero through eight.
 */
namespace NoteCaddy.Business
{
        public enum ProcessTaskTypes
        {
            RemoveNotes = 0,
            CreateNotes = 1,
            RemoveColors = 2,
            CreateColors = 3,
            ClearNotes = 4,
            SynchronizeNotes = 5,
            ExportToText = 6,
            UpdateGroupings = 7,
           CreateNotesFromFiles = 8
        }
    
}
