/*
 * Sets up the mod's settings and installs a Harmony prefix on EnemyAI.HitEnemyServerRpc. On the
 * server, that prefix takes over hits on matching enemies, so they never deal normal damage. Each
 * enemy gets its own hit counter, held in a weak table. A hit counts only while the enemy's
 * behaviour state reads as open, only if it comes from a player when that setting is on, and only
 * outside the debounce window for the same player. When the counter reaches the threshold, the
 * enemy is either despawned at once, or switched to a state whose name contains "clos" and
 * despawned later by a coroutine run on the plugin. State lists, fields and methods are all
 * reached by reflection, and failures fall back to defaults instead of throwing.
 */
using System.Collections;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace KillableJester
{
    [BepInPlugin(GUID, "KillableJester", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "com.lead.killablejester";

        /// <summary>
        /// Defeat uses this instance to host the delayed-despawn coroutine; if it is null, no
        /// delayed despawn is scheduled.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        internal static ConfigEntry<int>    HitsToKill;
        internal static ConfigEntry<bool>   OnlyWhenOpened;
        internal static ConfigEntry<float>  DebounceSeconds;
        internal static ConfigEntry<bool>   CountOnlyPlayerHits;
        internal static ConfigEntry<bool>   Verbose;
        internal static ConfigEntry<bool>   MatchVanillaJester;
        internal static ConfigEntry<string> EnemyNameKeywords;
        internal static ConfigEntry<bool>   PlayCloseAnimation;
        internal static ConfigEntry<float>  DespawnAfterCloseSeconds;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            HitsToKill = Config.Bind("General", "HitsToKill", 3,
                "Number of player weapon hits required to defeat the jester while it is open.");
            OnlyWhenOpened = Config.Bind("General", "OnlyWhenOpened", true,
                "Only allow hits to count while the jester is popped open (chasing).");
            DebounceSeconds = Config.Bind("General", "DebounceSeconds", 0.35f,
                "Hits from the same player within this window count as one (shotgun pellets / multi-hit frames).");
            CountOnlyPlayerHits = Config.Bind("General", "CountOnlyPlayerHits", true,
                "Ignore damage that is not from a player (turrets, landmines, explosions, etc).");

            MatchVanillaJester = Config.Bind("Targets", "MatchVanillaJester", true,
                "Also apply to the vanilla JesterAI (includes its subclasses).");
            EnemyNameKeywords = Config.Bind("Targets", "EnemyNameKeywords", "jester,gilded,goldenjester,toyface,toy face",
                "Comma separated keywords matched (case-insensitive) against enemyName, prefab name and script class name.");

            PlayCloseAnimation = Config.Bind("Death", "PlayCloseAnimation", false,
                "Play the Jester's closing (box) animation instead of disappearing instantly.");
            DespawnAfterCloseSeconds = Config.Bind("Death", "DespawnAfterCloseSeconds", 2f,
                "Seconds to wait after the close animation before despawning. Set to 0 to keep the closed Jester alive.");

            Verbose = Config.Bind("Debug", "VerboseLogging", false,
                "Log every hit and the detected behaviour state.");

            // Patching comes after every Bind, so the prefix never reads an unbound config entry.
            new Harmony(GUID).PatchAll();
            Log.LogInfo($"[KillableJester] v1.0.0 loaded - hits: {HitsToKill.Value} | close anim={PlayCloseAnimation.Value} | despawn delay={DespawnAfterCloseSeconds.Value}");
        }

        /// <summary>
        /// The coroutine runs on the plugin object rather than on the enemy, so it keeps running
        /// however the enemy changes. The check after the wait relies on Unity's overloaded ==,
        /// which makes a destroyed enemy compare equal to null, so an enemy removed during the
        /// delay is skipped.
        /// </summary>
        internal IEnumerator DespawnLater(EnemyAI enemy, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (enemy != null && enemy.gameObject != null)
                Patch_HitEnemyServerRpc.DespawnEnemy(enemy, "after close animation");
        }
    }

    /// <summary>
    /// Counts weapon hits on jester-like enemies via EnemyAI.HitEnemyServerRpc and
    /// defeats the enemy once the configured number of hits is reached.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAI), "HitEnemyServerRpc")]
    internal static class Patch_HitEnemyServerRpc
    {
        /// <summary>
        /// The start values keep the first hit from being debounced: LastPlayer differs from any
        /// real index and from -1, and -999 lies far before any Time.time.
        /// </summary>
        private sealed class HitState
        {
            public int   Count;
            public int   LastPlayer = int.MinValue;
            public float LastTime   = -999f;
        }

        /// <summary>
        /// Entries are keyed on the enemy instance and go away when the enemy is collected, so
        /// despawning needs no explicit cleanup.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EnemyAI, HitState> States =
            new System.Runtime.CompilerServices.ConditionalWeakTable<EnemyAI, HitState>();

        /// <summary>
        /// These are looked up once. Any of them may be null if the field does not exist, and every
        /// user checks for that.
        /// </summary>
        private static readonly FieldInfo F_States      = AccessTools.Field(typeof(EnemyAI), "enemyBehaviourStates");
        private static readonly FieldInfo F_StateIndex  = AccessTools.Field(typeof(EnemyAI), "currentBehaviourStateIndex");
        private static readonly FieldInfo F_NetworkObject = AccessTools.Field(typeof(EnemyAI), "thisNetworkObject");

        /// <summary>
        /// Returning true lets the original RPC run; returning false skips it. Non-matching enemies
        /// and client calls keep their normal behaviour, but every hit on a matching enemy on the
        /// server is swallowed, including the ones that are ignored.
        /// </summary>
        private static bool Prefix(EnemyAI __instance, object[] __args)
        {
            if (__instance == null) return true;
            if (!ShouldHandle(__instance)) return true;

            // Only the server handles the hit; on clients the original call runs.
            if (!__instance.IsServer) return true;

            // -1 stays when the argument is missing or not an int, and CountOnlyPlayerHits then
            // treats the hit as non-player.
            int hitter = -1;
            try
            {
                // The second RPC argument is the index of the player who hit.
                if (__args != null && __args.Length > 1 && __args[1] is int playerWhoHit) hitter = playerWhoHit;
            } catch { }

            var state = States.GetOrCreateValue(__instance);

            // A hit while closed resets the counter, so progress never carries over: two hits,
            // then close and reopen, and three fresh hits are needed again.
            if (!IsOpened(__instance))
            {
                state.Count = 0;
                state.LastPlayer = int.MinValue;
                state.LastTime = -999f;
                if (Plugin.Verbose.Value) Plugin.Log.LogInfo($"[KillableJester] hit ignored (closed, state={GetStateName(__instance)})");
                return false;
            }

            if (Plugin.CountOnlyPlayerHits.Value && hitter < 0)
            {
                if (Plugin.Verbose.Value) Plugin.Log.LogInfo("[KillableJester] non-player damage ignored");
                return false;
            }

            // With DebounceSeconds 0.35, player 2 hitting at t=10.0 and again at 10.2 gives 0.2 <
            // 0.35, so the second hit is dropped; a hit at 10.4 counts. A dropped hit does not
            // move LastTime, so the window is measured from the last counted hit. A different
            // player inside the window always counts.
            float now = Time.time;
            if (hitter == state.LastPlayer && (now - state.LastTime) < Plugin.DebounceSeconds.Value)
            {
                if (Plugin.Verbose.Value) Plugin.Log.LogInfo($"[KillableJester] debounced hit from player {hitter}");
                return false;
            }

            state.LastPlayer = hitter;
            state.LastTime = now;
            state.Count++;

            Plugin.Log.LogInfo($"[KillableJester] hit {state.Count}/{Plugin.HitsToKill.Value} by player {hitter} ({Describe(__instance)}, state={GetStateName(__instance)})");

            // With HitsToKill 3, the third counted hit defeats; with 1 or less, the first one
            // does. The counter is cleared first, so an enemy left alive after closing starts
            // again from zero.
            if (state.Count >= Plugin.HitsToKill.Value)
            {
                state.Count = 0;
                Defeat(__instance);
            }
            return false; // cancel HP damage; the Jester never gets killed by normal means
        }

        private static void Defeat(EnemyAI enemy)
        {
            if (Plugin.PlayCloseAnimation.Value)
            {
                // When no state name matches, this is 0, so the first state is used.
                int closeIndex = FindClosedStateIndex(enemy);
                bool switched = TrySwitchState(enemy, closeIndex);
                Plugin.Log.LogInfo($"[KillableJester] defeat: close animation state index={closeIndex} (switched={switched})");
                if (!switched) { DespawnEnemy(enemy, "close animation failed"); return; }
                // A delay of 0 or less leaves the closed enemy alive; while its state reads
                // closed, further hits are ignored.
                if (Plugin.DespawnAfterCloseSeconds.Value > 0f && Plugin.Instance != null)
                    Plugin.Instance.StartCoroutine(Plugin.Instance.DespawnLater(enemy, Plugin.DespawnAfterCloseSeconds.Value));
                return;
            }
            DespawnEnemy(enemy, "instant despawn");
        }

        /// <summary>
        /// Returns the first state whose name field or property contains "clos", ignoring case,
        /// checking the field before the property. Returns 0 when nothing matches, when the states
        /// are not a list, or when reflection throws.
        /// </summary>
        private static int FindClosedStateIndex(EnemyAI enemy)
        {
            try
            {
                var arr = F_States != null ? F_States.GetValue(enemy) : null;
                System.Collections.IList list = arr as System.Collections.IList;
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var st = list[i];
                        if (st == null) continue;
                        var t = st.GetType();
                        var fName = t.GetField("name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        var pName = t.GetProperty("name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        string name = fName != null ? fName.GetValue(st) as string : (pName != null ? pName.GetValue(st) as string : null);
                        if (!string.IsNullOrEmpty(name) && name.IndexOf("clos", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            return i;
                    }
                }
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// A one-parameter SwitchToBehaviourState is preferred; otherwise
        /// SwitchToBehaviourServerRpc is used. True means only that Invoke returned. Any exception,
        /// such as a parameter mismatch, gives false, and Defeat then despawns at once.
        /// </summary>
        private static bool TrySwitchState(EnemyAI enemy, int index)
        {
            try
            {
                var mi = AccessTools.Method(typeof(EnemyAI), "SwitchToBehaviourState");
                if (mi == null || mi.GetParameters().Length != 1) mi = AccessTools.Method(typeof(EnemyAI), "SwitchToBehaviourServerRpc");
                if (mi == null) return false;
                mi.Invoke(enemy, new object[]{ index });
                return true;
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"[KillableJester] SwitchToBehaviourState failed: {e.Message}");
                return false;
            }
        }

        /// <summary>JesterAI itself (and every subclass of it) plus anything whose name matches the keyword list.</summary>
        private static bool ShouldHandle(EnemyAI enemy)
        {
            // For JesterAI and its subclasses, only MatchVanillaJester decides and the keywords
            // are not consulted, so turning it off excludes them even when a keyword matches.
            if (enemy is JesterAI) return Plugin.MatchVanillaJester.Value;

            string enemyName = "";
            try { if (enemy.enemyType != null) enemyName = enemy.enemyType.enemyName ?? ""; } catch { }
            string cls = enemy.GetType().Name;
            string go = enemy.gameObject != null ? enemy.gameObject.name : "";

            // "jester, toy face" yields "jester" and "toy face"; blank pieces are skipped and a
            // null setting matches nothing. A keyword found in any of the three names is enough.
            foreach (string raw in (Plugin.EnemyNameKeywords.Value ?? "").Split(','))
            {
                string kw = raw.Trim();
                if (kw.Length == 0) continue;
                if (Contains(enemyName, kw) || Contains(cls, kw) || Contains(go, kw)) return true;
            }
            return false;
        }

        private static bool Contains(string text, string keyword)
        {
            return !string.IsNullOrEmpty(text) &&
                   text.IndexOf(keyword, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string Describe(EnemyAI enemy)
        {
            string enemyName = "";
            try { if (enemy.enemyType != null) enemyName = enemy.enemyType.enemyName ?? ""; } catch { }
            return $"type={enemy.GetType().Name}, enemy={enemyName}, go={(enemy.gameObject != null ? enemy.gameObject.name : "?")}";
        }

        /// <summary>Whether the Jester is currently popped open/chasing, judged by its behaviour state name.</summary>
        private static bool IsOpened(EnemyAI enemy)
        {
            // With OnlyWhenOpened off, every hit counts as if the enemy were open.
            if (!Plugin.OnlyWhenOpened.Value) return true;

            string state = GetStateName(enemy).ToLowerInvariant();

            // Chasing / popped / open states first, then closed / boxed / idle states
            if (state.Contains("chas") || state.Contains("attack") || state.Contains("hunt") || state.Contains("pop") || state.Contains("open")) return true;
            if (state.Contains("clos") || state.Contains("idle") || state.Contains("crank") || state.Contains("box")) return false;

            // Unknown state name: fall back to a pop-up timer field, if one exists.
            float? popUp = FindFloatField(enemy.GetType(), enemy, "popUpTimer", "popupTimer", "jesterPopTimer", "popTimer");
            if (popUp != null) return popUp.Value <= 0f;

            if (Plugin.Verbose.Value) Plugin.Log.LogInfo($"[KillableJester] unknown state for {Describe(enemy)} (state='{state}'), treating as closed");
            return false;
        }

        /// <summary>
        /// Walks from the given type up through its base types, stopping before object, and tries
        /// the names in order at each level. Returns the first float field found, or null if none
        /// is found.
        /// </summary>
        private static float? FindFloatField(System.Type type, object instance, params string[] names)
        {
            for (System.Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var n in names)
                {
                    try
                    {
                        var f = t.GetField(n, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (f != null && f.FieldType == typeof(float)) return (float)f.GetValue(instance);
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns "" when a field is missing, the index is negative or out of range, the entry is
        /// null, or reflection throws. IsOpened treats "" as an unknown state and falls back to the
        /// timer check.
        /// </summary>
        private static string GetStateName(EnemyAI enemy)
        {
            try
            {
                var states = F_States != null ? F_States.GetValue(enemy) : null;
                int idx = -1;
                if (F_StateIndex != null)
                {
                    if (F_StateIndex.GetValue(enemy) is int iv) idx = iv;
                }
                if (states == null || idx < 0) return "";

                object cur = null;
                System.Collections.IList list = states as System.Collections.IList;
                if (list != null)
                {
                    if (idx < list.Count) cur = list[idx];
                }
                else
                {
                    var arr = states as System.Array;
                    if (arr != null && idx < arr.Length) cur = arr.GetValue(idx);
                }
                if (cur == null) return "";

                var t = cur.GetType();
                var f = t.GetField("name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return (f.GetValue(cur) as string) ?? "";
                var p = t.GetProperty("name", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (p != null) return (p.GetValue(cur) as string) ?? "";
            }
            catch (System.Exception e)
            {
                if (Plugin.Verbose.Value) Plugin.Log.LogWarning($"[KillableJester] state read failed: {e.Message}");
            }
            return "";
        }

        internal static void DespawnEnemy(EnemyAI enemy, string reason)
        {
            try
            {
                var no = F_NetworkObject != null ? F_NetworkObject.GetValue(enemy) as Unity.Netcode.NetworkObject : null;
                // The object cast tests for a real null reference; the second test uses Unity's
                // overloaded == to reject a destroyed component.
                if ((object)no != null && no != null)
                {
                    // Passing true makes Netcode destroy the object as well as despawn it.
                    no.Despawn(true);
                    Plugin.Log.LogInfo($"[KillableJester] despawned {Describe(enemy)} ({reason})");
                    return;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning($"[KillableJester] NetworkObject.Despawn failed: {e.Message}"); }

            // Fallback: destroy the GameObject
            try
            {
                // Reached when there is no live network object or when Despawn threw.
                Object.Destroy(enemy.gameObject);
                Plugin.Log.LogInfo($"[KillableJester] GameObject destroyed (fallback): {Describe(enemy)}");
            }
            catch (System.Exception e) { Plugin.Log.LogError($"[KillableJester] destroy failed: {e.Message}"); }
        }
    }
}
