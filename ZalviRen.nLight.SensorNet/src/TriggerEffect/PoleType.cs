/*
 * Numbers the five pole kinds from 0x00 to 0x04 without gaps.
 */
namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
    public enum PoleType
    {
        OnOff = 0x00,
        Toggle = 0x01,
        OnOffDim = 0x02,
        ToggleDim = 0x03,
        MultiFunction = 0x04
    }
}
