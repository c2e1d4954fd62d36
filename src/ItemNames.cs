/*
 * Builds display names for items from the game's localization data. Load reads the "Russian"
 * column of each localization CSV asset into a token-to-text map, and Of uses that map first.
 * Assets reaches the CSV assets through Harmony reflection, and SplitCsv and ReadColumn parse
 * them. Token gives the raw name token that inventories match on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace OrderBoard
{
    /// <summary>
    /// Russian item names for the signs and the reports. Localization's output is
    /// private but the loaded CSV columns are its public fields, so the Russian
    /// column is read from there; what is missing falls back to the line, then the
    /// English name, then the prefab.
    /// </summary>
    internal static class ItemNames
    {
        /// <summary>
        /// Keys are tokens without the leading '$'; a later asset overwrites an earlier one with
        /// the same token.
        /// </summary>
        private static readonly Dictionary<string, string> Russian =
            new Dictionary<string, string>();

        public static void Load()
        {
            // Any reflection or parse failure is logged as a warning, and Of then falls back to
            // Localize.
            try
            {
                foreach (TextAsset text in Assets())
                    ReadColumn(text, "Russian", Russian);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(
                    "Доска заказов: русская локализация не прочитана: " + e.Message);
            }
            Plugin.Log.LogInfo(
                "Доска заказов: строк русской локализации " + Russian.Count + ".");
        }

        public static string Of(string prefab)
        {
            // Falls back to the prefab name when the prefab or its ItemDrop is missing.
            string token = ObjectDB.instance.GetItemPrefab(prefab)
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? prefab;
            string key = token.TrimStart('$');
            string value;
            // An empty value is treated as missing; then Localize is used, or the prefab name when
            // there is no Localization instance.
            if (Russian.TryGetValue(key, out value) && value != "") return value;
            return Localization.instance == null ? prefab : Localization.instance.Localize(token);
        }

        /// <summary>The prefab's own token — what the inventory works in.</summary>
        public static string Token(string prefab)
        {
            // Empty string when the prefab is unknown.
            return ObjectDB.instance.GetItemPrefab(prefab)
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_name ?? "";
        }
        private static IEnumerable<TextAsset> Assets()
        {
            // Reads the instance so its getter runs before the private static settings field is
            // read.
            _ = Localization.instance;
            object settings = HarmonyLib.AccessTools.Field(typeof(Localization),
                "m_localizationSettings")?.GetValue(null);
            if (settings == null) yield break;
            var traverse = HarmonyLib.Traverse.Create(settings);
            // "Localizations" is tried as a field first, then as a property.
            object list = traverse.Field("Localizations").GetValue()
                ?? traverse.Property("Localizations")?.GetValue();
            if (!(list is System.Collections.IEnumerable items)) yield break;
            foreach (object item in items)
                if (item is TextAsset asset && asset != null) yield return asset;
        }

        /// <summary>A CSV column by its header: token at column 0, then the languages.</summary>
        private static void ReadColumn(TextAsset asset, string language,
            Dictionary<string, string> into)
        {
            var rows = SplitCsv(asset.text);
            if (rows.Count == 0) return;
            int column = rows[0].FindIndex(h => StripQuotes(h).Trim() == language);
            if (column < 0) return;
            foreach (List<string> row in rows.Skip(1))
            {
                // Skips rows with an empty key or a key starting with "//".
                if (row.Count == 0 || row[0].Length == 0 || row[0].StartsWith("//")) continue;
                string value = row.Count > column ? row[column].Trim() : "";
                // An empty Russian cell falls back to column 1: the row "key,Hello," yields
                // "Hello".
                if (value.Length == 0 && row.Count > 1) value = row[1].Trim();
                into[row[0]] = value;
            }
        }
        private static string StripQuotes(string s)
        {
            return s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"'
                ? s.Substring(1, s.Length - 2) : s;
        }
        private static List<List<string>> SplitCsv(string text)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"')
                {
                    // Inside quotes, "" is an escaped quote; any other quote toggles quoted mode.
                    // So a,"b,c" gives two fields, a and b,c.
                    if (quoted && i + 1 < text.Length && text[i + 1] == '"')
                    {
                        field.Append('"');
                        i++;
                    }
                    else quoted = !quoted;
                }
                else if (c == ',' && !quoted)
                {
                    row.Add(field.ToString());
                    field.Length = 0;
                }
                else if (c == '\n' && !quoted)
                {
                    // Only the last field of a line loses its trailing '\r'.
                    row.Add(field.ToString().TrimEnd('\r'));
                    field.Length = 0;
                    rows.Add(row);
                    row = new List<string>();
                }
                else field.Append(c);
            }
            // Keeps a final line that has no newline after it.
            if (field.Length > 0 || row.Count > 0)
            {
                row.Add(field.ToString());
                rows.Add(row);
            }
            return rows;
        }
    }
}
