/*
 * Outcomes of command-line parsing: Success is 0 and the others follow in order.
 */
namespace WindowsShared.CommandLine
{
    public enum WindowsParsedResult
    {
        Success = 0,
        NoVerb,
        VersionRequested,
        Error
    }
}
