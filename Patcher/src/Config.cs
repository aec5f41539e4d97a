using System.Configuration;

namespace Patcher
{
    /// <summary>
    /// The launcher's settings, read from appSettings in Patcher.exe.config.
    /// </summary>
    public class Config
    {
        /// <summary>Base URL of the patch server, ending in "/".</summary>
        public string PatchURL { get; } = ConfigurationManager.AppSettings["PatchURL"];

        /// <summary>Local file that the downloaded patch list is written to, then read and deleted.</summary>
        public string PatchList { get; } = ConfigurationManager.AppSettings["PatchList"];

        /// <summary>The game's executable, started by Play and looked for by "already running".</summary>
        public string GameBinary { get; } = ConfigurationManager.AppSettings["GameBinary"];

        public string HomepageURL { get; } = ConfigurationManager.AppSettings["HomepageURL"];

        public string discord { get; } = ConfigurationManager.AppSettings["discord"];
    }
}
