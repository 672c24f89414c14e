// Small working replacement for Jotunn, written for the Fish Breeding mod from what it calls:
// translations, the "vanilla prefabs available" event, custom pieces and their icon.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public sealed class PieceConfig
    {
        internal readonly List<Piece.Requirement> Requirements = new List<Piece.Requirement>();
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public Sprite Icon { get; set; }

        public void AddRequirement(string item, int amount, bool recover) =>
            Requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_recover = recover });
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomPiece
    {
        // A clone of the game's prefab, outside the scene; none when the game has no such prefab.
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PieceConfig = pieceConfig;
            // This stub copies the PieceConfig onto the Piece only in PieceManager.AddPiece,
            // whereas Jotunn applies the config to the clone in this constructor.
            GameObject basePrefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(baseName);
            if (basePrefab != null)
            {
                PiecePrefab = UnityEngine.Object.Instantiate(basePrefab, Engine.Prefabs, false);
                PiecePrefab.name = name;
            }
        }

        public GameObject PiecePrefab { get; }
        public PieceConfig PieceConfig { get; }
    }

    public sealed class CustomLocalization
    {
        internal readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>();

        public void AddTranslation(ref string language, Dictionary<string, string> tokens)
        {
            if (!Languages.TryGetValue(language, out Dictionary<string, string> texts))
            {
                Languages[language] = texts = new Dictionary<string, string>();
            }
            foreach (KeyValuePair<string, string> token in tokens)
            {
                texts[token.Key] = token.Value;
            }
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class LocalizationManager
    {
        private readonly CustomLocalization _localization = new CustomLocalization();
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        // The player's language, which the game sets.
        public string SelectedLanguage { get; set; } = "English";

        public CustomLocalization GetLocalization() => _localization;

        // "$token" in the selected language, else in English, else as it came.
        public string TryTranslate(string word)
        {
            if (word == null || !word.StartsWith("$"))
            {
                return word;
            }
            foreach (string language in new[] { SelectedLanguage, "English" })
            {
                if (_localization.Languages.TryGetValue(language, out Dictionary<string, string> texts) && texts.TryGetValue(word.Substring(1), out string text))
                {
                    return text;
                }
            }
            return word;
        }
    }

    public static class PrefabManager
    {
        public static event Action OnVanillaPrefabsAvailable;

        // Raised once the game's prefabs exist.
        public static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public sealed class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        // Each piece table by name, with the prefabs of its pieces (Piece.m_category holds the category).
        public Dictionary<string, List<GameObject>> Tables { get; } = new Dictionary<string, List<GameObject>>();

        public bool AddPiece(CustomPiece customPiece)
        {
            GameObject prefab = customPiece.PiecePrefab;
            Piece piece = prefab == null ? null : prefab.GetComponent<Piece>();
            if (piece == null || ZNetScene.instance.GetPrefab(prefab.name) != null)
            {
                return false;
            }
            PieceConfig config = customPiece.PieceConfig;
            piece.m_name = config.Name;
            piece.m_description = config.Description;
            piece.m_icon = config.Icon;
            piece.m_category = config.Category;
            piece.m_resources = config.Requirements.ToArray();
            ZNetScene.instance.m_namedPrefabs[prefab.name] = prefab;
            if (!Tables.TryGetValue(config.PieceTable, out List<GameObject> pieces))
            {
                Tables[config.PieceTable] = pieces = new List<GameObject>();
            }
            pieces.RemoveAll(p => p == null); // pieces of a game session that has ended
            pieces.Add(prefab);
            return true;
        }
    }

    public sealed class RenderManager
    {
        /// <summary>
        /// Fixed to Quaternion.identity in this stub, so Render gets no tilt; in Jotunn this
        /// constant is an angled isometric view rotation.
        /// </summary>
        public static readonly Quaternion IsometricRotation = Quaternion.identity;
        public static RenderManager Instance { get; } = new RenderManager();

        // Renderer stand-in: a blank icon.
        public Sprite Render(GameObject target, Quaternion rotation) => target == null ? null : new Sprite { name = target.name + " icon" };
    }
}
