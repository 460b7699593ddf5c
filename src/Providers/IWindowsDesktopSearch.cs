using System.Windows;

namespace Providers
{
    /// <summary> Windows desktop search (WDS) interface. </summary>
    public interface IWindowsDesktopSearch
    {
        bool IsActive { get; }
        void Configure();
        /// <summary>
        /// Takes the application's language directory.
        /// </summary>
        void Download(string appLangDir);
    }
}
