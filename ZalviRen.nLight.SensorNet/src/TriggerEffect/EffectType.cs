namespace ZalviRen.nLight.SensorNet.TriggerEffect
{
    /// <summary>
    /// Effect types
    /// </summary>
    public enum EffectType
    {
        /// <summary>
        /// Values are explicit and consecutive from 0x00 to 0x14. Add new effects after 0x14 and
        /// never reuse a code.
        /// </summary>
        ToggleOutput = 0x00,
        ExertOn = 0x01,
        ExertOff = 0x02,
        ExertDimUp = 0x03,
        ExertDimDown = 0x04,
        StartDimmingUp = 0x05,
        StartDimmingDown = 0x06,
        StopDimming = 0x07,
        CombinedWallPodEffect = 0x08,
        FadeToAbsoluteDimLevelWithRate = 0x09,
        FadeToAbsoluteDimLevelWithTimeToTravel = 0x0A,
        Expiration = 0x0B,
        ApplyProfileSettingOrExitProfile = 0x0C,
        Curtsy = 0x0D,
        ApplySceneSettingOrExitScene = 0x0E,
        ApplyPreset = 0x0F,
        ForwardTriggerToEdgeDevice = 0x10,
        ApplyAllProfileSettingsOrExitProfile = 0x11,
        ApplyAllSceneSettingsOrExitScene = 0x12,
        SceneButtonPressed = 0x13,
        /// <summary>
        /// This is a separate code from SceneButtonPressed (0x13). Both values stay defined side by
        /// side.
        /// </summary>
        SceneButtonPressedV2 = 0x14,
        PresetSceneActive = 0x15,
        PresetSceneDeviceControlled = 0x16,
        GenericSoundLoop = 0x18,
        PlayTrackWhenOccupied = 0x19,

        /// <summary>
        /// Names other versions use: the wall pod (room) effect, which the behaviours write for a
        /// switch's button, and the scene button (zone) effects.
        /// </summary>
        CombinedWallPod = CombinedWallPodEffect,
        SwitchControlEnableDisable2 = CombinedWallPodEffect,
        RoomEffect = CombinedWallPodEffect,
        ScenePressed = SceneButtonPressed,
        ScenePressedV2 = SceneButtonPressedV2,
        ZoneEffect = SceneButtonPressedV2
    };
}
