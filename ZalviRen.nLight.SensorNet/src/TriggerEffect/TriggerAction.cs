/*
 * Numbers the trigger actions from 0x00 to 0x14 without gaps or aliases, so each value maps to one
 * name. Generic button, switch and slider actions come first, then per-button actions, then the
 * profile start and stop actions.
 */
namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
    /// <summary>
    /// Trigger actions
    /// </summary>
    public enum TriggerAction
    {
        ButtonPressedAndReleased = 0x00,
        ButtonPressed = 0x01,
        ButtonReleased = 0x02,
        ButtonHeld = 0x03,
        ButtonNotPressed = 0x04,
        SwitchInOnState = 0x05,
        SwitchInOffState = 0x06,
        SwitchInNeutralState = 0x07,
        SliderMoved = 0x08,
        SliderNotMoving = 0x09,
        ToggleButtonPressed = 0x0A,
        OnButtonPressed = 0x0B,
        OffButtonPressed = 0x0C,
        DimUpButtonPressed = 0x0D,
        DimUpButtonReleased = 0x0E,
        DimUpButtonHeld = 0x0F,
        DimDownButtonPressed = 0x10,
        DimDownButtonReleased = 0x11,
        DimDownButtonHeld = 0x12,
        StartProfile = 0x13,
        StopProfile = 0x14
    };
}
