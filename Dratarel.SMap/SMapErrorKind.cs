/*
 * Fourteen error categories. Their declared order fixes their integer values; Page marks
 * unreadable replies.
 */
namespace Dratarel.SMap;

public enum SMapErrorKind
{
    NoLayer,
    InvalidGeoJson,
    Http,
    Timeout,
    Network,
    NotReady,
    Page,
    Script,
    WebView,
    Token,
    InvalidBasemap,
    InvalidLayers,
    Format,
    InvalidArgument,
}
