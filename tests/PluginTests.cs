/*
 * Tests the plugin against the game stubs. A fixture writes a cfg file and loads the plugin once.
 * Each test then builds enemies the way the host does, sends hits through HitEnemyServerRpc and
 * runs one engine frame so that pending destroys take effect. Results are read from enemyHP, the
 * state index and an == null check, which the UnityEngine stub makes true once an object is
 * destroyed. The settings are static, so the test constructor resets them before each test.
 */
using System.IO;
using System.Linq;
using KillableJester;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace KillableJester.Tests
{
    /// <summary>Loads the plugin once per run, as the host does, after writing a setting into its cfg file.</summary>
    public class LoadedPlugin
    {
        public const string CfgPath = "BepInEx/config/" + Plugin.GUID + ".cfg";
        public readonly int LoadedHitsToKill;

        public LoadedPlugin()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CfgPath));
            // This must come before AddComponent, because the ConfigFile constructor reads the
            // file once when the plugin is created. Bind then finds HitsToKill = 2, and the reader
            // skips the '#' line.
            File.WriteAllText(CfgPath, "[General]\n# written by hand\nHitsToKill = 2\n");
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // Captured here because the test constructor sets HitsToKill to 3 before every test.
            LoadedHitsToKill = Plugin.HitsToKill.Value;
        }
    }

    /// <summary>The settings are static, so every test is in this one class and sets what it depends on.</summary>
    public class PluginTests : IClassFixture<LoadedPlugin>
    {
        private readonly LoadedPlugin plugin;

        public PluginTests(LoadedPlugin plugin)
        {
            this.plugin = plugin;
            // xUnit makes a new PluginTests for each test but shares the fixture, so values left
            // by one test would reach the next. DespawnAfterCloseSeconds is not reset here; only
            // the test that also turns PlayCloseAnimation on sets it.
            Plugin.HitsToKill.Value = 3;
            Plugin.OnlyWhenOpened.Value = true;
            Plugin.DebounceSeconds.Value = 0f;
            Plugin.CountOnlyPlayerHits.Value = true;
            Plugin.MatchVanillaJester.Value = true;
            Plugin.EnemyNameKeywords.Value = "jester,gilded,toy face";
            Plugin.PlayCloseAnimation.Value = false;
        }

        private static T Spawn<T>(string name, int state, params string[] states) where T : EnemyAI, new()
        {
            var go = new GameObject(name);
            var enemy = go.AddComponent<T>();
            enemy.IsServer = true;
            enemy.enemyType = new EnemyType { enemyName = name };
            enemy.enemyBehaviourStates = states.Select(s => new EnemyBehaviourState { name = s }).ToArray();
            enemy.currentBehaviourStateIndex = state;
            enemy.thisNetworkObject = go.AddComponent<NetworkObject>();
            return enemy;
        }

        private static void Hit(EnemyAI enemy, int player = 0)
        {
            enemy.HitEnemyServerRpc(1, player);
            // A zero-length frame carries out the destroys asked for during the hit without moving
            // Time.time, which the debounce check relies on.
            Engine.RunFrame();
        }

        [Fact]
        public void SettingWrittenInCfgReachesPluginAndFileListsEverySetting()
        {
            Assert.Equal(2, plugin.LoadedHitsToKill);
            string cfg = File.ReadAllText(LoadedPlugin.CfgPath);
            Assert.Contains("HitsToKill = 2", cfg);
            Assert.Contains("# Seconds to wait after the close animation", cfg);
            // Save rewrites the whole file from every bound entry after each Bind, which replaces
            // the hand-written text. Nine 'Key = Value' lines is the expected number of settings.
            Assert.Equal(9, cfg.Split('\n').Count(l => l.Contains(" = ")));
        }

        [Fact]
        public void OpenJesterTakesNoDamageAndIsDespawnedOnLastCountedHit()
        {
            // Index 2 is Chasing, an open state. Hits from players 0, 1 and 2 count 1, 2 and 3.
            // The first two leave enemyHP at 3, and the third despawns the jester.
            var jester = Spawn<JesterAI>("Jester", 2, "Roaming", "Cranking", "Chasing");
            Hit(jester, 0);
            Hit(jester, 1);
            Assert.True(jester != null);
            Assert.Equal(3, jester.enemyHP);
            Hit(jester, 2);
            Assert.True(jester == null);
            Assert.False(jester.thisNetworkObject.IsSpawned);
        }

        [Fact]
        public void ClosedHitResetsNonPlayerIsIgnoredSamePlayerIsDebounced()
        {
            Plugin.HitsToKill.Value = 2;
            var jester = Spawn<JesterAI>("Jester", 1, "Cranking", "Chasing");
            // With HitsToKill at 2: the Chasing hit counts 1, the Cranking hit resets the count,
            // the next Chasing hit counts 1 again and player -1 is ignored, so the jester lives.
            Hit(jester, 0);
            jester.currentBehaviourStateIndex = 0;
            Hit(jester, 0);
            jester.currentBehaviourStateIndex = 1;
            Hit(jester, 0);
            Hit(jester, -1);
            Assert.True(jester != null);

            Plugin.DebounceSeconds.Value = 10f;
            // Time.time has not moved since player 0 last hit, so this hit falls within the 10 s
            // window and is dropped. Player 1 then makes the count 2.
            Hit(jester, 0);
            Assert.True(jester != null);
            Hit(jester, 1);
            Assert.True(jester == null);
            Assert.Equal(3, jester.enemyHP);
        }

        [Fact]
        public void KeywordsPickTargetsAndVanillaJesterCanBeLeftAlone()
        {
            Plugin.HitsToKill.Value = 1;
            // 'Toy Face' matches the keyword 'toy face' through enemyName, and 'GildedBox(Clone)'
            // matches 'gilded' through the GameObject name. Spider takes normal damage, from 3 to
            // 2.
            var byEnemyName = Spawn<EnemyAI>("Toy Face", 0, "Chasing");
            var byObjectName = Spawn<EnemyAI>("x", 0, "Chasing");
            byObjectName.gameObject.name = "GildedBox(Clone)";
            var other = Spawn<EnemyAI>("Spider", 0, "Chasing");
            Hit(byEnemyName);
            Hit(byObjectName);
            Hit(other);
            Assert.True(byEnemyName == null && byObjectName == null);
            Assert.Equal(2, other.enemyHP);

            Plugin.MatchVanillaJester.Value = false;
            var jester = Spawn<JesterAI>("Jester", 0, "Chasing");
            // Expected to take normal damage even though 'jester' is still in the keyword list.
            Hit(jester);
            Assert.True(jester != null);
            Assert.Equal(2, jester.enemyHP);
        }

        [Fact]
        public void CloseAnimationClosesThenDespawnsAfterDelayOrKeepsItWithZero()
        {
            Plugin.HitsToKill.Value = 1;
            Plugin.PlayCloseAnimation.Value = true;
            Plugin.DespawnAfterCloseSeconds.Value = 2f;
            var jester = Spawn<JesterAI>("Jester", 1, "Roaming", "Chasing", "Closed");
            Hit(jester);
            Assert.Equal(2, jester.currentBehaviourStateIndex);
            // 1.9 s falls short of the 2 s delay, and the next 0.2 s passes it.
            Engine.RunFrame(1.9f);
            Assert.True(jester != null);
            Engine.RunFrame(0.2f);
            Assert.True(jester == null);

            Plugin.DespawnAfterCloseSeconds.Value = 0f;
            var kept = Spawn<JesterAI>("Jester", 1, "Roaming", "Chasing", "Closed");
            Hit(kept);
            Engine.RunFrame(10f);
            Assert.True(kept != null);
            Assert.Equal(2, kept.currentBehaviourStateIndex);
        }

        [Fact]
        public void ClientCallRunsTheOriginal()
        {
            var jester = Spawn<JesterAI>("Jester", 0, "Chasing");
            jester.IsServer = false;
            Hit(jester);
            Assert.Equal(2, jester.enemyHP);
        }

        [Fact]
        public void OpenStateNameCountsAndUnknownNameFallsBackToPopUpTimer()
        {
            Plugin.HitsToKill.Value = 1;
            var opened = Spawn<JesterAI>("Jester", 0, "Opened");
            opened.popUpTimer = 5f;
            Hit(opened);
            Assert.True(opened == null);

            var jester = Spawn<JesterAI>("Jester", 0, "Wandering");
            jester.popUpTimer = 5f;
            // With an unknown state name, a popUpTimer of 5 is expected to count as closed and 0
            // as open.
            Hit(jester);
            Assert.True(jester != null);
            jester.popUpTimer = 0f;
            Hit(jester);
            Assert.True(jester == null);
        }

        [Fact]
        public void WithoutNetworkObjectTheGameObjectIsDestroyed()
        {
            Plugin.HitsToKill.Value = 1;
            var jester = Spawn<JesterAI>("Jester", 0, "Chasing");
            jester.thisNetworkObject = null;
            Hit(jester);
            // With no NetworkObject, the GameObject itself is expected to be destroyed, and
            // destroying it marks this component destroyed too.
            Assert.True(jester == null && jester.gameObject == null);
        }
    }
}
