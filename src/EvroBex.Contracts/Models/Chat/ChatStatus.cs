/*
 * Two-state chat result with Ok at 0, so an unset value reads as Ok.
 */
namespace EvroBex.Contracts.Models.Chat
{
    public enum ChatStatus
    {
        Ok,
        Error
    }
}
