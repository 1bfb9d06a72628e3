/*
 * Registers the plugin's settings with LethalConfig so they show as editable fields: the two costs
 * as integer inputs, the charge, cooldown and volume values as float sliders, and five on/off
 * settings as checkboxes.
 */
using BepInEx.Configuration;
using LethalConfig;
using LethalConfig.ConfigItems;
using System.Runtime.CompilerServices;

namespace TeleporterOverdrive;

/// <summary>
/// LethalConfig types appear only inside Register, and NoInlining keeps them from being compiled
/// into a caller, so the caller can run when Register is not reached.
/// </summary>
internal static class ConfigMenu
{
    // Keep LethalConfig models out of Awake.
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    internal static void Register()
    {
        LethalConfigManager.AddConfigItem(new IntInputFieldConfigItem(Plugin.RelayCost, false));
        LethalConfigManager.AddConfigItem(new IntInputFieldConfigItem(Plugin.ExtractionCost, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.ChargeSeconds, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.CooldownSeconds, false));
        LethalConfigManager.AddConfigItem(new FloatSliderConfigItem(Plugin.EffectsVolume, false));
        foreach (ConfigEntry<bool> toggle in new[] { Plugin.RelayEnabled, Plugin.ExtractionEnabled, Plugin.SoundEnabled, Plugin.VisualsEnabled, Plugin.CameraShake })
        {
            LethalConfigManager.AddConfigItem(new BoolCheckBoxConfigItem(toggle, false));
        }
    }
}
