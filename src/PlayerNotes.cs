/*
 * Holds the state shared by the partial PlayerNotes class: a model, a loaded-notes handler, a list
 * of player table notes with a lock object, and a timer.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using RennoRio.Business;
using NoteCaddy.Business;

namespace NoteCaddy.Business
{    
    public partial class PlayerNotes
    {
        CaddyModel model;                
        EventHandler<PlayerNotesLoadedEventArgs> playerNotesUpdatedHandler;        
        List<PlayerTableNote> playerTableNotes;
        object playerTableNoteLock;        
        DispatcherTimer tmrClearPlayerTableNotes;
    }
}
