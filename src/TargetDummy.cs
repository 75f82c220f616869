/*
 * Turns the Ally Dummy into a pseudo-player that other mods can treat as a teammate, and binds the
 * mod's settings. Create builds an inactive object holding PhotonView, PlayerHealth,
 * PlayerVisionTarget and PlayerAvatar, wires them together through reflection, and keeps the
 * health component in static state. The Harmony prefixes then catch heals and hurts aimed at that
 * health component and send them to the owning Dummy, either directly on the host or as a request
 * through Net. The postfixes make the avatar appear in player lists, in lookups by view ID and in
 * name lookups. Forget clears the shared state so every patch passes calls through again, and a
 * postfix on the gacha machine's Awake adds the Spawner.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TargetDummy
{
    [HarmonyPatch]
    internal static class PseudoPlayer
    {
        /// <summary>
        /// Written into the PhotonView's private ID field in Create, and answered by
        /// FromPhotonIdPostfix, so a lookup of this number resolves to the pseudo-player.
        /// </summary>
        internal const int ViewId = 16700001;
        internal const string DisplayName = "Ally Dummy";

        /// <summary>
        /// Private game fields looked up by name once, when the type is first used; if a lookup
        /// finds nothing, the matching ?.SetValue below is skipped and that link is left unset.
        /// </summary>
        private static readonly FieldInfo ViewIdField = AccessTools.Field(typeof(PhotonView), "viewIdField");
        private static readonly FieldInfo NameField = AccessTools.Field(typeof(PlayerAvatar), "playerName");
        private static readonly FieldInfo HealthField = AccessTools.Field(typeof(PlayerHealth), "health");
        private static readonly FieldInfo MaxHealthField = AccessTools.Field(typeof(PlayerHealth), "maxHealth");
        private static readonly FieldInfo HealthAvatarField = AccessTools.Field(typeof(PlayerHealth), "playerAvatar");
        private static readonly FieldInfo HealthViewField = AccessTools.Field(typeof(PlayerHealth), "photonView");
        private static readonly FieldInfo VisionAvatarField = AccessTools.Field(typeof(PlayerVisionTarget), "PlayerAvatar");
        private static readonly FieldInfo VisionViewField = AccessTools.Field(typeof(PlayerVisionTarget), "PhotonView");

        internal static PlayerAvatar Avatar { get; private set; }

        /// <summary>
        /// Shared static state set by Create and cleared by Forget; health is the instance the
        /// patches compare against.
        /// </summary>
        private static PlayerHealth health;
        private static Transform vision;
        private static Dummy owner;
        private static Collider body;

        /// <summary>
        /// The game's assembly and this mod's assembly, compared against stack frames in
        /// CalledByGame.
        /// </summary>
        private static readonly Assembly Game = typeof(SemiFunc).Assembly;
        private static readonly Assembly Self = typeof(PseudoPlayer).Assembly;

        /// <summary>
        /// False before Create, after Forget or a failed Create, and for every real player's
        /// health, so the patches leave the original methods alone in those cases.
        /// </summary>
        private static bool IsDummy(PlayerHealth h)
        {
            return h != null && h == health && health != null;
        }

        /// <summary>
        /// feet is a local position under the ally, and bodyHitbox is the collider UpdateVision
        /// projects onto. owner and body are set first, so a later failure leaves them assigned
        /// while Avatar and health are cleared.
        /// </summary>
        internal static void Create(Dummy ally, Vector3 feet, Collider bodyHitbox)
        {
            try
            {
                owner = ally;
                body = bodyHitbox;

                var go = new GameObject(DisplayName);
                // components added while inactive never Awake, so nothing registers itself with the game
                go.SetActive(false);
                // Parented to the ally so the pseudo-player moves with it.
                go.transform.SetParent(ally.transform, false);
                go.transform.localPosition = feet;

                // Each GetComponent runs on a new object, so in practice every component is added
                // here.
                var view = go.GetComponent<PhotonView>() ?? go.AddComponent<PhotonView>();
                ViewIdField?.SetValue(view, ViewId);
                var playerHealth = go.GetComponent<PlayerHealth>() ?? go.AddComponent<PlayerHealth>();
                var sight = go.GetComponent<PlayerVisionTarget>() ?? go.AddComponent<PlayerVisionTarget>();
                var avatar = go.GetComponent<PlayerAvatar>() ?? go.AddComponent<PlayerAvatar>();

                // A separate object that stays active, parented to the ally rather than to the
                // inactive object, and moved every frame by UpdateVision.
                vision = new GameObject(DisplayName + " Vision Point").transform;
                vision.SetParent(ally.transform, false);
                vision.position = ally.Chest.position;

                // Links each component to the others the way a real player's are linked, so code
                // reaching the avatar through health or vision finds the same set.
                avatar.photonView = view;
                avatar.playerHealth = playerHealth;
                avatar.PlayerVisionTarget = sight;
                NameField?.SetValue(avatar, DisplayName);

                HealthAvatarField?.SetValue(playerHealth, avatar);
                HealthViewField?.SetValue(playerHealth, view);
                sight.VisionTransform = vision;
                VisionAvatarField?.SetValue(sight, avatar);
                VisionViewField?.SetValue(sight, view);

                // health and Avatar are assigned only after all the wiring succeeded, so the
                // patches never match a half-built set.
                health = playerHealth;
                Avatar = avatar;
                // Seeds the private health fields; after this the game's own health code never
                // runs on them, because the prefixes skip it.
                SyncHealth(ally.Health, ally.MaxHealth);
                Plugin.Log.LogInfo("Ally Dummy joined as a pseudo-player (network ID " + ViewId + "): other mods will see it as a teammate.");
            }
            catch (System.Exception exception)
            {
                // With these two null, IsDummy is false and the list and ID postfixes return
                // early, so a failed build only leaves the game's normal behaviour.
                Avatar = null;
                health = null;
                Plugin.Log.LogError("Making the Ally Dummy a pseudo-player failed; mods won't see it as a teammate: " + exception);
            }
        }

        /// <summary>
        /// Copies the ally's numbers into the private fields so anything reading the PlayerHealth
        /// sees current values; it does nothing before Create.
        /// </summary>
        internal static void SyncHealth(int hp, int max)
        {
            if (health == null)
            {
                return;
            }
            HealthField?.SetValue(health, hp);
            MaxHealthField?.SetValue(health, max);
        }

        /// <summary>
        /// Keeps the vision point on the ally's surface on the side facing the camera, at chest
        /// height. For example, with the chest at (0,1.2,0) and the camera at (3,1.7,4), the
        /// flattened direction is (0.6,0,0.8) and the probe point is (1.2,1.2,1.6). The point on
        /// the body closest to the probe, lifted to y 1.2 and pushed 0.08 m further out, becomes
        /// the vision position.
        /// </summary>
        internal static void UpdateVision(Camera cam)
        {
            if (vision == null || owner == null || owner.Chest == null)
            {
                return;
            }
            var chest = owner.Chest.position;
            var direction = cam != null ? cam.transform.position - chest : owner.transform.forward;
            // Only horizontal direction counts, so camera height does not tilt the point up or
            // down.
            direction.y = 0f;
            // A camera within 0.01 m horizontally, for example straight overhead, gives no usable
            // direction, so the ally's forward is used instead.
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = owner.transform.forward;
            }
            direction.Normalize();

            // where a ray from the chest towards the camera leaves the body
            var surface = body != null ? body.ClosestPoint(chest + direction * 2f) : chest;
            // ClosestPoint can land above or below the chest on a tall collider; this pins it back
            // to chest height.
            surface.y = chest.y;
            vision.position = surface + direction * 0.08f;
        }

        /// <summary>
        /// Zero or negative amounts are dropped. Only the master client (or a single player)
        /// changes the ally's health directly, at a point one metre in front of the chest. A client
        /// sends a heal request with no position instead.
        /// </summary>
        private static void RouteHeal(int amount)
        {
            if (amount <= 0 || owner == null)
            {
                return;
            }
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                owner.HostHeal(amount, owner.Chest.position + owner.transform.forward);
            }
            else
            {
                Net.Request(HitInfo.Kind.Heal, amount, Vector3.zero);
            }
        }

        /// <summary>
        /// Same split as RouteHeal. On the host the hit reaches TargetDummyHit packed as a float
        /// array of damage followed by the direction's x, y and z; a client sends a Direct request
        /// carrying the direction.
        /// </summary>
        private static void RouteHurt(int damage, Vector3 direction)
        {
            if (damage <= 0 || owner == null)
            {
                return;
            }
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                owner.TargetDummyHit(new[] { (float)damage, direction.x, direction.y, direction.z });
            }
            else
            {
                Net.Request(HitInfo.Kind.Direct, damage, direction);
            }
        }

        /// <summary>
        /// Returning false skips the game's own Heal for the pseudo-player only; every other
        /// player's heal runs unchanged.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerHealth), "Heal")]
        private static bool HealPrefix(PlayerHealth __instance, int healAmount)
        {
            if (!IsDummy(__instance))
            {
                return true;
            }
            RouteHeal(healAmount);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerHealth), "HealOther")]
        private static bool HealOtherPrefix(PlayerHealth __instance, int healAmount)
        {
            if (!IsDummy(__instance))
            {
                return true;
            }
            RouteHeal(healAmount);
            return false;
        }

        /// <summary>
        /// A plain Hurt has no source position, so the hit carries a zero direction.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerHealth), "Hurt")]
        private static bool HurtPrefix(PlayerHealth __instance, int damage)
        {
            if (!IsDummy(__instance))
            {
                return true;
            }
            RouteHurt(damage, Vector3.zero);
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerHealth), "HurtOther")]
        private static bool HurtOtherPrefix(PlayerHealth __instance, int damage, Vector3 hurtPosition)
        {
            if (!IsDummy(__instance))
            {
                return true;
            }
            // Points from the hit position towards the chest. A hit at (0,1.2,-2) on a chest at
            // (0,1.2,0) gives (0,0,1). Anything closer than 0.01 m is sent as a zero vector
            // instead of a normalised near-zero one.
            var direction = owner != null ? owner.Chest.position - hurtPosition : Vector3.zero;
            RouteHurt(damage, direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.zero);
            return false;
        }

        /// <summary>
        /// Adds the pseudo-player to the game's player list only for callers outside the game and
        /// its libraries, so the game's own loops never see it while other mods do.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SemiFunc), "PlayerGetList")]
        private static void PlayerGetListPostfix(ref List<PlayerAvatar> __result)
        {
            if (Avatar == null || __result == null || CalledByGame())
            {
                return;
            }
            // A new list on each call, so a caller holding or editing one result, or calling
            // again while looping over it, never touches another's.
            var withDummy = new List<PlayerAvatar>(__result);
            // Guards against adding the avatar twice if the original list already holds it.
            if (!withDummy.Contains(Avatar))
            {
                withDummy.Add(Avatar);
            }
            __result = withDummy;
        }

        /// <summary>
        /// Runs after the original, so for the fixed view ID it overrides whatever the game found;
        /// every other ID keeps the original result.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(SemiFunc), "PlayerAvatarGetFromPhotonID")]
        private static void FromPhotonIdPostfix(int photonID, ref PlayerAvatar __result)
        {
            if (photonID == ViewId && Avatar != null)
            {
                __result = Avatar;
            }
        }

        /// <summary>
        /// Answers with the display name and skips the original for the pseudo-player, because the
        /// game's name lookup is not given the data a real player has.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(SemiFunc), "PlayerGetName")]
        private static bool PlayerGetNamePrefix(PlayerAvatar player, ref string __result)
        {
            if (player == null || Avatar == null || player != Avatar)
            {
                return true;
            }
            __result = DisplayName;
            return false;
        }

        /// <summary>
        /// Walks the stack from the caller outward and lets the first frame that is not glue
        /// decide. It skips frames named after PlayerGetList, this mod's own code, dynamic
        /// assemblies and Harmony or MonoMod frames. When this mod itself asks for the list, the
        /// decision therefore falls to whoever called into this mod. An unreadable stack or a stack
        /// of only glue counts as the game, which returns the plain list.
        /// </summary>
        private static bool CalledByGame()
        {
            var frames = new StackTrace(1, false).GetFrames();
            if (frames == null)
            {
                return true;
            }
            foreach (var frame in frames)
            {
                var method = frame.GetMethod();
                if (method == null || method.Name.Contains("PlayerGetList"))
                {
                    continue;
                }
                var type = method.DeclaringType;
                if (type == null)
                {
                    continue;
                }
                var from = type.Assembly;
                if (from == Self || from.IsDynamic)
                {
                    continue; // a patch of ours right above the original
                }
                var name = from.GetName().Name;
                if (name.StartsWith("0Harmony") || name.StartsWith("Harmony") || name.StartsWith("MonoMod"))
                {
                    continue; // the trampoline glue holding the original's frame
                }
                // the game and its libraries get the plain list; other mods get the dummy added
                return from == Game || name == "Assembly-CSharp-firstpass"
                    || name.StartsWith("UnityEngine") || name.StartsWith("Unity.")
                    || name.StartsWith("Photon") || name == "mscorlib" || name.StartsWith("System");
            }
            return true;
        }

        /// <summary>
        /// Drops every static reference so IsDummy and the postfixes stop matching; it destroys no
        /// objects.
        /// </summary>
        internal static void Forget()
        {
            Avatar = null;
            health = null;
            vision = null;
            owner = null;
            body = null;
        }
    }

    /// <summary>
    /// Config entries read by the rest of the mod. Bind must run before any of them is read, since
    /// each entry is null until then.
    /// </summary>
    internal static class Settings
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> OnlyInShop;
        internal static ConfigEntry<bool> AutoPlace;
        internal static ConfigEntry<bool> PreferRightSide;
        internal static ConfigEntry<float> SideDistance, ForwardDistance, ExtraYaw;

        internal static ConfigEntry<float> TotalHeight, RobeHeight, CrossbarHeight, RobeYaw, Wobble;
        internal static ConfigEntry<string> HideRobeParts;
        internal static ConfigEntry<bool> LogRobeParts, DebugLog;
        internal static ConfigEntry<bool> ApplyRobeResistance, ShowForce, ShowTotal, NumbersThroughWalls;
        internal static ConfigEntry<float> NumberSize, NumberLifetime;

        internal static ConfigEntry<bool> AllyEnabled, AllyHealthBar;
        internal static ConfigEntry<int> AllyMaxHealth, AllyStartHealth;
        internal static ConfigEntry<float> AllyResetAfter, AllyTotalHeight, DroidHeight, AllyCrossbarHeight, DroidYaw;
        internal static ConfigEntry<string> HideDroidParts;

        /// <summary>
        /// Entries with an AcceptableValueRange are kept within that range by BepInEx when loaded
        /// or set. Two entries both use the key "Enabled", but they sit in different sections,
        /// Placement and Ally Dummy, so they stay separate. The same goes for the two "TotalHeight"
        /// keys and the two "CrossbarHeight" keys.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            Enabled = cfg.Bind("Placement", "Enabled", true, "Spawn the target dummy.");
            OnlyInShop = cfg.Bind("Placement", "OnlyInShop", true,
                "Only spawn it in the shop (set false to spawn it wherever the cosmetics gacha machine is).");
            AutoPlace = cfg.Bind("Placement", "AutoPlace", true,
                "Search around the gacha machine for the clear spot nearest the ideal one (floor, no walls, room for the stand). Set false to use the ideal spot exactly, even if it's tight.");
            PreferRightSide = cfg.Bind("Placement", "PreferRightSide", true,
                "Put the Target Dummy on the machine's right side (seen from the front) and the Ally Dummy on its left. False swaps them.");
            SideDistance = cfg.Bind("Placement", "SideGap", 1.3f, new ConfigDescription(
                "Ideal gap in metres between the side of the gacha machine and the dummy's centre.",
                new AcceptableValueRange<float>(0.5f, 8f)));
            ForwardDistance = cfg.Bind("Placement", "ForwardOffset", 0.3f, new ConfigDescription(
                "Ideal distance in metres in front of the machine's centre (negative = further back).",
                new AcceptableValueRange<float>(-4f, 8f)));
            ExtraYaw = cfg.Bind("Placement", "ExtraYaw", 0f, new ConfigDescription(
                "Extra turn in degrees. By default the dummy faces the same way as the machine's front.",
                new AcceptableValueRange<float>(-180f, 180f)));

            TotalHeight = cfg.Bind("Model", "TotalHeight", 2.6f, new ConfigDescription(
                "Height of the whole dummy in metres, stand included.",
                new AcceptableValueRange<float>(1.5f, 4f)));
            RobeHeight = cfg.Bind("Model", "RobeHeight", 1.9f, new ConfigDescription(
                "Height of the Robe on the stand in metres. Its hem sits at TotalHeight - RobeHeight.",
                new AcceptableValueRange<float>(0.8f, 3.5f)));
            CrossbarHeight = cfg.Bind("Model", "CrossbarHeight", 0.72f, new ConfigDescription(
                "Where the arm crossbar sits, as a fraction of the Robe's height from its hem (0.72 is about the shoulders).",
                new AcceptableValueRange<float>(0.3f, 0.95f)));
            RobeYaw = cfg.Bind("Model", "RobeYaw", 0f, new ConfigDescription(
                "Turns only the Robe on the stand, in degrees, in case it faces the wrong way.",
                new AcceptableValueRange<float>(-180f, 180f)));
            HideRobeParts = cfg.Bind("Model", "HideRobeParts", "",
                "Comma-separated names (or parts of names) of Robe pieces to hide, if an odd piece shows up. Turn on LogRobeParts to list the names in LogOutput.log.");
            LogRobeParts = cfg.Bind("Model", "LogRobeParts", true,
                "List the visible pieces of the Robe and the droid in LogOutput.log when each dummy is first built.");
            DebugLog = cfg.Bind("Model", "DebugLog", true,
                "Write every hit, heal and placement decision to LogOutput.log (handy while testing; turn off later).");

            ApplyRobeResistance = cfg.Bind("Numbers", "ApplyRobeResistance", true,
                "Show the damage after the Robe's own damage resistance, i.e. what a real Robe would lose. False shows the raw damage.");
            ShowForce = cfg.Bind("Numbers", "ShowForce", true,
                "Show knockback, torque, stun and impact values under the damage.");
            ShowTotal = cfg.Bind("Numbers", "ShowTotal", true,
                "Show a running total above the dummy. It resets after 3 seconds without a hit.");
            NumberSize = cfg.Bind("Numbers", "NumberSize", 1f, new ConfigDescription(
                "Size of the numbers.", new AcceptableValueRange<float>(0.3f, 4f)));
            NumberLifetime = cfg.Bind("Numbers", "NumberLifetime", 1.4f, new ConfigDescription(
                "Seconds each number stays up.", new AcceptableValueRange<float>(0.3f, 6f)));
            NumbersThroughWalls = cfg.Bind("Numbers", "NumbersThroughWalls", true,
                "Draw the numbers on top of everything so the dummy never hides them.");
            Wobble = cfg.Bind("Numbers", "Wobble", 1f, new ConfigDescription(
                "How much the dummy rocks when hit (0 = rigid). Only the looks move; it never actually shifts.",
                new AcceptableValueRange<float>(0f, 3f)));

            AllyEnabled = cfg.Bind("Ally Dummy", "Enabled", true,
                "Spawn the Ally Dummy: a player droid on a stand, on the other side of the gacha machine. It counts as a teammate: friendly fire hurts it and healing (e.g. HatterWeaponsPack's Healing Wand) heals it. Its health never drops below 1.");
            AllyMaxHealth = cfg.Bind("Ally Dummy", "MaxHealth", 1000, new ConfigDescription(
                "Its maximum health.", new AcceptableValueRange<int>(2, 100000)));
            AllyStartHealth = cfg.Bind("Ally Dummy", "StartHealth", 1000, new ConfigDescription(
                "Health it starts with (capped at MaxHealth). Lower it to test healing straight away.",
                new AcceptableValueRange<int>(1, 100000)));
            AllyResetAfter = cfg.Bind("Ally Dummy", "ResetAfterSeconds", 0f, new ConfigDescription(
                "Return to StartHealth after this many seconds without being hurt or healed (0 = never).",
                new AcceptableValueRange<float>(0f, 600f)));
            AllyTotalHeight = cfg.Bind("Ally Dummy", "TotalHeight", 2.5f, new ConfigDescription(
                "Height of the whole Ally Dummy in metres, stand included.",
                new AcceptableValueRange<float>(1.5f, 4f)));
            DroidHeight = cfg.Bind("Ally Dummy", "DroidHeight", 1.6f, new ConfigDescription(
                "Height of the droid on the stand in metres. Its feet hang at TotalHeight - DroidHeight.",
                new AcceptableValueRange<float>(0.6f, 3.5f)));
            AllyCrossbarHeight = cfg.Bind("Ally Dummy", "CrossbarHeight", 0.62f, new ConfigDescription(
                "Where the arm crossbar sits, as a fraction of the droid's height from its feet.",
                new AcceptableValueRange<float>(0.3f, 0.95f)));
            DroidYaw = cfg.Bind("Ally Dummy", "DroidYaw", 0f, new ConfigDescription(
                "Turns only the droid on the stand, in degrees, in case it faces the wrong way.",
                new AcceptableValueRange<float>(-180f, 180f)));
            HideDroidParts = cfg.Bind("Ally Dummy", "HideDroidParts", "",
                "Comma-separated names (or parts of names) of droid pieces to hide. The names are listed in LogOutput.log (LogRobeParts lists both models).");
            AllyHealthBar = cfg.Bind("Ally Dummy", "HealthBar", true,
                "Show a health bar with its health over its head.");
        }
    }

    [HarmonyPatch(typeof(CosmeticShopMachine), "Awake")]
    internal static class MachineAwakePatch
    {
        /// <summary>
        /// Runs after each gacha machine's Awake and adds a Spawner unless both dummies are
        /// disabled or the machine already has one, so a machine never gets two. OnlyInShop and the
        /// rest are left for the Spawner to read.
        /// </summary>
        private static void Postfix(CosmeticShopMachine __instance)
        {
            if ((!Settings.Enabled.Value && !Settings.AllyEnabled.Value)
                || __instance.GetComponent<Spawner>() != null)
            {
                return;
            }
            __instance.gameObject.AddComponent<Spawner>();
        }
    }
}
