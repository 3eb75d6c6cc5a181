/*
 * Hands come from one of two sources. Folder mode parses every text file up front. Database mode
 * reads CurrentDatabase in batches of up to BatchSize rows that come after four last-processed
 * ids, one for each of the four game and table-type pairs. Each batch is filtered, then queued in
 * a BlockingCollection that worker threads drain, parsing each hand and raising handReady. The
 * single thread that Start creates runs Run, while Pause and Stop only set volatile flags that
 * this thread and the workers poll. Streamer holds the resume ids and the progress counts that
 * PercentComplete reads. Only after a whole batch is handed on are the ids advanced and
 * requestPersist raised.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using RennoRio.Business.Database;

namespace RennoRio.Business
{
    /// <summary>
    /// Streams hands, from the host's databases or from a folder of hand-history files, to the
    /// handReady subscribers on up to threadCount worker threads. After each batch it raises
    /// requestPersist; the main note process then keeps looking for new hands until stopped.
    /// </summary>
    public class HandProcessor
    {
        /// <summary>
        /// The most rows taken per read. Ids advance only after the whole batch, so a stop part way
        /// through leaves the batch to be read again.
        /// </summary>
        private const int BatchSize = 500;
        /// <summary>
        /// Sleep between reads when a main note process finds no new hands.
        /// </summary>
        private const int NewHandsPollMilliseconds = 1000;

        public event EventHandler<HandReadyEventArgs> handReady;
        public event EventHandler<EventArgs> requestPersist;
        public event EventHandler<EventArgs> requestLastHands;

        private readonly int threadCount;
        private readonly DirectoryInfo directory;
        private readonly bool isResume;
        private readonly bool isUseFilters;
        private readonly bool isTournamentHands;
        private readonly bool isCashHands;
        private readonly bool isProcessHoldem;
        private readonly bool isProcessOmaha;
        private readonly List<Sites> allowedSites;
        private readonly List<decimal> allowedStakes;
        private readonly DateTime minimumDate;
        private readonly DateTime maximumDate;
        private readonly bool isMainNoteProcess;

        private Thread thread;
        /// <summary>
        /// Volatile because callers set these flags while Run and the worker threads read them.
        /// </summary>
        private volatile bool isStopping;
        private volatile bool isPaused;
        /// <summary>
        /// Both are reset at the start of each batch, so HandsPerSecond covers the current batch
        /// only; the workers increment processedInBatch through Interlocked.
        /// </summary>
        private DateTime batchStart;
        private long processedInBatch;

        public Streamer Streamer { get; protected set; }
        public List<AbstractPostgre> Databases { get; protected set; }
        public AbstractPostgre CurrentDatabase { get; protected set; }

        /// <summary>
        /// The last hand ids processed, per game and table type; hands after them are read next.
        /// </summary>
        public long CurrentHoldemCash { get { return Streamer.CurrentHoldemCash; } set { Streamer.CurrentHoldemCash = value; } }
        public long CurrentHoldemTournament { get { return Streamer.CurrentHoldemTournament; } set { Streamer.CurrentHoldemTournament = value; } }
        public long CurrentOmahaCash { get { return Streamer.CurrentOmahaCash; } set { Streamer.CurrentOmahaCash = value; } }
        public long CurrentOmahaTournament { get { return Streamer.CurrentOmahaTournament; } set { Streamer.CurrentOmahaTournament = value; } }

        /// <summary>
        /// File mode: every hand in the directory's hand-history files, once.
        /// </summary>
        public HandProcessor(List<AbstractPostgre> databases, DirectoryInfo directory, int threadCount, bool isLogging)
            : this(databases, threadCount)
        {
            this.directory = directory;
        }

        /// <summary>
        /// Database mode: the hands of the current database after the last processed ids.
        /// </summary>
        public HandProcessor(int threadCount, bool isTurboMode, List<AbstractPostgre> databases, bool isResume, bool isLogging, bool isUseFilters, bool isTournamentHands, bool isCashHands, bool isProcessHoldem, bool isProcessOmaha, List<Sites> allowedSites, List<decimal> allowedStakes, DateTime minimumDate, DateTime maximumDate, bool isMainNoteProcess)
            : this(databases, threadCount)
        {
            this.isResume = isResume;
            this.isUseFilters = isUseFilters;
            this.isTournamentHands = isTournamentHands;
            this.isCashHands = isCashHands;
            this.isProcessHoldem = isProcessHoldem;
            this.isProcessOmaha = isProcessOmaha;
            // A null list becomes empty, which IsAllowed treats as allowing any site or stake.
            this.allowedSites = allowedSites ?? new List<Sites>();
            this.allowedStakes = allowedStakes ?? new List<decimal>();
            this.minimumDate = minimumDate;
            this.maximumDate = maximumDate;
            this.isMainNoteProcess = isMainNoteProcess;
        }

        private HandProcessor(List<AbstractPostgre> databases, int threadCount)
        {
            Databases = databases;
            CurrentDatabase = databases.FirstOrDefault();
            // A count of zero or less still gives one worker.
            this.threadCount = Math.Max(1, threadCount);
            Streamer = new Streamer();
        }

        /// <summary>
        /// 0 while gathering, then the share of the gathered hands processed; 100 when caught up.
        /// </summary>
        public int PercentComplete
        {
            get
            {
                if (Streamer.State == StreamStates.StartingUp)
                    return 0;
                if (Streamer.TotalHands == 0)
                    return 100;
                // Min caps the result at 100 if processed ever runs past the total. For example,
                // 250 of 1000 gives 25, and 1200 of 1000 gives 100.
                return (int)(Math.Min(Streamer.TotalProcessed, Streamer.TotalHands) * 100 / Streamer.TotalHands);
            }
        }

        public double HandsPerSecond
        {
            get
            {
                double seconds = (DateTime.Now - batchStart).TotalSeconds;
                // 0 until time has passed since the batch began. For example, 500 hands in 2
                // seconds gives 250.
                return seconds <= 0 ? 0 : Interlocked.Read(ref processedInBatch) / seconds;
            }
        }

        public bool IsRunning
        {
            // A paused or stopping processor reports false even while its thread is alive.
            get { return thread != null && thread.IsAlive && !isPaused && !isStopping; }
        }

        public void Start()
        {
            // A live thread is only unpaused; no second thread is started.
            if (thread != null && thread.IsAlive)
            {
                isPaused = false;
                return;
            }
            isStopping = false;
            isPaused = false;
            thread = new Thread(Run) { IsBackground = true, Name = "HandProcessor" };
            thread.Start();
        }

        public void Pause()
        {
            isPaused = true;
        }

        public void Unpause()
        {
            isPaused = false;
        }

        /// <summary>
        /// Ends the stream; called from outside it waits for the stream to end.
        /// </summary>
        public virtual void Stop()
        {
            isStopping = true;
            Thread running = thread;
            // The wait is skipped on the processor thread or a worker, judged by thread name,
            // because Run waits for the workers and a thread cannot wait for its own end. From any
            // other thread it waits at most 30 seconds.
            if (running != null && running != Thread.CurrentThread && !Thread.CurrentThread.Name.In("HandProcessor", "HandWorker"))
                running.Join(30000);
        }

        public void Terminate()
        {
            Stop();
        }

        public void FireError(Exception ex, string handText)
        {
            Logger.WriteError("error processing hand: " + ex.Message + "\r\n" + ex.StackTrace + "\r\n" + handText);
        }

        private void Run()
        {
            try
            {
                // PercentComplete reads 0 until the first total is known.
                Streamer.State = StreamStates.StartingUp;
                if (directory != null)
                {
                    RunFiles();
                    return;
                }

                // Its handlers run before the first read, so ids they set through the Current
                // properties are where reading begins.
                if (isResume && requestLastHands != null)
                    requestLastHands(this, EventArgs.Empty);

                while (!isStopping)
                {
                    WaitWhilePaused();
                    List<StreamedHand> batch = CurrentDatabase.GetHandsToProcess(CurrentHoldemCash, CurrentHoldemTournament, CurrentOmahaCash, CurrentOmahaTournament, BatchSize);
                    // The total is set on the first pass and after every non-empty batch as
                    // processed so far plus rows still waiting. For example, 500 processed and
                    // 1200 waiting gives 1700.
                    if (Streamer.State == StreamStates.StartingUp || batch.Count > 0)
                        Streamer.TotalHands = Streamer.TotalProcessed + CurrentDatabase.CountHandsToProcess(CurrentHoldemCash, CurrentHoldemTournament, CurrentOmahaCash, CurrentOmahaTournament);
                    Streamer.State = StreamStates.Processing;

                    if (batch.Count > 0)
                    {
                        // Hands that fail the filters are not handed on, but they are counted as
                        // processed through the skipped count.
                        List<WorkItem> allowed = batch.Where(IsAllowed).Select(h => new WorkItem { Row = h, Text = h.HandHistory }).ToList();
                        ProcessBatch(allowed, batch.Count - allowed.Count);
                        // Stopping mid-batch leaves the ids where they were, even though workers
                        // may already have handed on part of the batch.
                        if (isStopping)
                            break;
                        // Every row advances the ids, filtered ones too, so skipped hands are not
                        // read again.
                        foreach (StreamedHand hand in batch)
                            Advance(hand);
                        OnRequestPersist();
                        continue;
                    }

                    // A process that is not the main note process ends once it has caught up.
                    if (!isMainNoteProcess)
                        break;
                    Thread.Sleep(NewHandsPollMilliseconds);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the stream; it is logged without hand text.
                FireError(ex, "");
            }
            finally
            {
                // A main note process that ends through an exception, without a stop, keeps its
                // current state instead of Finished.
                if (!isMainNoteProcess || isStopping)
                    Streamer.State = StreamStates.Finished;
            }
        }

        private void RunFiles()
        {
            List<WorkItem> hands = new List<WorkItem>();
            // Only .txt files directly in the folder are read. All of them are parsed before the
            // first hand is handed on, so TotalHands is exact.
            foreach (FileInfo file in directory.GetFiles("*.txt"))
            {
                foreach (Hand hand in HandHistoryParser.ParseAll(File.ReadAllText(file.FullName)))
                    hands.Add(new WorkItem { Hand = hand, Text = hand.Text });
            }
            Streamer.TotalHands = hands.Count;
            Streamer.State = StreamStates.Processing;
            ProcessBatch(hands, 0);
            // File mode advances no ids; persistence is requested once, unless a stop came.
            if (!isStopping)
                OnRequestPersist();
        }

        /// <summary>
        /// Parses and hands on each hand on the worker threads; skipped hands count as processed.
        /// </summary>
        private void ProcessBatch(List<WorkItem> hands, int skipped)
        {
            batchStart = DateTime.Now;
            Interlocked.Exchange(ref processedInBatch, 0);
            // Skipped hands are added up front, so percentages include them straight away.
            Streamer.TotalProcessed += skipped;

            // The queue is filled and closed before the workers start, so each worker's consuming
            // loop ends once the queue is empty.
            BlockingCollection<WorkItem> queue = new BlockingCollection<WorkItem>();
            foreach (WorkItem hand in hands)
                queue.Add(hand);
            queue.CompleteAdding();

            List<Thread> workers = new List<Thread>();
            // One worker per hand, up to threadCount, and at least one. For example, 8 threads
            // with 3 hands start 3 workers, and an empty list starts 1 that exits at once.
            for (int i = 0; i < Math.Min(threadCount, Math.Max(1, hands.Count)); i++)
            {
                Thread worker = new Thread(() => Work(queue)) { IsBackground = true, Name = "HandWorker" };
                workers.Add(worker);
                worker.Start();
            }
            // Waiting for every worker means the batch is fully handed on before Run advances ids
            // or raises requestPersist.
            foreach (Thread worker in workers)
                worker.Join();
        }

        private void Work(BlockingCollection<WorkItem> queue)
        {
            foreach (WorkItem item in queue.GetConsumingEnumerable())
            {
                WaitWhilePaused();
                // On stop each worker returns, leaving the rest of the queue unhandled.
                if (isStopping)
                    return;
                // Counted before it is handed on, so that the last hand of a stream is handed on
                // at 100 percent.
                Interlocked.Increment(ref processedInBatch);
                // A property increment is not atomic, and several workers share Streamer, hence
                // the lock.
                lock (Streamer)
                {
                    Streamer.TotalProcessed++;
                }
                try
                {
                    Hand hand = item.Hand;
                    // Database rows carry only text, so they are parsed here and given the row's
                    // id; file hands were already parsed in RunFiles.
                    if (hand == null)
                    {
                        hand = HandHistoryParser.Parse(item.Text);
                        hand.ID = item.Row.ID;
                    }
                    // Copying the delegate first keeps a subscriber leaving between the check and
                    // the call from causing a null call.
                    EventHandler<HandReadyEventArgs> handler = handReady;
                    if (handler != null)
                        handler(this, new HandReadyEventArgs { Hand = hand });
                }
                catch (Exception ex)
                {
                    // A parse or handler error is logged with the hand's text, and the worker
                    // moves on to the next hand.
                    FireError(ex, item.Text);
                }
            }
        }

        private void WaitWhilePaused()
        {
            // Polls every 50 milliseconds and returns at once on stop.
            while (isPaused && !isStopping)
                Thread.Sleep(50);
        }

        private void OnRequestPersist()
        {
            EventHandler<EventArgs> handler = requestPersist;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Hold'em and Omaha as their settings say; table type, site, stakes and dates only when
        /// the filters are on.
        /// </summary>
        private bool IsAllowed(StreamedHand hand)
        {
            // Any game type other than Holdem is judged by the Omaha setting.
            if (hand.GameType == GameTypes.Holdem ? !isProcessHoldem : !isProcessOmaha)
                return false;
            if (!isUseFilters)
                return true;
            // Any table type other than Cash is judged by the tournament setting.
            if (hand.TableType == TableTypes.Cash ? !isCashHands : !isTournamentHands)
                return false;
            if (allowedSites.Count > 0 && !allowedSites.Contains(hand.Site))
                return false;
            // Stakes match on the exact big blind.
            if (allowedStakes.Count > 0 && !allowedStakes.Contains(hand.BigBlind))
                return false;
            // Both date bounds are inclusive.
            return hand.Time >= minimumDate && hand.Time <= maximumDate;
        }

        private void Advance(StreamedHand hand)
        {
            // Math.Max means an id never moves backward, so the order of rows in a batch does not
            // matter. Non-Holdem goes to the Omaha ids, and non-Cash to the tournament ids.
            if (hand.GameType == GameTypes.Holdem && hand.TableType == TableTypes.Cash)
                CurrentHoldemCash = Math.Max(CurrentHoldemCash, hand.ID);
            else if (hand.GameType == GameTypes.Holdem)
                CurrentHoldemTournament = Math.Max(CurrentHoldemTournament, hand.ID);
            else if (hand.TableType == TableTypes.Cash)
                CurrentOmahaCash = Math.Max(CurrentOmahaCash, hand.ID);
            else
                CurrentOmahaTournament = Math.Max(CurrentOmahaTournament, hand.ID);
        }
    }

    /// <summary>
    /// A hand to hand on: a row of the host's hands table, or a hand read from a file.
    /// </summary>
    internal class WorkItem
    {
        public StreamedHand Row { get; set; }
        public string Text { get; set; }
        public Hand Hand { get; set; }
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
