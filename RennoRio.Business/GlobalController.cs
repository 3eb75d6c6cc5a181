/*
 * Holds process-wide state in static properties: flags, limits, paths, the loaded definitions, the
 * database list and one shared PlayerLibrary. RequestGlobalLog forwards a message to whoever
 * subscribed to globalLogRequested. ErrorOccurred writes the message straight to the Logger.
 */
using System;
using System.Collections.Generic;
using RennoRio.Business.Database;

namespace RennoRio.Business
{
    /// <summary>
    /// State shared by the whole library: settings copied from CaddySettings, the loaded
    /// definitions and colour rules, the databases and the player library.
    /// </summary>
    public static class GlobalController
    {
        public static bool IsApplicationClosing { get; set; }
        public static bool IsLogging { get; set; }
        public static bool IsVerboseLogging { get; set; }
        public static bool IsHoldemAuthorized { get; set; }
        public static bool IsOmahaAuthorized { get; set; }
        public static bool IsPrintNetBigBlinds { get; set; }
        public static bool IsPrintAverageBigBlinds { get; set; }
        public static bool IsPrintPreflopRangeStoveStyle { get; set; }
        public static bool IsForceTurboProcessor { get; set; }
        public static bool IsForceDetailedGeneralStrength { get; set; }
        /// <summary>
        /// Nothing in this class sets a default, so these numbers read 0 until they are assigned.
        /// </summary>
        public static int MaximumCachedPlayers { get; set; }
        public static int MinimumOpportunitiesForDeviation { get; set; }
        public static string TargetLogPlayer { get; set; }
        public static string OutputPath { get; set; }
        public static string HemPopupsLocation { get; set; }
        public static decimal TimeApplyingDefinitions { get; set; }
        public static ApplicationMode ApplicationMode { get; set; }

        /// <summary>
        /// Rank of each note prefix (category), lowest first.
        /// </summary>
        public static Dictionary<string, int> OrderedPrefixes { get; set; }
        public static PlayerLibrary PlayerLibrary { get; set; }
        /// <summary>
        /// Unlike PlayerLibrary, this list and the other lists below stay null until they are
        /// assigned.
        /// </summary>
        public static List<AbstractPostgre> Databases { get; set; }
        public static List<ReadDescription> NoteDefinitions { get; set; }
        public static List<ColorDefinition> ActiveColorDefinitions { get; set; }

        public static event EventHandler<GlobalLogEventArgs> globalLogRequested;

        /// <summary>
        /// The static constructor runs before any member is first used, so PlayerLibrary is never
        /// null when first read.
        /// </summary>
        static GlobalController()
        {
            PlayerLibrary = new PlayerLibrary();
        }

        public static void RequestGlobalLog(string message)
        {
            // Copying the delegate to a local means a subscriber that unsubscribes between the
            // null check and the call cannot cause a NullReferenceException.
            EventHandler<GlobalLogEventArgs> handler = globalLogRequested;
            // With no subscribers the message is dropped. Otherwise handlers receive a null
            // sender, because the class is static.
            if (handler != null)
                handler(null, new GlobalLogEventArgs { Message = message });
        }

        public static void ErrorOccurred(string message)
        {
            // Errors skip the globalLogRequested event and go to the Logger only.
            Logger.WriteError(message);
        }
    }
}
