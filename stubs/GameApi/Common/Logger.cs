// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Common
{
    public interface ILogger
    {
        void Notification(string message, params object[] args);
        void Event(string message, params object[] args);
        void Warning(string message, params object[] args);
        void Warning(Exception e);
        void Error(string message, params object[] args);
        void Error(Exception e);
        void Debug(string message, params object[] args);
        void StoryEvent(string message);
        void VerboseDebug(string message, params object[] args);
    }

    /// <summary>Writes each entry to standard output and keeps it, so a run or a test can read what was logged.</summary>
    public class Logger : ILogger
    {
        /// <summary>
        /// Shared by every Logger instance and never cleared here, so it grows for the whole
        /// process; the game writes its entries to log files instead of keeping them in memory.
        /// </summary>
        public static readonly List<string> Entries = new();
        private readonly string source;

        public Logger(string source) { this.source = source; }

        private void Log(string level, string message, object[] args)
        {
            string line = $"[{source}] {level}: {(args == null || args.Length == 0 ? message : string.Format(message, args))}";
            lock (Entries) Entries.Add(line);
            Console.WriteLine(line);
        }

        public void Notification(string message, params object[] args) => Log("Notification", message, args);
        public void Event(string message, params object[] args) => Log("Event", message, args);
        public void Warning(string message, params object[] args) => Log("Warning", message, args);
        public void Warning(Exception e) => Log("Warning", e.ToString(), null);
        public void Error(string message, params object[] args) => Log("Error", message, args);
        public void Error(Exception e) => Log("Error", e.ToString(), null);
        public void Debug(string message, params object[] args) => Log("Debug", message, args);
        public void StoryEvent(string message) => Log("StoryEvent", message, null);
        public void VerboseDebug(string message, params object[] args) => Log("VerboseDebug", message, args);
    }
}
