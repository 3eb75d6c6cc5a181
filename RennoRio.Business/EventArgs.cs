using System;

namespace RennoRio.Business
{
    public class GlobalLogEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    public class HandReadyEventArgs : EventArgs
    {
        public Hand Hand { get; set; }
    }

    /// <summary>
    /// A request for one of the host's stats of a player; the host sets IsFound and ReturnedValue.
    /// </summary>
    public class HM2StatValueRequestEventArgs : EventArgs
    {
        public string PlayerName { get; set; }
        public int Site { get; set; }
        public string RequestedStat { get; set; }
        public bool IsFound { get; set; }
        public decimal ReturnedValue { get; set; }
    }
}
