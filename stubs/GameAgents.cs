// Stand-in for the game's agents, players and enemies: plain objects that the example or a test
// builds as a level would, and the enemy states whose wake methods the plug-in patches. The states
// do nothing more here; the game's AI is not rebuilt.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Agents;
using GameData;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using SNetwork;
using UnityEngine;

namespace Agents
{
    public enum AgentType
    {
        Player,
        Enemy,
        Decoy,
        SentryGun
    }

    public class Agent : Il2CppObjectBase
    {
        public AgentType Type;
        public ushort GlobalID;
        public Vector3 Position;
    }
}

namespace Player
{
    public class PlayerAgent : Agent
    {
        public SNet_Player Owner;
        public string PlayerName;

        public PlayerAgent()
        {
            Type = AgentType.Player;
        }
    }

    public static class PlayerManager
    {
        public static readonly List<PlayerAgent> PlayerAgentsInLevel = new();
        public static PlayerAgent LocalPlayerAgent;

        public static PlayerAgent GetLocalPlayerAgent() => LocalPlayerAgent;

        /// <summary>
        /// The nearest player of the level within distance of the position.
        /// </summary>
        public static bool TryGetCloseEnoughPlayerAgent(Vector3 position, float distance, out PlayerAgent player)
        {
            player = PlayerAgentsInLevel
                .Where(p => Vector3.Distance(p.Position, position) <= distance)
                .OrderBy(p => Vector3.Distance(p.Position, position))
                .FirstOrDefault();
            return player != null;
        }
    }
}

namespace GameData
{
    public class EnemyDataBlock
    {
        public string name;
        public uint persistentID;
    }
}

namespace Enemies
{
    public class EnemyAgent : Agent
    {
        public EnemyDataBlock EnemyData;

        public EnemyAgent()
        {
            Type = AgentType.Enemy;
        }
    }

    /// <summary>
    /// What the AI is after; m_agent is null while it has no target.
    /// </summary>
    public class AgentTarget
    {
        public Agent m_agent;
    }

    public class EnemyAI
    {
        public EnemyAgent Agent;
        public AgentTarget Target = new();
    }

    public class ES_HibernateWakeUp
    {
        public EnemyAI m_ai;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoWakeup(bool turn, int index, float delay, bool isPropagatedWakeup)
        {
        }
    }

    public class ES_ScoutScream
    {
        public EnemyAI m_ai;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DoStartScream()
        {
        }
    }
}
