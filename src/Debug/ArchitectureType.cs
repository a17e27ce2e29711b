using System.ComponentModel;

namespace Shared.Debug
{
    public enum ArchitectureType
    {
        /// <summary>
        /// The numeric values are fixed so that stored or transmitted values stay stable.
        /// </summary>
        [Description("X86")] X86 = 0,
        [Description("X64")] X64 = 1
    }
}
