/*
 * Registers a mod description and three checkbox options, bound to the plugin's alliesEmote,
 * fallbackDance and allyAudio settings, with the Risk Of Options menu when Register is called.
 */
using BepInEx.Bootstrap;
using RiskOfOptions;
using RiskOfOptions.Options;

namespace AllAlliesEmote
{
    internal static class ModSettings
    {
        public const string RiskOfOptionsGUID = "com.rune580.riskofoptions";

        public static void Register()
        {
            ModSettingsManager.SetModDescription("When you emote, all of your allies emote with you.");
            ModSettingsManager.AddOption(new CheckBoxOption(AllAlliesEmotePlugin.alliesEmote));
            ModSettingsManager.AddOption(new CheckBoxOption(AllAlliesEmotePlugin.fallbackDance));
            ModSettingsManager.AddOption(new CheckBoxOption(AllAlliesEmotePlugin.allyAudio));
        }
    }
}
