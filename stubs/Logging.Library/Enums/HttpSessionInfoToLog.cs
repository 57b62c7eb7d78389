// Stand-in for the maker's Logging.Library (no registry serves it): the parts of an HTTP session to log.
namespace Logging.Library.Enums;

[Flags]
public enum HttpSessionInfoToLog
{
    None = 0,
    Request = 1,
    Response = 2,
    All = Request | Response
}
