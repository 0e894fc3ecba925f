using SydaFen.Views.Widgets;

namespace SydaFen.Services;

public sealed partial class DailyQuoteService
{
    /// <summary>
    /// The quote card's text: today's online (or cached) English quote when the service has one,
    /// otherwise the widget's own bilingual list at the document's QuoteIndex.
    /// </summary>
    internal static (string zh, string en, string author) ResolveQuote(WidgetDocument document, DailyQuoteService? service)
    {
        if (service is not null && service._onlineDate != DateTime.MinValue)
            return ("", service.Current.Text, service.Current.Source);
        var quotes = SonomaWidget.Quotes;
        var local = quotes[(document.QuoteIndex % quotes.Length + quotes.Length) % quotes.Length];
        return (local.zh, local.en, local.author);
    }
}
