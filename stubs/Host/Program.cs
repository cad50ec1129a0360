/*
 * Stand-in for the host: BepInEx's chain loader, which adds the plugin as a component, and the game
 * on the server, which spawns enemies and sends them hits. Reads one command a line from standard
 * input; each ends a frame and prints the enemy's status.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using KillableJester;
using Unity.Netcode;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var enemies = new List<EnemyAI>();
string line;
while ((line = Console.ReadLine()) != null)
{
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    try
    {
        if (!new[] { "spawn", "state", "hit", "wait" }.Contains(a[0])) throw new FormatException("unknown command " + a[0]);
        bool spawn = a[0] == "spawn", wait = a[0] == "wait";
        int n = spawn ? enemies.Count + 1 : wait ? 0 : int.Parse(a[1]);
        EnemyAI enemy = spawn || wait ? null : enemies[n - 1];
        float delta = 0f;
        switch (a[0])
        {
            case "spawn":
                var states = a[3].Split(',').Select(s => new EnemyBehaviourState { name = s }).ToArray();
                var go = new GameObject(a[2]);
                enemy = a[1] == "JesterAI" ? go.AddComponent<JesterAI>() : a[1] == "EnemyAI" ? go.AddComponent<EnemyAI>() : throw new FormatException("unknown enemy class " + a[1]);
                enemy.IsServer = true;
                enemy.enemyType = new EnemyType { enemyName = a[2] };
                enemy.enemyBehaviourStates = states;
                enemy.thisNetworkObject = go.AddComponent<NetworkObject>();
                enemies.Add(enemy);
                break;
            case "state": enemy.currentBehaviourStateIndex = int.Parse(a[2]); break;
            case "hit": enemy.HitEnemyServerRpc(a.Length > 3 ? int.Parse(a[3]) : 1, int.Parse(a[2])); break;
            case "wait": delta = float.Parse(a[1], CultureInfo.InvariantCulture); break;
        }
        Engine.RunFrame(delta);
        // After a wait, every enemy's status; else the one the command named.
        for (int i = wait ? 1 : n; i <= (wait ? enemies.Count : n); i++)
        {
            var e = enemies[i - 1];
            int s = e.currentBehaviourStateIndex;
            string state = s >= 0 && s < e.enemyBehaviourStates.Length ? e.enemyBehaviourStates[s].name : "?";
            Console.WriteLine($"enemy {i}: hp={e.enemyHP} state={state} {(e != null ? "alive" : "gone")}");
        }
    }
    catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentOutOfRangeException || e is OverflowException)
    {
        Console.WriteLine($"error: {e.Message} (spawn <EnemyAI|JesterAI> <name> <state>,...; state <n> <index>; hit <n> <player> [force]; wait <seconds>)");
    }
}
