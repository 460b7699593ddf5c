using System.Windows;

namespace Providers
{
    /// <summary>
    /// The source for template search results.
    /// </summary>
    public enum SearchSource { LocalAndOnline, LocalOnly, OnlineOnly };

    /// <summary> Interface for a template search. Extends the base search and result types for templates. </summary>
    public interface ITemplateSearch : ISearch
    {
        /// <summary>
        /// Type and industry values come from the provider's GetTemplateTypes and
        /// GetTemplateIndustries lists.
        /// </summary>
        string TemplateType { get; set; }
        string TemplateIndustry { get; set; }
        /// <summary>
        /// Picks local results, online results, or both.
        /// </summary>
        SearchSource Sources { get; set; }
    }
}
