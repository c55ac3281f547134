// Stand-in for the game's player damage: a player's health, changed by a hit or an explosion.
using System;
using System.Runtime.CompilerServices;
using Agents;
using Player;

public class Dam_PlayerDamageBase
{
    public PlayerAgent Owner;
    public float Health;
    public float HealthMax;

    public Agent GetBaseAgent() => Owner;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddHealth(float addHealth, Agent sourceAgent)
    {
        Health = Math.Clamp(Health + addHealth, 0f, HealthMax);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveExplosionDamage(pExplosionDamageData data)
    {
        Health = Math.Max(0f, Health - data.damage);
    }
}

public struct pExplosionDamageData
{
    public uint gearCategoryId;
    public float damage;
}
