/*
 * Builds the one-byte configurator flags set message, using one boolean to choose both the
 * acknowledged or unacknowledged command and which flags are allowed. Validation runs inside the
 * base constructor argument, so bad flags throw before any payload exists.
 */
using System;

using ZalviRen.Utils.Bits;
using ZalviRen.WRC.Core.Payloads.JalrotraConfigurator.Enums;

namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class ConfiguratorFlagsSetPayload : BasePayload
    {
        public ConfiguratorFlagsSetPayload(ConfiguratorFlag flags, bool acknowledged)
            : base(acknowledged ? VendorModelCommandEnums.JalrotraConfigurator.ConfiguratorFlagsSetAck : VendorModelCommandEnums.JalrotraConfigurator.ConfiguratorFlagsSetUnAck,
                ValidateAndConcatArguments(flags, acknowledged))
        {
        }

        // Properties
        public ConfiguratorFlag Flags => (ConfiguratorFlag)Data[0];

        // Methods
        private static byte[] ValidateAndConcatArguments(ConfiguratorFlag flags, bool acknowledged)
        {
            // The acknowledged form refuses ConfiguratorAlive and ChangeConfigurator, and the
            // unacknowledged form refuses DeviceDatabaseReset and ConfiguratorSetupDone.
            if (acknowledged)
            {
                if (flags.HasFlag(ConfiguratorFlag.ConfiguratorAlive) || flags.HasFlag(ConfiguratorFlag.ChangeConfigurator))
                {
                    throw new ArgumentException($"Invalid acknowledged flags: {flags}");
                }
            }
            else
            {
                if (flags.HasFlag(ConfiguratorFlag.DeviceDatabaseReset) || flags.HasFlag(ConfiguratorFlag.ConfiguratorSetupDone))
                {
                    throw new ArgumentException($"Invalid unacknowledged flags: {flags}");
                }
            }

            // Only the low byte of the flag value is sent, and Flags reads it back from Data[0].
            return new[] { (byte)flags };
        }
    }
}
