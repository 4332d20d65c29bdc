// Stand-in for the game host's engine: only the member that WorldConfigs reads, settable by the
// host's part.
namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// The game's data folder; the game's own Data folder lies one level above it.
        /// </summary>
        public static string dataPath { get; set; }
    }
}
