using System.Collections.ObjectModel;

namespace Cyrofen.Utilities
{
    /// <summary>
    /// A content disc of the application's media; Database names its clip-art database file, or is
    /// null when it has none.
    /// </summary>
    public class Disc
    {
        public string Database { get; set; }
    }

    /// <summary>
    /// The content discs that come with the application.
    /// </summary>
    public class MediaCollection : Collection<Disc>
    {
    }

    /// <summary>
    /// The running application's installation facts. The host sets each of them at start-up, and
    /// the providers read them through GetInstance.
    /// </summary>
    public class AppBoxInfo
    {
        private static readonly AppBoxInfo m_Instance = new AppBoxInfo();

        private AppBoxInfo()
        {
            Media = new MediaCollection();
        }

        public static AppBoxInfo GetInstance()
        {
            return m_Instance;
        }

        /// <summary>
        /// The application's language code, such as "EN".
        /// </summary>
        public string AppLangDir { get; set; }

        public bool CanUseInternet { get; set; }

        public MediaCollection Media { get; set; }

        public string AppInstalledContentDir { get; set; }

        /// <summary>
        /// The application's folder for the current language; its last name is the application's.
        /// </summary>
        public string AppCurrentLangAppFolder { get; set; }

        /// <summary>
        /// A folder relative to the user's application data folder.
        /// </summary>
        public string AppUserPathDir { get; set; }

        public string AppUserContentDir { get; set; }
    }
}
