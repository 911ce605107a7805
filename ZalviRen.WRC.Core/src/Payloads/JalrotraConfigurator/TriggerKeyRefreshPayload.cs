/*
 * Builds the trigger key refresh message, the TriggerKeyRefresh command with no data bytes.
 */
namespace ZalviRen.WRC.Core.Payloads.JalrotraConfigurator
{
    public class TriggerKeyRefreshPayload : BasePayload
    {
        public TriggerKeyRefreshPayload()
            : base(VendorModelCommandEnums.JalrotraConfigurator.TriggerKeyRefresh)
        {
        }
    }
}
