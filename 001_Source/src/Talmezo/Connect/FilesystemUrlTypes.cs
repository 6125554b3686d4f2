/*
 * Categories for filesystem URLs, with Unknown as the zero default value.
 */
namespace Talmezo.Connect
{
    internal enum FilesystemUrlTypes
    {
        Unknown,
        LessonXml,
        LessonMedia,
        ShellFile,
        ApplicationFile
    }
}
