using System;

namespace MellaLor.Logging
{
    /// <summary>
    /// One log entry, written by Flogger as a structured object.
    /// </summary>
    public class FlogDetail
    {
        public string Product { get; set; }
        public string Location { get; set; }
        public string Layer { get; set; }
        public string Username { get; set; }
        public string Hostname { get; set; }
        public string Message { get; set; }
        public Exception Exception { get; set; }
    }
}
