// Small working replacement for the settings mod (com.rune580.riskofoptions): the page that a mod
// describes itself on, and checkboxes that show and set their settings.
using System.Collections.Generic;
using BepInEx.Configuration;
using RiskOfOptions.Options;

namespace RiskOfOptions {
    public static class ModSettingsManager {
        public static string description;
        public static readonly List<CheckBoxOption> options = new List<CheckBoxOption>();
        public static void SetModDescription(string text) => description = text;
        public static void AddOption(CheckBoxOption option) => options.Add(option);
    }
}

namespace RiskOfOptions.Options {
    public class CheckBoxOption {
        public ConfigEntry<bool> entry { get; }
        public CheckBoxOption(ConfigEntry<bool> entry) => this.entry = entry;
        public bool Checked { get => entry.Value; set => entry.Value = value; }
    }
}
