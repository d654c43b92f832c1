// Stand-in for the host game's creatures: characters with faction and health kept in their ZDO,
// players, tameable animals and the monster AI that picks its target on the owner's machine.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// <summary>
    /// Only two factions exist in this stub. The game has many more, so any other faction cannot be
    /// set here, and enmity reduces to these two sides.
    /// </summary>
    public enum Faction { Players, Monsters }
    internal static readonly List<Character> characters = new();
    public Faction m_faction;
    public bool m_boss;
    protected ZNetView m_nview;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); characters.Add(this); }
    protected virtual void OnDestroy() => characters.Remove(this);

    public Faction GetFaction() => m_faction;
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_nview && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);
    public bool IsDead() => !m_nview || !m_nview.IsValid() || m_nview.GetZDO().GetFloat(ZDOVars.s_health, 1f) <= 0f;
    public ZDOID GetZDOID() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public long GetOwner() => m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetOwner() : 0L;
    // Nobody fights, staggers, sits or rides in this world.
    public virtual bool InAttack() => false;
    public bool IsStaggering() => false;
    public bool IsAttached() => false;
    public bool IsRiding() => false;
}

public class Attack
{
    internal bool done = true;
    public bool IsDone() => done;
}

public class Humanoid : Character
{
    public Attack m_currentAttack;
    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal static readonly int s_playerName = "playerName".GetStableHashCode();

    protected override void Awake()
    {
        base.Awake();
        name = gameObject.name = m_nview.GetZDO().GetString(s_playerName, "Player");
        if (m_nview.IsOwner()) m_localPlayer = this;
    }
    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    /// <summary>
    /// This stub only prints the text to the console and ignores the type, amount and icon. The
    /// game shows the message on the player's screen.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon) => Console.WriteLine("Message: " + msg);
}

public class Tameable : MonoBehaviour
{
    public bool m_commandable;
    public float m_unsummonDistance;
    public float m_unsummonOnOwnerLogoutSeconds;
    /// <summary>
    /// Always false in this stub. The game's tameable reports a rider while the animal is being
    /// ridden.
    /// </summary>
    public bool HaveRider() => false;
}

public class ItemDrop : MonoBehaviour { }

public class BaseAI : MonoBehaviour
{
    private static readonly List<BaseAI> instances = new();
    protected ZNetView m_nview;
    protected Character m_character;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        instances.Add(this);
    }
    protected virtual void OnDestroy() => instances.Remove(this);

    public static List<BaseAI> GetAllInstances() => instances;
    // Tamed creatures side with players.
    public static bool IsEnemy(Character a, Character b) => Side(a) != Side(b);
    private static Character.Faction Side(Character c) => c.IsTamed() ? Character.Faction.Players : c.GetFaction();
    /// <summary>
    /// Always false in this stub. The game's AI reports true while it is charging an attack.
    /// </summary>
    public bool IsCharging() => false;
    public bool IsAlerted() => m_alerted;
    private void SetAlerted(bool alert) => m_alerted = alert;
}

public class MonsterAI : BaseAI
{
    private Character m_targetCreature;
    private float m_timeSinceSensedTargetCreature;

    public Character GetTarget() => m_targetCreature;

    private void Update()
    {
        if (m_nview.IsOwner() && !m_character.IsDead()) UpdateTarget(Time.deltaTime);
    }

    // Keeps a living target within 30 m; otherwise takes the nearest living enemy in range.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateTarget(float dt)
    {
        Character target = m_targetCreature;
        if (target && !target.IsDead() && (target.transform.position - transform.position).sqrMagnitude <= 30f * 30f)
        {
            m_timeSinceSensedTargetCreature = 0f;
            return;
        }
        m_timeSinceSensedTargetCreature += dt;
        Character nearest = null;
        float best = 30f * 30f;
        foreach (Character other in Character.characters)
        {
            float distance = (other.transform.position - transform.position).sqrMagnitude;
            if (other != m_character && !other.IsDead() && distance <= best && IsEnemy(m_character, other)) { nearest = other; best = distance; }
        }
        if (nearest != target) Console.WriteLine(name + " targets " + (nearest ? nearest.name : "nobody"));
        m_targetCreature = nearest;
    }
}
