/*
 * CPU architectures with explicit values X86 = 0 and X64 = 1, each given a Description.
 */
using System.ComponentModel;

namespace Shared.Debug
{
    public enum ArchitectureType
    {
        [Description("X86")] X86 = 0,
        [Description("X64")] X64 = 1
    }
}
