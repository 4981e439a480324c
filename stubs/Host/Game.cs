// Stand-in for the game's own classes that the plug-in touches: the local player, the game
// camera and the HUD's message box, which prints each message.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Player
{
    public static Player m_localPlayer;
    private readonly string name;
    private bool dead;

    public Player(string name) { this.name = name; }
    public string GetPlayerName() { return name; }
    public bool IsDead() { return dead; }
    public virtual void OnDeath() { dead = true; }
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
}

public sealed class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    internal readonly List<string> shown = new List<string>();

    public void ShowMessage(MessageType type, string text, int amount = 0, object icon = null, bool showEvenIfHidden = false, bool front = false)
    {
        lock (shown) { shown.Add(text); }
        Console.WriteLine("[HUD] " + text);
    }
}
