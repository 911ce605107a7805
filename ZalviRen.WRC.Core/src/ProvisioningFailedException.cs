/*
 * Wraps a one-byte provisioning failure code in an exception, keeping the byte as a named reason
 * or as Unknown when no enum member matches it.
 */
namespace ZalviRen.WRC.Core
{
    using System;

    public class ProvisioningFailedException : Exception
    {
        public enum ProvisioningFailedType : byte
        {
            Prohibited = 0x00,
            InvalidPdu = 0x01,
            InvalidFormat = 0x02,
            UnexpectedPdu = 0x03,
            ConfirmationFailed = 0x04,
            OutOfResources = 0x05,
            DecryptionFailed = 0x06,
            UnexpectedError = 0x07,
            CannotAssignAddress = 0x08,
            Unknown = 0xFF
        }

        public ProvisioningFailedType ProvisioningFailureCode { get; private set; } = ProvisioningFailedType.Unknown;

        public ProvisioningFailedException(byte type)
        {
            // The byte matches the enum's underlying type, so IsDefined checks it directly; for
            // example 0x09 falls through to Unknown, while 0xFF is already defined as Unknown.
            if (Enum.IsDefined(typeof(ProvisioningFailedType), type))
            {
                ProvisioningFailureCode = (ProvisioningFailedType)type;
            }
            else
            {
                ProvisioningFailureCode = ProvisioningFailedType.Unknown;
            }
        }
    }
}
