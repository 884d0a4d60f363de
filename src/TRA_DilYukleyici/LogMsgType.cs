/*
 * Message categories whose names become bracketed tags in log lines.
 */
namespace TRA_LanguageInstaller
{
    enum LogMsgType
    {
        Error,
        Information,
        Warning,
        General,
        Unknown
    };
}
