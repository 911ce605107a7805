/*
 * Status codes 0x00 through 0x11 in an unbroken run, with Success at zero and each other value
 * naming one failure reason.
 */
namespace ZalviRen.WRC.Core.Models.Mesh
{
	public enum ProfileStatusCode
	{
	    Success          				= 0x00,
        InvalidAddress                  = 0x01,
        InvalidModel                    = 0x02,
        InvalidAppKeyIndex              = 0x03,
        InvalidNetKeyIndex              = 0x04,
        InsufficientResources           = 0x05,
        KeyIndexAlreadyStored           = 0x06,
        InvalidPublishParameters        = 0x07,
        NotASubscribeModel              = 0x08,
        StorageFailure                  = 0x09,
        FeatureNotSupported             = 0x0A,
        CannotUpdate                    = 0x0B,
        CannotRemove                    = 0x0C,
        CannotBind                      = 0x0D,
        TemporarilyUnableToChangeState  = 0x0E,
        CannotSet                       = 0x0F,
        UnspecifiedError                = 0x10,
        /// <summary>
        /// Any number above 0x11 cast to this type has no name and falls to the default branch of a
        /// switch over these members.
        /// </summary>
        InvalidBinding                  = 0x11,
	}
}
