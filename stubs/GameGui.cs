// Stand-in for the game's on-screen messages: a timed banner is shown by printing it.
using System;

public enum ePUIMessageStyle
{
    Message
}

public static class GuiManager
{
    public static InteractionLayer InteractionLayer { get; } = new();
}

public class InteractionLayer
{
    public void SetTimedMessage(string message, float duration, ePUIMessageStyle style, int priority)
    {
        Console.WriteLine($"[banner {duration}s] {message}");
    }
}
