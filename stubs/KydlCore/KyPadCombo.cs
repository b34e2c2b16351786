/*
 * Stand-in for KydlCore's gamepad combos (KydlCore.Common.KyPadCombo), from ModSettings and
 * PieceTilt: Bind makes a string config entry holding button names joined by "+" (the game's
 * ZInput button names, e.g. "JoyLTrigger+JoyLBumper+JoyButtonX"). Held is true while every button
 * of the combo is held; Down is true on the frame the combo becomes complete (all held, one of
 * them pressed this frame). The entry is read each time, so a config change applies at once.
 */
using System;
using BepInEx.Configuration;

namespace KydlCore.Common
{
    public sealed class KyPadCombo
    {
        private KyPadCombo(ConfigEntry<string> entry)
        {
            Entry = entry;
        }

        public ConfigEntry<string> Entry { get; }

        public static KyPadCombo Bind(ConfigFile config, string section, string key, string defaultCombo, string description)
        {
            return new KyPadCombo(config.Bind(section, key, defaultCombo ?? "", description));
        }

        public string[] Buttons
        {
            get
            {
                string v = Entry != null ? Entry.Value : null;
                if (string.IsNullOrWhiteSpace(v)) return new string[0];
                string[] parts = v.Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
                return Array.FindAll(parts, s => s.Length > 0);
            }
        }

        public bool Held()
        {
            string[] b = Buttons;
            if (b.Length == 0) return false;
            foreach (string name in b)
                if (!ZInput.GetButton(name)) return false;
            return true;
        }

        public bool Down()
        {
            if (!Held()) return false;
            foreach (string name in Buttons)
                if (ZInput.GetButtonDown(name)) return true;
            return false;
        }

        public override string ToString() => Entry != null ? Entry.Value : "";
    }
}
