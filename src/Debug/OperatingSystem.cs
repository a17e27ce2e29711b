/*
 * Explicit values Osx 0, Windows 1, Linux 2; inside Shared.Debug this name shadows
 * System.OperatingSystem.
 */
using System;
using System.ComponentModel;

namespace Shared.Debug
{
    public enum OperatingSystem
    {
        [Description("Osx")] Osx = 0,
        [Description("Windows")] Windows = 1,
        [Description("Linux")] Linux = 2
    }
}
