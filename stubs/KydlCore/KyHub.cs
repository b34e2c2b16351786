/*
 * Stand-in for KydlCore's settings hub (KydlCore.Features.Hub.Contracts.KyHub / KyTab), from
 * HubTabs and the test hooks: one page per mod id with a title and tabs; a tab has an id, a title,
 * an order and a callback giving its entries when the page is shown (ConfigEntries lists the
 * entries of a config file by section, then by the Order of a tag in their description, highest
 * first, as the ConfigurationManager convention has it, then by key). There is no hub screen here: Describe (stand-in only) writes the
 * pages, tabs and their entries as text, calling each tab's callback as a screen would.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace KydlCore.Features.Hub.Contracts
{
    public sealed class KyTab
    {
        internal KyTab(string modId, string id, string title, Func<IEnumerable<ConfigEntryBase>> entries, int order)
        {
            ModId = modId;
            Id = id;
            Title = title;
            Entries = entries;
            Order = order;
        }

        public string ModId { get; }
        public string Id { get; }
        public string Title { get; }
        public int Order { get; }
        public Func<IEnumerable<ConfigEntryBase>> Entries { get; }
    }

    public static class KyHub
    {
        private sealed class Page
        {
            public string Title;
            public Sprite Icon;
            public readonly List<KyTab> Tabs = new List<KyTab>();
        }

        private static readonly Dictionary<string, Page> Pages = new Dictionary<string, Page>();

        private static Page PageOf(string modId)
        {
            if (!Pages.TryGetValue(modId, out Page p))
            {
                p = new Page { Title = modId };
                Pages[modId] = p;
            }
            return p;
        }

        public static void SetModTitle(string modId, string title, Sprite icon)
        {
            if (string.IsNullOrEmpty(modId)) return;
            Page p = PageOf(modId);
            p.Title = string.IsNullOrEmpty(title) ? modId : title;
            p.Icon = icon;
        }

        /// <summary>Adds a tab to the mod's page (a tab with the same id is replaced).</summary>
        public static KyTab AddTab(string modId, string tabId, string title, Func<IEnumerable<ConfigEntryBase>> entries, int order)
        {
            if (string.IsNullOrEmpty(modId) || string.IsNullOrEmpty(tabId) || entries == null) return null;
            Page p = PageOf(modId);
            p.Tabs.RemoveAll(t => t.Id == tabId);
            KyTab tab = new KyTab(modId, tabId, string.IsNullOrEmpty(title) ? tabId : title, entries, order);
            p.Tabs.Add(tab);
            return tab;
        }

        public static bool RemoveTab(string modId, string tabId)
        {
            if (modId == null || !Pages.TryGetValue(modId, out Page p)) return false;
            return p.Tabs.RemoveAll(t => t.Id == tabId) > 0;
        }

        public static bool HasTab(string modId, string tabId)
        {
            return modId != null && Pages.TryGetValue(modId, out Page p) && p.Tabs.Any(t => t.Id == tabId);
        }

        /// <summary>The entries of the config file, by section, then Order (highest first), then key.</summary>
        public static IReadOnlyList<ConfigEntryBase> ConfigEntries(ConfigFile config)
        {
            if (config == null) return new ConfigEntryBase[0];
            return config.Select(kv => kv.Value)
                .Where(e => e != null)
                .OrderBy(e => e.Definition.Section, StringComparer.Ordinal)
                .ThenByDescending(OrderOf)
                .ThenBy(e => e.Definition.Key, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The Order field or property of a tag in the entry's description (0 when none).</summary>
        private static int OrderOf(ConfigEntryBase e)
        {
            foreach (object tag in e.Description.Tags)
            {
                if (tag == null) continue;
                const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
                System.Reflection.FieldInfo f = tag.GetType().GetField("Order", flags);
                object v = f != null ? f.GetValue(tag) : tag.GetType().GetProperty("Order", flags)?.GetValue(tag, null);
                if (v is int order) return order;
            }
            return 0;
        }

        /// <summary>
        /// Stand-in only: the hub as text. One line per page ("Title [modId]"), one per tab in
        /// order ("  Tab Title [tabId]") and one per entry ("    [Section] Key = value").
        /// </summary>
        public static string Describe()
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, Page> kv in Pages.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                sb.Append(kv.Value.Title).Append(" [").Append(kv.Key).Append("]\n");
                foreach (KyTab tab in kv.Value.Tabs.OrderBy(t => t.Order))
                {
                    sb.Append("  ").Append(tab.Title).Append(" [").Append(tab.Id).Append("]\n");
                    IEnumerable<ConfigEntryBase> entries;
                    try { entries = tab.Entries() ?? Enumerable.Empty<ConfigEntryBase>(); }
                    catch (Exception e)
                    {
                        sb.Append("    (tab failed: ").Append(e.Message).Append(")\n");
                        continue;
                    }
                    foreach (ConfigEntryBase e in entries)
                    {
                        if (e == null) continue;
                        sb.Append("    [").Append(e.Definition.Section).Append("] ").Append(e.Definition.Key)
                          .Append(" = ").Append(e.GetSerializedValue()).Append('\n');
                    }
                }
            }
            return sb.ToString();
        }
    }
}
