/*
 * Classifies Error and Exception entry kinds as failures; every other kind is not.
 */
namespace ZenveVia.Common.Tools
{
    public static class ProcessOutputEntryKindExtensions
    {
        public static bool IsFailure(this ProcessOutputEntryKind kind)
        {
            return kind == ProcessOutputEntryKind.Error || kind == ProcessOutputEntryKind.Exception;
        }
    }
}
