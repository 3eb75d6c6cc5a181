using System;
using System.Collections.Generic;
using System.IO;
using RennoRio.Business.Database;

namespace RennoRio.Business
{
    /// <summary>
    /// Streams hands, from the host's databases or from a folder of hand-history files, to the
    /// handReady subscribers.
    /// </summary>
    public class HandProcessor
    {
        public event EventHandler<HandReadyEventArgs> handReady;
        public event EventHandler<EventArgs> requestPersist;
        public event EventHandler<EventArgs> requestLastHands;

        public Streamer Streamer { get; protected set; }
        public List<AbstractPostgre> Databases { get; protected set; }
        public AbstractPostgre CurrentDatabase { get; protected set; }
        public long CurrentHoldemCash { get; set; }
        public long CurrentHoldemTournament { get; set; }
        public long CurrentOmahaCash { get; set; }
        public long CurrentOmahaTournament { get; set; }

        /// <summary>
        /// File mode: every hand in the directory's hand-history files, once.
        /// </summary>
        public HandProcessor(List<AbstractPostgre> databases, DirectoryInfo directory, int threadCount, bool isLogging)
        {
            Databases = databases;
        }

        /// <summary>
        /// Database mode: the hands after the last processed ids of the current database.
        /// </summary>
        public HandProcessor(int threadCount, bool isTurboMode, List<AbstractPostgre> databases, bool isResume, bool isLogging, bool isUseFilters, bool isTournamentHands, bool isCashHands, bool isProcessHoldem, bool isProcessOmaha, List<Sites> allowedSites, List<decimal> allowedStakes, DateTime minimumDate, DateTime maximumDate, bool isMainNoteProcess)
        {
            Databases = databases;
        }

        public int PercentComplete
        {
            get { throw new NotImplementedException("issue 7: taking notes"); }
        }

        public double HandsPerSecond
        {
            get { throw new NotImplementedException("issue 7: taking notes"); }
        }

        public bool IsRunning
        {
            get { throw new NotImplementedException("issue 7: taking notes"); }
        }

        public void Start()
        {
            throw new NotImplementedException("issue 7: taking notes");
        }

        public void Pause()
        {
            throw new NotImplementedException("issue 7: taking notes");
        }

        public void Unpause()
        {
            throw new NotImplementedException("issue 7: taking notes");
        }

        public virtual void Stop()
        {
            throw new NotImplementedException("issue 7: taking notes");
        }

        public void Terminate()
        {
            throw new NotImplementedException("issue 7: taking notes");
        }

        public void FireError(Exception ex, string handText)
        {
            throw new NotImplementedException("issue 7: taking notes");
        }
    }

    /// <summary>
    /// Progress of a hand stream.
    /// </summary>
    public class Streamer
    {
        public StreamStates State { get; set; }
        public long TotalHands { get; set; }
        public long TotalProcessed { get; set; }
        public long CurrentHoldemCash { get; set; }
        public long CurrentHoldemTournament { get; set; }
        public long CurrentOmahaCash { get; set; }
        public long CurrentOmahaTournament { get; set; }
    }
}
