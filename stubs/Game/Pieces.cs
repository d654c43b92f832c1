// Stand-in for the host game's interactable pieces. Doors, containers, signs, portals, the
// incinerator and the smelter do their owner-side work through routed RPCs; the other types are
// present so the plug-in can classify objects by them, and do nothing in this world.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Interactable
{
    bool Interact(Humanoid user);
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

// Sends a request to the object's owner, as the game's pieces do.
public abstract class RoutedPiece : MonoBehaviour
{
    protected ZNetView m_nview;
    protected virtual void Awake() => m_nview = GetComponentInParent<ZNetView>(true);
    protected void Request(string method, params object[] parameters) => m_nview.InvokeRPC(m_nview.GetZDO().GetOwner(), method, parameters);
}

public class Door : RoutedPiece, Interactable
{
    protected override void Awake()
    {
        base.Awake();
        m_nview.Register("UseDoor", (Action<long, bool>)UseDoor);
    }
    public bool Interact(Humanoid user) { Request("UseDoor", true); return true; }
    private void UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner()) return;
        int state = m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0 ? 1 : 0;
        m_nview.GetZDO().Set(ZDOVars.s_state, state);
        Console.WriteLine(name + (state == 1 ? " opened" : " closed") + " by " + uid);
    }
}

public class Container : RoutedPiece, Interactable
{
    /// <summary>
    /// Only Public exists in this stub. The game also has private and group settings.
    /// </summary>
    public enum PrivacySetting { Public }
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public ZNetView m_rootObjectOverride;
    private bool m_loading;

    // A new instance loads its inventory from the ZDO during its first frame.
    protected override void Awake()
    {
        m_loading = true;
        m_nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponentInParent<ZNetView>(true);
        m_nview.Register("RPC_RequestOpen", (Action<long, long>)RPC_RequestOpen);
        m_nview.Register("RPC_RequestStack", (Action<long, long>)RPC_RequestStack);
        m_nview.Register("RPC_RequestTakeAll", (Action<long, long>)RPC_RequestTakeAll);
        m_nview.Register("RPC_OpenResponse", (Action<long, bool>)RPC_OpenResponse);
        m_nview.Register("RPC_StackResponse", (Action<long, bool>)RPC_StackResponse);
        m_nview.Register("RPC_TakeAllResponse", (Action<long, bool>)RPC_TakeAllResponse);
    }

    private void Update() => m_loading = false;

    public bool Interact(Humanoid user)
    {
        if (m_loading) return false;
        Console.WriteLine("Requesting " + name + " from " + m_nview.GetZDO().GetOwner());
        Request("RPC_RequestOpen", ZDOMan.GetSessionID());
        return true;
    }

    public bool IsInUse() => m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) != 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
    }

    // The owner grants a request unless the container is in use.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestOpen(long uid, long playerID) => Answer(uid, "RPC_OpenResponse");
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestStack(long uid, long playerID) => Answer(uid, "RPC_StackResponse");
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_RequestTakeAll(long uid, long playerID) => Answer(uid, "RPC_TakeAllResponse");
    private void Answer(long uid, string response)
    {
        if (m_nview.IsOwner()) m_nview.InvokeRPC(uid, response, !IsInUse());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_OpenResponse(long uid, bool granted)
    {
        Console.WriteLine(name + (granted ? " granted by " : " refused by ") + uid);
        if (granted && InventoryGui.instance) InventoryGui.instance.Show(this);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_StackResponse(long uid, bool granted) => Console.WriteLine(name + " stack " + (granted ? "granted by " : "refused by ") + uid);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_TakeAllResponse(long uid, bool granted) => Console.WriteLine(name + " take all " + (granted ? "granted by " : "refused by ") + uid);
}

// Burns for 3 s on its owner; its container sits on the same object.
public class Incinerator : RoutedPiece, Interactable
{
    public Container m_container;
    private bool isInUse;

    protected override void Awake()
    {
        base.Awake();
        m_nview.Register("RPC_RequestIncinerate", (Action<long, long>)RPC_RequestIncinerate);
    }
    public bool Interact(Humanoid user) { Request("RPC_RequestIncinerate", ZDOMan.GetSessionID()); return true; }
    /// <summary>
    /// Unlike the game's incinerator, this one never touches m_container. It destroys no items and
    /// only logs after 3 s.
    /// </summary>
    private void RPC_RequestIncinerate(long uid, long playerID)
    {
        if (!m_nview.IsOwner() || isInUse) return;
        isInUse = true;
        Console.WriteLine(name + " burning");
        Invoke(nameof(Burned), 3f);
    }
    private void Burned()
    {
        isInUse = false;
        Console.WriteLine(name + " burned");
    }
}

public class Smelter : RoutedPiece, Interactable
{
    private static readonly int s_ore = "queuedOre".GetStableHashCode();
    protected override void Awake()
    {
        base.Awake();
        m_nview.Register("RPC_AddOre", (Action<long, string>)RPC_AddOre);
    }
    public bool Interact(Humanoid user) { Request("RPC_AddOre", "CopperOre"); return true; }
    /// <summary>
    /// The ore name is ignored, so every call adds one to the count without limit. The game checks
    /// the ore type and refuses when the smelter is full.
    /// </summary>
    private void RPC_AddOre(long uid, string ore)
    {
        if (!m_nview.IsOwner()) return;
        int queued = m_nview.GetZDO().GetInt(s_ore, 0) + 1;
        m_nview.GetZDO().Set(s_ore, queued);
        Console.WriteLine(name + " holds " + queued + " ore");
    }
}

// Text sits in the ZDO; editing opens the text input.
public class Sign : RoutedPiece, Interactable, TextReceiver
{
    public bool Interact(Humanoid user) { TextInput.instance.RequestText(this, "Sign text", 50); return true; }
    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_text, "");
    public void SetText(string text) { m_nview.GetZDO().Set(ZDOVars.s_text, text); Console.WriteLine(name + " text: " + text); }
}

public class TeleportWorld : RoutedPiece, Interactable, TextReceiver
{
    public bool Interact(Humanoid user) { TextInput.instance.RequestText(this, "Portal tag", 10); return true; }
    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_text, "");
    public void SetText(string text) { m_nview.GetZDO().Set(ZDOVars.s_text, text); Console.WriteLine(name + " tag: " + text); }
}

public class Vagon : MonoBehaviour
{
    public Humanoid m_useRequester;
    public bool InUse() => m_useRequester;
}

public class Ship : MonoBehaviour
{
    public List<Player> m_players = new();
}

public class WearNTear : MonoBehaviour
{
    public bool m_staticPosition = true;
}

// No wards stand in this world, so every point is open.
public class PrivateArea : MonoBehaviour
{
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) => true;
}

public class Fermenter : MonoBehaviour
{
    /// <summary>
    /// Empty in this stub. The game's fermenter spawns its product here.
    /// </summary>
    private void DelayedTap() { }
}

public class OfferingBowl : MonoBehaviour
{
    /// <summary>
    /// Empty in this stub. The game's offering bowl spawns the boss here.
    /// </summary>
    private void DelayedSpawnBoss() { }
}

public class ShipControlls : MonoBehaviour { }
public class ZSyncTransform : MonoBehaviour { }
public class ItemStand : MonoBehaviour { }
public class ArmorStand : MonoBehaviour { }
public class Chair : MonoBehaviour { }
public class Barber : MonoBehaviour { }
public class Bed : MonoBehaviour { }
public class CraftingStation : MonoBehaviour { }
public class StationExtension : MonoBehaviour { }
public class CookingStation : MonoBehaviour { }
public class Fireplace : MonoBehaviour { }
public class Beehive : MonoBehaviour { }
public class SapCollector : MonoBehaviour { }
public class MapTable : MonoBehaviour { }
public class WispSpawner : MonoBehaviour { }
public class Teleport : MonoBehaviour { }
public class Trap : MonoBehaviour { }
public class Turret : MonoBehaviour { }
public class ShieldGenerator : MonoBehaviour { }
public class Pickable : MonoBehaviour { }
public class PickableItem : MonoBehaviour { }
public class Feast : MonoBehaviour { }
