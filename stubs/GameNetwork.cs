// Stand-in for the game's network and chat: who is host, the players' accounts, and the chat
// manager. A chat line is shown by printing it; sending one to all delivers it on this one machine
// as the game would, through PostChatMessageLocaly.
using System;
using System.Runtime.CompilerServices;
using Player;
using SNetwork;
using SNetwork.SNetStructs;

namespace SNetwork
{
    public static class SNet
    {
        public static bool IsMaster;
    }

    public class SNet_Player
    {
        public ulong Lookup;
        public string NickName;
        public bool IsBot;

        public string GetName() => NickName;
    }
}

namespace SNetwork.SNetStructs
{
    public struct pPlayer
    {
        public ulong lookup;
        public bool IsBot;
    }

    public struct pString50
    {
        public string data;
    }
}

public class PlayerChatManager
{
    public static PlayerChatManager Current;
    public static int CHAT_MESSAGE_MAX_LENGTH = 50;

    public readonly ChatMessagePacket m_sendChatMessage = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PostChatMessageLocaly(SNet_Player fromPlayer, string message, SNet_Player toPlayer)
    {
        Console.WriteLine($"[chat] {fromPlayer?.NickName}: {message}");
    }

    public struct pChatMessage
    {
        public pPlayer fromPlayer;
        public pPlayer toPlayer;
        public pString50 message;
    }

    /// <summary>
    /// The packet that sends a chat line to all players.
    /// </summary>
    public sealed class ChatMessagePacket
    {
        public void Ask(pChatMessage data)
        {
            var sender = PlayerManager.PlayerAgentsInLevel.Find(p => p.Owner?.Lookup == data.fromPlayer.lookup);
            PostChatMessageLocaly(sender?.Owner, data.message.data, null);
        }
    }
}
