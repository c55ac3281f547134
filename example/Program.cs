// The start: plays the loader (loads the plug-in) and the game (a short level), through the
// stand-ins in stubs/. What the plug-in shows is printed by them: [banner ...] and [chat] lines.
using System;
using System.IO;
using Agents;
using BepInEx;
using Enemies;
using GameData;
using Player;
using SleeperAlert;
using SNetwork;
using UnityEngine;

// The loader: settings in BepInEx/config under the current folder, then Load().
Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
new SleeperAlertPlugin().Load();
Console.WriteLine($"Settings: {Path.Combine(Paths.ConfigPath, "SleeperAlert.cfg")}");

// The game: this machine hosts a level with two players.
var chat = PlayerChatManager.Current = new PlayerChatManager();
SNet.IsMaster = true;
var host = new PlayerAgent { GlobalID = 1, Owner = new SNet_Player { Lookup = 76561198000000001, NickName = "Host" } };
var bob = new PlayerAgent { GlobalID = 2, Owner = new SNet_Player { Lookup = 76561198000000002, NickName = "Bob" } };
PlayerManager.PlayerAgentsInLevel.AddRange(new[] { host, bob });
PlayerManager.LocalPlayerAgent = host;

ushort nextEnemyId = 100;
EnemyAI Enemy(string datablock, PlayerAgent target) => new()
{
    Agent = new EnemyAgent { GlobalID = nextEnemyId++, EnemyData = new EnemyDataBlock { name = datablock } },
    Target = new AgentTarget { m_agent = target }
};

void FramesPass(float seconds)
{
    for (var end = Time.time + seconds; Time.time < end; Time.time += 0.1f)
    {
        chat.Update();
    }
}

Time.time = 100f;
Console.WriteLine("-- Host wakes three sleepers; Bob makes a scout scream");
foreach (var sleeper in new[] { "Striker_Hibernate", "Striker_Hibernate", "Shooter_Hibernate" })
{
    new ES_HibernateWakeUp { m_ai = Enemy(sleeper, host) }.DoWakeup(false, 0, 0f, false);
}

new ES_ScoutScream { m_ai = Enemy("Scout_Hibernate", bob) }.DoStartScream();
FramesPass(3f);

Console.WriteLine("-- Bob shoots Host; a mine goes off next to Bob");
new Dam_PlayerDamageBase { Owner = host, Health = 100f, HealthMax = 100f }.AddHealth(-25f, bob);
new Dam_PlayerDamageBase { Owner = bob, Health = 100f, HealthMax = 100f }
    .ReceiveExplosionDamage(new pExplosionDamageData { gearCategoryId = 7, damage = 40f });
FramesPass(3f);

Console.WriteLine("-- As a client, a marked report from the host arrives in chat");
SNet.IsMaster = false;
Time.time += 5f;
var english = File.ReadAllText(Path.Combine(Paths.ConfigPath, "SleeperAlert.cfg")).Contains("Language = en");
PlayerChatManager.PostChatMessageLocaly(host.Owner,
    "\u200B" + (english ? "⚠ Host woke up Tank!" : "⚠ Host 惊醒了坦克!"), null);
