using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RennoRio.Business;
using RennoRio.Business.Database;
using System.Windows;

namespace NoteCaddy.Business
{
    /// <summary>
    /// Caches player notes for quick access
    /// </summary>
    // Class used to handle all the cached data for the current server
    public partial class NoteCache
    {
        // list of all badges currently being requested
        public ConcurrentQueue<string> RequestedBadges;

        private CaddyModel model;

        // queue of all players requested so they can be loaded in the background
        private Queue<int> requestedPlayers;
        private Queue<string> requestedPlayersEx;
        private List<int> announcedPlayers;
        // database connection for querying stuff
        private AbstractPostgre db;
        // current loading progress
        private int progress;
        // cache for the player data
        private List<Player> cachedPlayers;
        private Dictionary<string, List<NoteDetails>> cachedPlayersEx;

        public Dictionary<string, List<Badge>> CachedBadges;

        // handler to call once the player data is loaded
        private EventHandler<PlayerNotesLoadedEventArgs> playersLoaded;
    }
}
