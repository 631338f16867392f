// Stand-in for the loader's log source (BepInEx.Logging): each line goes to standard output with
// its level and source, as the loader's console shows it.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data)
        {
            foreach (var line in (data?.ToString() ?? "").Split('\n'))
                Console.Out.WriteLine($"[{level}:{SourceName}] {line.TrimEnd('\r')}");
        }
    }
}
