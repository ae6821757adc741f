/*
 * Reboot policy for patching, fixed at 0 to 3, with wire strings never, prompt, always and
 * prompt_schedule.
 */
using System.Runtime.Serialization;

namespace EvroBex.Contracts.Models
{
    public enum WindowsPatchRebootType
    {
        [EnumMember(Value = "never")]
        Never = 0,
        [EnumMember(Value = "prompt")]
        Prompt = 1,
        [EnumMember(Value = "always")]
        Always = 2,
        [EnumMember(Value = "prompt_schedule")]
        PromptSchedule = 3,
    }
}
