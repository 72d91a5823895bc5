/*
 * Loads the plug-in against its config file under BepInEx/config. Checks what the plug-in writes
 * there, the three options it registers with the settings mod, and its Harmony prefix on
 * AkSoundEngine.PostEvent. It then checks that a value edited in the file is read on the next
 * load.
 */
using System;
using System.IO;
using System.Linq;
using AllAlliesEmote;
using Example;
using HarmonyLib;
using RiskOfOptions;
using Xunit;
using static Tests.Run;

namespace Tests {
    public class LoadTests {
        /// <summary>
        /// The second test reads this file, so it needs one already written by an earlier load.
        /// </summary>
        private static readonly string config = Path.Combine("BepInEx", "config", AllAlliesEmotePlugin.GUID + ".cfg");

        [Fact]
        public void PluginLoadsWithItsSettingsAndAudioPatch() {
            Run.New();
            string log = Log(() => {
                // The file is deleted first so the plug-in writes it afresh with default values.
                File.Delete(config);
                ModSettingsManager.options.Clear();
                Host.LoadPlugin();
                var stage = Run.New();
                stage.Spawn("Turret1Body", stage.player);
                stage.Step(2);
            });
            Assert.Contains("[Info   :All Allies Emote] Turret1Body: emotes added", log);
            string file = File.ReadAllText(config);
            Assert.Contains("[General]", file);
            Assert.Contains("## When you emote, all of your allies", file);
            foreach (var line in new[] { "Allies emote with you = True", "Dance for allies without emotes = True", "Ally emote sounds = False" })
                Assert.Contains(line, file);
            Assert.Equal("When you emote, all of your allies emote with you.", ModSettingsManager.description);
            // The order checked here is the order in which the options were registered.
            Assert.Equal(new[] { AllAlliesEmotePlugin.alliesEmote, AllAlliesEmotePlugin.fallbackDance, AllAlliesEmotePlugin.allyAudio },
                ModSettingsManager.options.Select(o => o.entry));
            var patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(AkSoundEngine), nameof(AkSoundEngine.PostEvent)));
            Assert.Contains(AllAlliesEmotePlugin.GUID, patches.Prefixes.Select(p => p.owner));
        }

        [Fact]
        public void AValueEditedInTheFileIsUsedOnTheNextStart() {
            Run.New();
            File.WriteAllText(config, File.ReadAllText(config).Replace("Ally emote sounds = False", "Ally emote sounds = True"));
            ModSettingsManager.options.Clear();
            Host.LoadPlugin(settingsMod: false);
            Assert.True(AllAlliesEmotePlugin.allyAudio.Value);
            Assert.True(AllAlliesEmotePlugin.alliesEmote.Value);
            // Without the settings mod nothing is registered.
            Assert.Empty(ModSettingsManager.options);
        }
    }
}
