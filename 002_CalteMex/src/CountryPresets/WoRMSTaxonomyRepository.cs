/*
 * Data holders only. WebPageContent carries a page's URL, HTML, visible text and optional
 * AiOverviewText, with the required strings defaulting to empty. WikiSummary and its nested
 * ContentUrls and DesktopUrls classes map a JSON summary through JsonPropertyName attributes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CountryPresets
{
    internal sealed class WebPageContent
    {
        public string Url { get; init; } = "";
        public string Html { get; init; } = "";
        public string VisibleText { get; init; } = "";
        public string? AiOverviewText { get; init; }  
    }
   internal sealed class WikiSummary
    {
        [JsonPropertyName("title")]
        public string? Title { get; set; }

        [JsonPropertyName("description")]
        public string? Description { get; set; }

        [JsonPropertyName("extract")]
        public string? Extract { get; set; }

        /// <summary>
        /// The page link sits at content_urls.desktop.page, and every level along that path may be
        /// null.
        /// </summary>
        [JsonPropertyName("content_urls")]
        public ContentUrls? ContentUrls { get; set; }
    }

    internal sealed class ContentUrls
    {
        [JsonPropertyName("desktop")]
        public DesktopUrls? Desktop { get; set; }
    }

    internal sealed class DesktopUrls
    {
        [JsonPropertyName("page")]
        public string? Page { get; set; }
    }
    }
