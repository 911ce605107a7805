/*
 * Flag bits 4 to 7, 0x10 through 0x80; the low four bits have no name here.
 */
using System;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator.Enums
{
    [Flags]
    public enum ConfiguratorFlag
    {
        ConfiguratorSetupDone		= (1 << 4),
        DeviceDatabaseReset     	= (1 << 5),
        ChangeConfigurator      	= (1 << 6),
        ConfiguratorAlive       	= (1 << 7)
    }
}
