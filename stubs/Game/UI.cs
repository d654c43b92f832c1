// Stand-in for the host game's interface: the inventory window, the text input, the message HUD,
// the camera that follows the local player and the console that runs registered commands. All
// of it prints to standard output.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance { get; private set; }
    private Container m_currentContainer;

    private void Awake() => instance = this;

    // Shows a container granted by its owner; it stays in use until closed.
    public void Show(Container container)
    {
        Close();
        m_currentContainer = container;
        container.SetInUse(true);
        Console.WriteLine("Opened " + container.name);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() => Close();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseContainer() => Close();

    private void Close()
    {
        if (!m_currentContainer) return;
        m_currentContainer.SetInUse(false);
        Console.WriteLine("Closed " + m_currentContainer.name);
        m_currentContainer = null;
    }
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance { get; private set; }
    public TextReceiver m_queuedSign;
    private int m_charLimit;
    private bool m_visible;

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
        m_visible = true;
        Console.WriteLine("Text input open: " + topic);
    }

    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_queuedSign = null;
        Console.WriteLine("Text input closed");
    }

    // Typed text goes to the queued receiver, then the input closes.
    public void Type(string text)
    {
        if (!m_visible || m_queuedSign == null) { Console.WriteLine("No text input is open"); return; }
        m_queuedSign.SetText(text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
        Hide();
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance { get; private set; }
    private float yaw;

    private void Awake() => instance = this;
    /// <summary>
    /// This is always false here. The game reports whether its free-fly camera is on.
    /// </summary>
    public static bool InFreeFly() => false;
    public void Look(float degrees) => yaw = degrees;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (Player.m_localPlayer) transform.position = Player.m_localPlayer.transform.position;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();
    private static readonly Dictionary<string, ConsoleCommand> commands = new(StringComparer.OrdinalIgnoreCase);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        private readonly ConsoleEvent action;
        /// <summary>
        /// Only the name and action are kept. The flags are ignored, so cheat, server-only and
        /// admin commands run for anyone, where the game checks them first.
        /// </summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool hideBehindDevCommands = false, ConsoleOptionsFetcher optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            this.action = action;
            commands[command] = this;
        }
        internal void Run(ConsoleEventArgs args) => action(args);
    }

    public void AddString(string text) => Console.WriteLine(text);

    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out ConsoleCommand command)) command.Run(new ConsoleEventArgs { Args = args, Context = this });
        else AddString("Unknown command: " + args[0]);
    }
}
