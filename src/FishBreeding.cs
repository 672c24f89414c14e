/*
 * Registers a buildable hammer piece that is cloned from the vanilla sign_notext prefab and
 * carries a FishPondMarker component, and sends a player's use of that piece to the marker's
 * CollectSurplus. The plugin's Awake binds the pond settings, adds English, German and Hungarian
 * strings, applies every Harmony patch in the assembly, and defers RegisterBasket until Jotunn
 * reports that vanilla prefabs are available. RegisterBasket can hide the sign's own renderers and
 * colliders and attach a basket model loaded from an AssetBundle next to the plugin DLL, giving
 * that model's solid colliders a BasketColliderInteraction. The three Sign prefixes handle hover
 * and use that still reach the sign component, so both paths show the same text and end in the
 * same collection call.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ValheimFishBreeding
{
    /// <summary>
    /// Attached during registration to each enabled, non-trigger collider of the basket model, so
    /// aiming at the model shows basket hover text and the use key starts fish collection through
    /// the marker on the piece root.
    /// </summary>
    internal sealed class BasketColliderInteraction : MonoBehaviour, Hoverable, Interactable
    {
        private FishPondMarker FindMarker()
        {
            // GetComponentInParent checks this object first and then its ancestors. The model is
            // instantiated as a child of the piece root that holds the marker, so the lookup
            // reaches it. It returns null when the collider is not under a marker.
            return GetComponentInParent<FishPondMarker>();
        }

        public string GetHoverName()
        {
            return LocalizationManager.Instance.TryTranslate("$piece_fbb_basket");
        }

        public string GetHoverText()
        {
            // Builds the same name plus yellow bold E key hint that BasketSignHoverPatch builds,
            // so text over the model and text over the sign match.
            return GetHoverName() + "\n[<color=yellow><b>E</b></color>] " + LocalizationManager.Instance.TryTranslate("$piece_fbb_collect");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held-key repeats and non-player humanoids are refused, and false reports that
            // nothing happened. The alt flag is ignored, so alternate use behaves like normal use.
            if (hold || !(user is Player playerUser))
            {
                return false;
            }

            FishPondMarker marker = FindMarker();
            if (marker == null)
            {
                return false;
            }

            marker.CollectSurplus(playerUser);
            return true;
        }

        /// <summary>
        /// Using an item on the basket is always declined.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }
    }

    /// <summary>
    /// The explicit parameter types select the three-argument Interact overload for patching.
    /// </summary>
    [HarmonyPatch(typeof(Sign), nameof(Sign.Interact), new[] { typeof(Humanoid), typeof(bool), typeof(bool) })]
    internal static class BasketSignInteractPatch
    {
        // Harmony prefix: returning true lets the vanilla Sign.Interact run, and returning false
        // skips it and uses __result as its return value. Signs without a FishPondMarker among
        // their ancestors fall through unchanged.
        private static bool Prefix(Sign __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            FishPondMarker marker = __instance.GetComponentInParent<FishPondMarker>();
            if (marker == null)
            {
                return true;
            }

            // __result is set to false before the checks because the original is skipped even when
            // the request is refused. As a result, the sign's text-editing behaviour never runs
            // for a basket.
            __result = false;
            if (hold || !(character is Player playerUser))
            {
                return false;
            }

            marker.CollectSurplus(playerUser);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverText))]
    internal static class BasketSignHoverPatch
    {
        private static bool Prefix(Sign __instance, ref string __result)
        {
            // Ordinary signs keep their vanilla hover text. Only signs under a marker get the
            // basket text.
            if (__instance.GetComponentInParent<FishPondMarker>() == null)
            {
                return true;
            }

            __result = LocalizationManager.Instance.TryTranslate("$piece_fbb_basket") + "\n[<color=yellow><b>E</b></color>] " + LocalizationManager.Instance.TryTranslate("$piece_fbb_collect");
            return false;
        }
    }

    [HarmonyPatch(typeof(Sign), nameof(Sign.GetHoverName))]
    internal static class BasketSignNamePatch
    {
        private static bool Prefix(Sign __instance, ref string __result)
        {
            if (__instance.GetComponentInParent<FishPondMarker>() == null)
            {
                return true;
            }

            // Replaces the sign's name with the basket name, matching
            // BasketColliderInteraction.GetHoverName.
            __result = LocalizationManager.Instance.TryTranslate("$piece_fbb_basket");
            return false;
        }
    }

    /// <summary>
    /// The hard dependency makes BepInEx load Jotunn first and skip this plugin without it, because
    /// LocalizationManager, PrefabManager, PieceManager and RenderManager are all used from Awake
    /// onward.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public sealed class FishBreedingPlugin : BaseUnityPlugin
    {
        public const string ModGuid = "community.valheim.fishbreeding";
        public const string ModName = "Fish Breeding - Natural Fish Ponds";
        public const string ModVersion = "0.1.7.2";
        public const string MarkerPrefabName = "FishBreeding_PondMarker";
        private const string BundleFileName = "fishbreedingbasket";
        private static AssetBundle _basketBundle;
        /// <summary>
        /// Set in Awake. The static log helpers check it for null before use.
        /// </summary>
        internal static FishBreedingPlugin Instance;
        /// <summary>
        /// The config entries are static and internal so other types can read the current values.
        /// Each is bound once in Awake.
        /// </summary>
        internal static ConfigEntry<float> PondRadius;
        internal static ConfigEntry<float> ParentMaxDistance;
        internal static ConfigEntry<int> BreedingMinutes;
        internal static ConfigEntry<int> MaxFishPerPond;
        internal static ConfigEntry<bool> ModEnabled;
        internal static ConfigEntry<bool> PreventWallEscape;
        internal static ConfigEntry<float> ContainmentInterval;

        private void Awake()
        {
            Instance = this;
            ModEnabled = Config.Bind("General", "Enabled", true, "Enable breeding around a Fish Breeding Basket (existing marker saves are supported).");
            // AcceptableValueRange makes BepInEx clamp out-of-range values to the range, so a
            // radius of 40 in the config file is read as 25.
            PondRadius = Config.Bind("Pond", "RadiusMeters", 12f, new ConfigDescription("Fish-counting radius around the basket.", new AcceptableValueRange<float>(3f, 25f)));
            ParentMaxDistance = Config.Bind("Pond", "ParentsWithinMeters", 6f, new ConfigDescription("Two fish of the same species must be this close to each other.", new AcceptableValueRange<float>(1f, 20f)));
            BreedingMinutes = Config.Bind("Pond", "BreedingMinutes", 30, new ConfigDescription("Real elapsed minutes between births per species and pond.", new AcceptableValueRange<int>(2, 240)));
            MaxFishPerPond = Config.Bind("Pond", "MaxFishPerPond", 12, new ConfigDescription("Maximum number of nearby living fish of all species combined.", new AcceptableValueRange<int>(2, 40)));
            PreventWallEscape = Config.Bind("Pond", "PreventWallEscape", true, "Softly steer unhooked fish away from nearby built walls; only rescue after a confirmed breach. Works for tracked fish while the area is loaded and the mod is running on the fish's network owner.");
            ContainmentInterval = Config.Bind("Pond", "ContainmentIntervalSeconds", 0.5f, new ConfigDescription("Seconds between checking pond fish positions. Reduce cautiously.", new AcceptableValueRange<float>(0.2f, 2f)));

            // Strings are added before the piece is registered, so the $piece_fbb_ tokens used by
            // the piece config and hover texts can resolve.
            RegisterLocalizations();
            // Registration waits for this event because CustomPiece clones the vanilla sign_notext
            // prefab, which does not exist earlier. RegisterBasket unsubscribes itself, so it runs
            // once.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterBasket;
            try
            {
                // PatchAll applies every [HarmonyPatch] class in this assembly, including the
                // three Sign prefixes. A failure is only logged, so the piece can still be
                // registered while sign interaction stays vanilla.
                new Harmony(ModGuid).PatchAll(typeof(FishBreedingPlugin).Assembly);
            }
            catch (Exception e)
            {
                Logger.LogError("Basket interaction Harmony patch failed: " + e);
            }
            Logger.LogInfo("Fish Breeding v" + ModVersion + " loaded: basket icon, recipe, three languages, safe local fish pickup.");
        }

        /// <summary>
        /// Messages are dropped when Awake has not yet assigned Instance.
        /// </summary>
        internal static void LogBreedingInfo(string message)
        {
            if (Instance != null)
            {
                Instance.Logger.LogInfo(message);
            }
        }

        internal static void LogBreedingWarning(string message)
        {
            if (Instance != null)
            {
                Instance.Logger.LogWarning(message);
            }
        }

        private void RegisterBasket()
        {
            try
            {
                // A null result leaves the piece with the sign's look. Only the icon render and
                // model swap below depend on it.
                GameObject visual = LoadBasketVisual();
                PieceConfig pieceConfig = new PieceConfig
                {
                    Name = "$piece_fbb_basket",
                    Description = "$piece_fbb_basket_desc",
                    PieceTable = PieceTables.Hammer,
                    Category = PieceCategories.Misc
                };
                // The third argument marks each material as recoverable when the piece is
                // deconstructed.
                pieceConfig.AddRequirement("FineWood", 20, true);
                pieceConfig.AddRequirement("Stone", 5, true);
                pieceConfig.AddRequirement("GreydwarfEye", 5, true);
                pieceConfig.AddRequirement("Root", 10, true);
                pieceConfig.AddRequirement("Thunderstone", 1, true);

                if (visual != null)
                {
                    try
                    {
                        // Renders the model from an isometric angle into the hammer-menu icon. A
                        // null result or exception only loses the icon and does not stop
                        // registration.
                        pieceConfig.Icon = RenderManager.Instance.Render(visual, RenderManager.IsometricRotation);
                        if (pieceConfig.Icon == null)
                        {
                            Logger.LogWarning("Basket icon render returned null; check RenderManager in BepInEx log.");
                        }
                    }
                    catch (Exception iconEx)
                    {
                        Logger.LogWarning("Basket icon rendering failed: " + iconEx);
                    }
                }

                // Clones sign_notext under MarkerPrefabName, which becomes the prefab name saved
                // with placed pieces. The Sign component stays on the clone, which is why the Sign
                // patches are needed.
                CustomPiece customPiece = new CustomPiece(MarkerPrefabName, "sign_notext", pieceConfig);

                // Replace vanilla sign appearance with our basket.
                if (visual != null)
                {
                    // Passing true includes inactive children, so none of the sign's meshes or
                    // colliders can reappear when the piece is activated.
                    foreach (Renderer renderer in customPiece.PiecePrefab.GetComponentsInChildren<Renderer>(true))
                    {
                        renderer.enabled = false;
                    }

                    foreach (Collider collider in customPiece.PiecePrefab.GetComponentsInChildren<Collider>(true))
                    {
                        collider.enabled = false;
                    }

                    // Instantiated with worldPositionStays false and then given an identity local
                    // transform, so the model sits exactly on the piece origin whatever transform
                    // it had in the bundle.
                    GameObject bundleInstance = Instantiate(visual, customPiece.PiecePrefab.transform, false);
                    bundleInstance.name = "FishBreedingBasket_Visual";
                    bundleInstance.transform.localPosition = Vector3.zero;
                    bundleInstance.transform.localRotation = Quaternion.identity;
                    bundleInstance.transform.localScale = Vector3.one;
                    bundleInstance.SetActive(true);

                    // NameToLayer returns -1 when no layer has that name, which is why the
                    // prefab's own layer is the fallback.
                    int pieceLayer = LayerMask.NameToLayer("piece");
                    if (pieceLayer < 0)
                    {
                        pieceLayer = customPiece.PiecePrefab.layer;
                        Logger.LogWarning("'piece' layer not found; falling back to sign prefab layer " + pieceLayer);
                    }

                    int attachedColliders = 0;
                    // Only enabled, solid colliders count. A model with one box collider and one
                    // trigger sphere gives attachedColliders = 1, and a model whose colliders are
                    // all triggers gives 0 plus the warning below.
                    foreach (Collider collider in bundleInstance.GetComponentsInChildren<Collider>(true))
                    {
                        if (!collider.enabled || collider.isTrigger)
                        {
                            continue;
                        }

                        collider.gameObject.layer = pieceLayer;
                        // The check avoids adding a second BasketColliderInteraction when the
                        // bundled model already carries one.
                        if (collider.GetComponent<BasketColliderInteraction>() == null)
                        {
                            collider.gameObject.AddComponent<BasketColliderInteraction>();
                        }

                        attachedColliders++;
                    }

                    Logger.LogInfo("Fish Breeding Basket visuals attached from AssetBundle; interaction colliders: " + attachedColliders + ", layer=" + pieceLayer);
                    if (attachedColliders == 0)
                    {
                        Logger.LogWarning("No active non-trigger colliders on basket! E interaction will be unavailable.");
                    }
                }
                else
                {
                    Logger.LogWarning("Basket AssetBundle unavailable; using original sign appearance.");
                }

                // When cloning failed, the throw lands in the catch below, which logs the error
                // and leaves the piece unregistered.
                if (customPiece.PiecePrefab == null)
                {
                    throw new InvalidOperationException("Failed to clone vanilla sign_notext prefab.");
                }

                // The marker goes on the prefab root, the ancestor that both the model colliders
                // and the Sign component find with GetComponentInParent.
                customPiece.PiecePrefab.AddComponent<FishPondMarker>();
                if (!PieceManager.Instance.AddPiece(customPiece))
                {
                    throw new InvalidOperationException("Jotunn PieceManager did not accept the basket piece.");
                }

                Logger.LogInfo("Fish Breeding registered in Hammer menu (prefab id: " + MarkerPrefabName + ").");
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not register Fish Breeding Basket: " + ex);
            }
            finally
            {
                // Unsubscribing in finally runs on success and on failure, so a failed
                // registration is not retried on later firings of the event.
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterBasket;
            }
        }

        private void RegisterLocalizations()
        {
            // Keys are added without the leading $ that the lookups use. The {0} in
            // piece_fbb_collected is a format slot filled by whoever formats that string.
            var loc = LocalizationManager.Instance.GetLocalization();
            string language = "English";
            loc.AddTranslation(ref language, new Dictionary<string, string>
            {
                { "piece_fbb_basket", "Spawning Basket" },
                { "piece_fbb_basket_desc", "A gift from Njörd, the Vanir god of the sea, winds, seafaring and fishing. Its ancient blue runes bless the waters with new life." },
                { "piece_fbb_collect", "Collect fish" },
                { "piece_fbb_no_extra", "No surplus fish to collect. Two of each species are kept." },
                { "piece_fbb_not_owner", "This basket or some fish are owned by another player. Try again when you own this area." },
                { "piece_fbb_collected", "Fish collection started: {0}. Two of each species remain." },
                { "piece_fbb_no_room", "Inventory full or fish too heavy. Uncollected fish remain in the pond." }
            });
            // The same variable is reused for each language because AddTranslation takes the
            // language name by ref.
            language = "German";
            loc.AddTranslation(ref language, new Dictionary<string, string>
            {
                { "piece_fbb_basket", "Laichkorb" },
                { "piece_fbb_basket_desc", "Ein Geschenk Njörds, des Wanengottes des Meeres, der Winde, der Seefahrt und des Fischfangs. Die uralten blauen Runen des Korbes segnen die Gewässer mit neuem Leben." },
                { "piece_fbb_collect", "Fische einsammeln" },
                { "piece_fbb_no_extra", "Keine überschüssigen Fische. Von jeder Art bleiben zwei zurück." },
                { "piece_fbb_not_owner", "Ein anderer Spieler besitzt diesen Laichkorb oder einige Fische. Versuche es erneut, wenn du Eigentümer dieses Bereichs bist." },
                { "piece_fbb_collected", "Fische eingesammelt: {0}. Zwei jeder Art bleiben zurück." },
                { "piece_fbb_no_room", "Inventar voll oder Fische zu schwer. Nicht eingesammelte Fische bleiben im Teich." }
            });
            language = "Hungarian";
            loc.AddTranslation(ref language, new Dictionary<string, string>
            {
                { "piece_fbb_basket", "Ívatókosár" },
                { "piece_fbb_basket_desc", "Njörd ajándéka, a ván istené, aki a tenger, a szelek, a hajózás és a halászat ura. A kosár ősi kék rúnái új élettel áldják meg a vizeket." },
                { "piece_fbb_collect", "Halak begyűjtése" },
                { "piece_fbb_no_extra", "Nincs begyűjthető szaporulat. Fajonként két hal marad." },
                { "piece_fbb_not_owner", "A kosár vagy néhány hal más játékos tulajdonában van. Próbáld meg a terület tulajdonosaként." },
                { "piece_fbb_collected", "Begyűjtés elindítva: {0} hal. Fajonként két hal marad." },
                { "piece_fbb_no_room", "Tele az inventory, vagy a halak túl nehezek. A többi hal a tóban marad." }
            });
        }

        /// <summary>
        /// Looks for the bundle file in the folder holding this plugin's DLL and returns the first
        /// matching GameObject. Every failure returns null, which the caller treats as keeping the
        /// sign look. The bundle stays loaded in a static field so the returned asset remains
        /// usable.
        /// </summary>
        private GameObject LoadBasketVisual()
        {
            // Assembly.Location can be empty, for example for an assembly loaded from bytes, and
            // GetDirectoryName then yields null or empty.
            string folder = Path.GetDirectoryName(typeof(FishBreedingPlugin).Assembly.Location);
            if (string.IsNullOrEmpty(folder))
            {
                return null;
            }
            string bundlePath = Path.Combine(folder, BundleFileName);
            if (!File.Exists(bundlePath))
            {
                Logger.LogWarning("Missing AssetBundle at " + bundlePath);
                return null;
            }
            _basketBundle = AssetBundle.LoadFromFile(bundlePath);
            if (_basketBundle == null)
            {
                Logger.LogWarning("AssetBundle.LoadFromFile failed at " + bundlePath);
                return null;
            }
            // Bundle asset names are full asset paths, often lowercase, so the test accepts the
            // prefab in any folder or at the root, ignoring case. The first match that loads as a
            // GameObject is returned.
            foreach (string assetName in _basketBundle.GetAllAssetNames())
            {
                if (assetName.EndsWith("/fishbreedingbasket.prefab", StringComparison.OrdinalIgnoreCase) ||
                    assetName.Equals("fishbreedingbasket.prefab", StringComparison.OrdinalIgnoreCase))
                {
                    GameObject visual = _basketBundle.LoadAsset<GameObject>(assetName);
                    if (visual != null)
                    {
                        Logger.LogInfo("Loaded basket prefab: " + assetName);
                        return visual;
                    }
                }
            }
            Logger.LogWarning("Bundle loaded but FishBreedingBasket.prefab was not found.");
            return null;
        }
    }
}
