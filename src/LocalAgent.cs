/*
 * Runs the client side of a server-coordinated handover of ZDO ownership for catalogued objects
 * and hostile creatures. Server messages enter through Receive. Ready and Prepare ask whether this
 * client could take an object. Commit makes the current owner run Check and hand the ZDO to the
 * target. ActivationCheck and Observe let the new owner confirm the change and answer Activated,
 * while Status and Cancel query or abort a token. Dictionaries keyed by ZDOID or token hold
 * pending tickets, retries, short leases and cached answers; Tick rechecks and expires them, and
 * Reset empties them. For watched monsters, the current target is mirrored into ZDO keys so a new
 * owner can re-adopt it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TooManyLagsStandalone
{
    sealed class LocalAgent
    {
        /// <summary>
        /// Tickets this client accepted as the handover target, keyed by object. Observe or
        /// ActivationCheck completes them, the periodic sweep drops them after Ticket.Until, and
        /// the callers cap the table at 4096 entries.
        /// </summary>
        readonly Dictionary<ZDOID, Ticket> prepared = new Dictionary<ZDOID, Ticket>();
        /// <summary>
        /// Commits this client answered with 2 as current owner. Each entry keeps the ticket and
        /// its next recheck time; an infinite time means only an event such as Observe or Response
        /// reruns the check.
        /// </summary>
        readonly Dictionary<ZDOID, Busy> blocked = new Dictionary<ZDOID, Busy>();
        /// <summary>
        /// One-second leases set by Refilling. Check honours a lease only while the ZDO's owner
        /// revision still equals the one recorded.
        /// </summary>
        readonly Dictionary<ZDOID, Lease> refill = new Dictionary<ZDOID, Lease>();
        /// <summary>
        /// Unscaled expiry times for container requests sent by this client, set by Outgoing and
        /// removed by Response or the sweep.
        /// </summary>
        readonly Dictionary<ZDOID, float> opening = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Where RPCs for an object just given away may still be sent: the new owner and revision,
        /// valid for five seconds after the commit.
        /// </summary>
        readonly Dictionary<ZDOID, Forward> forward = new Dictionary<ZDOID, Forward>();
        /// <summary>
        /// Answers per token, so a repeated Commit or Status gets the stored result instead of
        /// running Check again.
        /// </summary>
        readonly Dictionary<long, Replay> replay = new Dictionary<long, Replay>();
        /// <summary>
        /// Scratch lists, reused so keys can be collected while enumerating a dictionary and
        /// removed afterwards.
        /// </summary>
        readonly List<ZDOID> ids = new List<ZDOID>();
        readonly List<long> tokens = new List<long>();
        /// <summary>
        /// Per-frame cache of ZNetScene.IsAreaReady by zone, reset when the frame count changes and
        /// on Unload.
        /// </summary>
        readonly Dictionary<Vector2s, bool> areaReady = new Dictionary<Vector2s, bool>();
        /// <summary>
        /// Lazily built component summary per view, dropped with the view or on Unload.
        /// </summary>
        readonly ConditionalWeakTable<ZNetView, ViewState> views = new ConditionalWeakTable<ZNetView, ViewState>();
        readonly OwnershipCadence cadence = new OwnershipCadence(0.1f, 0.05f);
        int readinessFrame = -1;

        sealed class Ticket
        {
            internal long Token, Source, Target; internal ZDOID Id, MobTarget;
            internal ushort Revision; internal Kinds Kind; internal uint MinimumState; internal float Until; internal bool Adopted;
        }
        sealed class Lease { internal ushort Revision; internal float Until; }
        sealed class Busy { internal Ticket Ticket; internal float Check; }
        sealed class Forward { internal long Owner; internal ushort Revision; internal float Until; internal Kinds Kind; }
        sealed class Replay { internal int Result; internal float Until; }
        sealed class Published { internal long Owner; internal ushort Revision; }
        sealed class ViewState
        {
            internal Kinds Kind;
            internal Character Actor;
            internal MonsterAI Ai;
            internal Tameable Animal;
            internal Vagon Cart;
            internal Ship Ship;
            internal Container Container;
            internal Incinerator Incinerator;
            internal ItemStand ItemStand;
            internal ArmorStand ArmorStand;
            internal Fermenter Fermenter;
            internal OfferingBowl Offering;
            internal int Inventories;
            internal bool FixedRoot;
        }
        sealed class Advertisement
        {
            internal long Token;
            internal ZDOID Id;
            internal ZNetPeer Peer;
        }

        /// <summary>
        /// Static, so it is shared by every LocalAgent. It holds the owner and revision at which a
        /// monster's target was last published; a fresh entry holds zeros.
        /// </summary>
        static readonly ConditionalWeakTable<ZNetView, Published> published = new ConditionalWeakTable<ZNetView, Published>();
        ConditionalWeakTable<ZNetView, Advertisement> advertised = new ConditionalWeakTable<ZNetView, Advertisement>();
        /// <summary>
        /// Built once at type initialization. If the timer field cannot be bound, the exception
        /// surfaces the first time LocalAgent is used.
        /// </summary>
        private readonly static Action<MonsterAI, float> sensed = FloatSetter();
        static readonly Func<BaseAI, ZNetView> aiView =
            FieldReader.Create<BaseAI, ZNetView>(AccessTools.Field(typeof(BaseAI), "m_nview"));
        static readonly Func<MonsterAI, Character> aiTarget =
            FieldReader.Create<MonsterAI, Character>(AccessTools.Field(typeof(MonsterAI), "m_targetCreature"));
        static readonly Func<Humanoid, Attack> currentAttack =
            FieldReader.Create<Humanoid, Attack>(AccessTools.Field(typeof(Humanoid), "m_currentAttack"));
        static readonly Func<Vagon, Humanoid> cartRequester =
            FieldReader.Create<Vagon, Humanoid>(AccessTools.Field(typeof(Vagon), "m_useRequester"));
        static readonly Action<BaseAI, bool> alerted =
            AccessTools.MethodDelegate<Action<BaseAI, bool>>(AccessTools.Method(typeof(BaseAI), "SetAlerted"));
        static readonly Func<InventoryGui, Container> currentInventory =
            FieldReader.Create<InventoryGui, Container>(AccessTools.Field(typeof(InventoryGui), "m_currentContainer"));
        /// <summary>
        /// Null when the loading flag cannot be bound. Check then refuses container objects with 3,
        /// and AreaReady reports them as not ready.
        /// </summary>
        static readonly Func<Container, bool> inventoryLoading = BindInventoryLoading();

        internal bool MobsEnabled = true;
        bool mobWatch;
        /// <summary>
        /// nextBlockedCheck is the earliest recheck time among blocked entries, or infinity when
        /// none is timed. nextSweep gates the two-second cleanup in Tick.
        /// </summary>
        float nextBlockedCheck = float.PositiveInfinity, nextSweep;
        /// <summary>
        /// Optional hook; when set and true for a ZDO, Check refuses the transfer with 0.
        /// </summary>
        internal static Func<ZDO, bool> TextEditBusy;

        /// <summary>
        /// True while any of the six pending tables has entries. The area cache and advertisements
        /// are not counted.
        /// </summary>
        internal bool HasWork => prepared.Count + blocked.Count + refill.Count + opening.Count + forward.Count + replay.Count != 0;
        /// <summary>
        /// Emits a two-argument method that stores the float into the private field, giving a
        /// setter without reflection on each call.
        /// </summary>
        static Action<MonsterAI, float> FloatSetter()
        {
            FieldInfo field = AccessTools.Field(typeof(MonsterAI), "m_timeSinceSensedTargetCreature");
            if (field == null || field.FieldType != typeof(float)) throw new NotSupportedException("Native monster target timer unavailable.");
            DynamicMethod method = new DynamicMethod("TMLS_ResetSensedTarget", typeof(void), new[] {typeof(MonsterAI), typeof(float)}, typeof(LocalAgent).Module, true);
            ILGenerator code = method.GetILGenerator();
            code.Emit(OpCodes.Ldarg_0);
            code.Emit(OpCodes.Ldarg_1);
            code.Emit(OpCodes.Stfld, field);
            code.Emit(OpCodes.Ret);
            return (Action<MonsterAI, float>) method.CreateDelegate(typeof(Action<MonsterAI, float>));
        }
        /// <summary>
        /// Swallows binding failures so a missing field only disables container transfers instead
        /// of failing type initialization.
        /// </summary>
        static Func<Container, bool> BindInventoryLoading()
        {
            try { return FieldReader.Create<Container, bool>(typeof(Container).GetField("m_loading", BindingFlags.Instance | BindingFlags.NonPublic)); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Built on first request per view and cached. Child containers are searched including
        /// inactive ones, and Container is filled only when exactly one exists, so objects with
        /// several inventories keep it null.
        /// </summary>
        ViewState State(ZNetView view) => views.GetValue(view, value => {
            Container[] found = value.GetComponentsInChildren<Container>(true);
            ViewState state = new ViewState { Kind = ObjectCatalog.Classify(value.gameObject), Actor = value.GetComponent<Character>(), Ai = value.GetComponent<MonsterAI>(), Animal = value.GetComponent<Tameable>(), Cart = value.GetComponent<Vagon>(), ItemStand = value.GetComponent<ItemStand>(), ArmorStand = value.GetComponent<ArmorStand>(), Container = found.Length == 1 ? found[0] : null, Incinerator = value.GetComponent<Incinerator>(), Inventories = found.Length, Fermenter = value.GetComponent<Fermenter>(), Offering = value.GetComponent<OfferingBowl>(), Ship = value.GetComponent<Ship>() };
            // FixedRoot marks a persistent, non-distant, parentless, stationary catalogued object
            // with no Character and at most one container, whose container, if any, resolves back
            // to this view. AreaReady checks such objects around the player's reference position
            // rather than their own position.
            state.FixedRoot =
                state.Kind != Kinds.None && state.Actor == null && value.m_persistent && !value.m_distant &&
                value.transform.parent == null && found.Length <= 1 &&
                ObjectCatalog.Stationary(value.gameObject, state.Kind) &&
                (state.Container == null ||
                 (state.Container.m_rootObjectOverride ? state.Container.m_rootObjectOverride :
                     state.Container.GetComponentInParent<ZNetView>(true)) == value);
            return state;
        });
        /// <summary>
        /// Field order must match what the server writes. The local expiry is eight unscaled
        /// seconds after reading, and it also bounds how long a blocked commit survives.
        /// </summary>
        static Ticket Read(ZPackage p) { return new Ticket { Token = p.ReadLong(), Id = p.ReadZDOID(), Source = p.ReadLong(), Target = p.ReadLong(), Revision = p.ReadUShort(), Kind = (Kinds) p.ReadInt(), MobTarget = p.ReadZDOID(), MinimumState = p.ReadUInt(), Until = Time.unscaledTime + 8f }; }

        /// <summary>
        /// Succeeds only when this client owns the ZDO at exactly the given owner revision, the
        /// data revision has reached the minimum, the live view is bound to this same ZDO and
        /// active, and the area is ready.
        /// </summary>
        internal bool Ready(ZDOID id, long owner, ushort revision, uint minimum)
        {
            ZDO data = ZDOMan.instance.GetZDO(id);
            ZNetView view = data != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(data) : null;
            return data != null && data.IsValid() && data.GetOwner() == owner && owner == ZDOMan.GetSessionID() && data.OwnerRevision == revision && data.DataRevision >= minimum && view && view.IsValid() && ReferenceEquals(view.GetZDO(), data) && view.gameObject.activeInHierarchy && AreaReady(data.GetPosition(), view);
        }

        /// <summary>
        /// The server drives each token through these messages. Ready, Cancel and malformed tickets
        /// are handled before any ticket-specific branch, and a message not addressed to this
        /// session id as source or target is ignored.
        /// </summary>
        internal void Receive(Message message, ZPackage packet)
        {
            if (ZDOMan.instance == null || !ZNetScene.instance) return;
            if (message == Message.Ready)
            {
                // Ready has its own layout: token, id, owner, revision, minimum state. A
                // non-positive token is answered as not ready without checking.
                long token = packet.ReadLong(); ZDOID id = packet.ReadZDOID(); long owner = packet.ReadLong(); ushort revision = packet.ReadUShort(); uint state = packet.ReadUInt();
                bool ready = token > 0 && Ready(id, owner, revision, state);
                if (ready)
                {
                    // Any older advertisement for the view is replaced. The stored server peer
                    // lets Unload report ReadyLost only to the same connection.
                    ZNetView advertisedView = ZNetScene.instance.FindInstance(ZDOMan.instance.GetZDO(id));
                    advertised.Remove(advertisedView);
                    advertised.Add(advertisedView, new Advertisement { Token = token, Id = id, Peer = ZNet.instance.GetServerPeer() });
                }
                // The result is always sent back, ready or not, echoing token and id.
                Plugin.Network.ToServer(Message.ReadyResult, p => { p.Write(token); p.Write(id); p.Write(ready); });
                return;
            }
            if (message == Message.Cancel)
            {
                long token = packet.ReadLong(); ZDOID id = packet.ReadZDOID();
                Ticket cancelled;
                // Cancelling shortens a matching prepared ticket to at most two more seconds
                // rather than removing it at once.
                if (prepared.TryGetValue(id, out cancelled) && cancelled.Token == token) cancelled.Until = Math.Min(cancelled.Until, Time.unscaledTime + 2f);
                // A token that already transferred keeps its result 1. Otherwise 0 is stored for
                // 15 s, so a late Commit for this token replays 0 instead of transferring.
                Replay transfer; if (!replay.TryGetValue(token, out transfer) || transfer.Result != 1) replay[token] = new Replay { Result = 0, Until = Time.unscaledTime + 15f };
                // Only a blocked entry for the same token is removed; a newer ticket for the
                // object is left alone.
                Busy cancelledBusy; if (blocked.TryGetValue(id, out cancelledBusy) && cancelledBusy.Ticket.Token == token) blocked.Remove(id);
                return;
            }
            Ticket ticket = Read(packet); long me = ZDOMan.GetSessionID();
            // Shared sanity rules for the remaining messages: positive token, two distinct nonzero
            // peers, and a revision below ushort.MaxValue so the +1 used later cannot wrap.
            if (ticket.Token <= 0 || ticket.Source == 0 || ticket.Target == 0 || ticket.Source == ticket.Target || ticket.Revision == ushort.MaxValue) return;
            if (message == Message.Status)
            {
                // Status is for the source. It answers a stored result, else 2 if a matching
                // commit is blocked, else 0. In the last two cases it also stores 0 for 15 s,
                // which a later Commit with the token will replay.
                if (ticket.Source != me) return;
                Replay oldResult; int busy;
                if (replay.TryGetValue(ticket.Token, out oldResult)) busy = oldResult.Result;
                else { busy = blocked.TryGetValue(ticket.Id, out Busy old) && old.Ticket.Token == ticket.Token ? 2 : 0; replay[ticket.Token] = new Replay { Result = 0, Until = Time.unscaledTime + 15f }; }
                ReplyResult(ticket, busy); return;
            }
            if (message == Message.ActivationCheck)
            {
                if (ticket.Target != me) return;
                ZDO activationData = ZDOMan.instance.GetZDO(ticket.Id);
                ZNetView activationView = activationData != null ? ZNetScene.instance.FindInstance(activationData) : null;
                if (activationData == null || !activationView || !activationView.IsValid() || !activationView.gameObject.activeInHierarchy || !AreaReady(activationData.GetPosition(), activationView)) return;
                // The commit moved ownership one revision past the ticket's, so Revision + 1 is
                // expected. If the ZDO still shows the source at the ticket revision, the ticket
                // is stored in prepared and Observe finishes it when the update arrives. Otherwise
                // nothing is sent.
                if (Ready(ticket.Id, me, (ushort) (ticket.Revision + 1), ticket.MinimumState))
                {
                    // Kinds.None marks a hostile-creature ticket; its target is adopted only if
                    // no target was yet written under this client's id.
                    if (ticket.Kind == Kinds.None && activationData.GetLong(MobPolicy.WriterKey, 0) != me) Adopt(activationData, ticket.MobTarget);
                    PublishOwned(activationData);
                    Activation(ticket, activationData.OwnerRevision);
                }
                else if (activationData.GetOwner() == ticket.Source && activationData.OwnerRevision == ticket.Revision && prepared.Count < 4096) prepared[ticket.Id] = ticket;
                return;
            }
            if (message == Message.Prepare)
            {
                if (ticket.Target != me) return;
                ZDO data = ZDOMan.instance.GetZDO(ticket.Id);
                ZNetView view = data != null ? ZNetScene.instance.FindInstance(data) : null;
                // Prepare checks the source still owns the object at the ticket revision. For a
                // monster ticket it also needs its MonsterAI, an eligible ZDO and a live Player
                // target.
                bool ready = data != null && data.IsValid() && data.GetOwner() == ticket.Source && data.OwnerRevision == ticket.Revision && view && view.IsValid() && view.gameObject.activeInHierarchy && AreaReady(data.GetPosition(), view);
                if (ready && ticket.Kind == Kinds.None)
                {
                    Character target = TargetInstance(ticket.MobTarget);
                    ready = MobsEnabled && State(view).Ai && MobPolicy.Eligible(data) && target is Player && !target.IsDead();
                }
                // A full prepared table turns an otherwise ready answer into false.
                if (ready && prepared.Count < 4096) prepared[ticket.Id] = ticket; else ready = false;
                Reply(Message.Prepared, ticket, p => p.Write(ready)); return;
            }
            // Commit runs only on the source. A token seen before is answered from replay, which
            // keeps a retried Commit from changing the owner twice.
            if (message != Message.Commit || ticket.Source != me) return;
            Replay result;
            if (replay.TryGetValue(ticket.Token, out result)) { ReplyResult(ticket, result.Result); return; }
            ZDO raw = ZDOMan.instance.GetZDO(ticket.Id); ZNetView v = raw != null ? ZNetScene.instance.FindInstance(raw) : null;
            float dependencyUntil;
            // Result 1 hands the object over. Result 2 parks the ticket in blocked with its
            // recheck time unless the table is full, in which case 2 is answered without being
            // parked. Results 0 and 3 are stored in replay for 15 s. Every path replies with the
            // current ZDO state.
            int checkResult = Check(ticket, raw, v, out dependencyUntil);
            if (checkResult == 1)
            {
                // The ZDO is queued for sending before the owner changes. The forward entry
                // records the revision after SetOwner, which is what later RPC forwarding compares
                // against.
                ZDOMan.instance.ForceSendZDO(ticket.Id);
                raw.SetOwner(ticket.Target); forward[ticket.Id] = new Forward { Owner = ticket.Target, Revision = raw.OwnerRevision, Until = Time.unscaledTime + 5f, Kind = ticket.Kind };
                blocked.Remove(ticket.Id); replay[ticket.Token] = new Replay { Result = 1, Until = Time.unscaledTime + 10f };
            }
            else if (checkResult == 2 && blocked.Count < 4096) { blocked[ticket.Id] = new Busy { Ticket = ticket, Check = dependencyUntil }; nextBlockedCheck = Math.Min(nextBlockedCheck, dependencyUntil); }
            else if (checkResult != 2) replay[ticket.Token] = new Replay { Result = checkResult, Until = Time.unscaledTime + 15f };
            ReplyResult(ticket, checkResult);
        }

        /// <summary>
        /// Returns 0 when the ZDO, view or ownership no longer matches the ticket or a text edit is
        /// open. It returns 3 when the object does not qualify, 2 while something is busy, and 1
        /// when the handover may proceed. With 2, until is a retry time 0.1 s ahead, a lease end,
        /// or infinity when only an event ends the wait.
        /// </summary>
        int Check(Ticket ticket, ZDO data, ZNetView view, out float until)
        {
            until = float.PositiveInfinity;
            if (data == null || !data.IsValid() || data.GetOwner() != ticket.Source || data.OwnerRevision != ticket.Revision || !view || !view.IsValid() || !ReferenceEquals(view.GetZDO(), data) || !view.gameObject.activeInHierarchy || data.OwnerRevision == ushort.MaxValue) return 0;
            if (TextEditBusy != null && TextEditBusy(data)) return 0;
            ViewState state = State(view); Character target;
            // Kinds.None is the monster path: it needs an eligible, living, non-boss AI whose
            // current target is a live Player with the ticket's target id. Other tickets need a
            // matching kind, at most one inventory, and for incinerators a supported, consistent
            // container.
            if (ticket.Kind == Kinds.None)
            {
                target = state.Ai ? TargetEvents.Read(state.Ai) : null;
                if (!MobsEnabled || !state.Ai || !state.Actor || !MobPolicy.Eligible(data) || state.Actor.IsDead() || state.Actor.IsBoss() || !(target is Player) || target.IsDead() || target.GetZDOID() != ticket.MobTarget) return 0;
            }
            else if (state.Kind != ticket.Kind || state.Inventories > 1 || (state.Kind == Kinds.Incinerators && (!IncineratorProtection.Supported || !state.Incinerator || !state.Container || state.Incinerator.m_container != state.Container))) return 3;
            // Ordering matters: inventory loading is checked before any use test, so an unbindable
            // flag gives a firm 3 instead of a retry.
            if (state.Container && inventoryLoading == null) return 3;
            if (state.Container && inventoryLoading(state.Container)) { until = Time.unscaledTime + 0.1f; return 2; }
            if (state.Incinerator && IncineratorProtection.Busy(state.Incinerator)) { until = Time.unscaledTime + 0.1f; return 2; }
            Humanoid humanoid = state.Actor as Humanoid; Attack attack = humanoid ? currentAttack(humanoid) : null;
            // Characters mid-attack, charging, staggering, or, for tamed animals, holding a target
            // are retried shortly after.
            if (state.Actor && ((attack != null && !attack.IsDone()) || (state.Ai && state.Ai.IsCharging()) || (ticket.Kind == Kinds.TamedAnimals && state.Ai && aiTarget(state.Ai)) || state.Actor.InAttack() || state.Actor.IsStaggering())) { until = Time.unscaledTime + 0.1f; return 2; }
            // A recorded user or a cart in use returns 2 with infinite until, so only Observe or
            // UseEnded rechecks it. A pending cart requester retries after 0.1 s.
            if (data.GetLong(ZDOVars.s_user, 0) != 0 || (state.Cart && state.Cart.InUse())) return 2; if (state.Cart && cartRequester(state.Cart)) { until = Time.unscaledTime + 0.1f; return 2; }
            if (!ShipTransferGuard.Allows(state.Ship, ticket.Target)) { until = Time.unscaledTime + 0.1f; return 2; }
            // Servant minion adoption is deliberately excluded: race results
            // involving a spawned creature are undetermined and may be lost.
            if (state.Animal && ObjectCatalog.IsSummoned(state.Animal)) return 3;
            // Ridden animals and commandable ones with a follow target are retried; friendly or
            // dead characters are refused next.
            if (state.Animal && (state.Animal.HaveRider() || (state.Animal.m_commandable && !string.IsNullOrEmpty(data.GetString(ZDOVars.s_follow, ""))))) { until = Time.unscaledTime + 0.1f; return 2; }
            if (state.Actor && (FriendlyCreatures.IsFriendly(state.Actor) || state.Actor.IsDead())) return 3;
            // Existing attachments would not migrate and could retain an old
            // owner's authority even after this final ZDO owner store.
            if (state.Actor && (state.Actor.IsAttached() || state.Actor.IsRiding()))
            {
                until = Time.unscaledTime + 0.1f;
                return 2;
            }
            // Pending delayed Unity invokes on stands, fermenters or offering bowls would run on
            // the old owner, so the handover waits for them to finish.
            if ((state.ItemStand && (state.ItemStand.IsInvoking("UpdateAttach") || state.ItemStand.IsInvoking("UpdateOrientation"))) || (state.ArmorStand && state.ArmorStand.IsInvoking("UpdateAttach"))) { until = Time.unscaledTime + 0.1f; return 2; }
            if ((state.Fermenter && state.Fermenter.IsInvoking("DelayedTap")) || (state.Offering && state.Offering.IsInvoking("DelayedSpawnBoss"))) { until = Time.unscaledTime + 0.1f; return 2; }
            float lease;
            // An open-request lease from this client or any current container use waits without a
            // timer; Response or Observe triggers the recheck.
            if ((opening.TryGetValue(ticket.Id, out lease) && lease > Time.unscaledTime) || (state.Container && (state.Container.IsInUse() || data.GetInt(ZDOVars.s_inUse, 0) != 0 || (InventoryGui.instance && currentInventory(InventoryGui.instance) == state.Container)))) return 2;
            Lease refilling;
            // A refill lease only counts for the revision it was taken at. For example, a lease
            // taken at revision 7 is ignored once the ZDO is at 8.
            if (refill.TryGetValue(ticket.Id, out refilling) && refilling.Revision == data.OwnerRevision && refilling.Until > Time.unscaledTime) { until = refilling.Until; return 2; }
            return 1;
        }
        /// <summary>
        /// Answers from the per-frame zone cache. For containers, a loading inventory or an
        /// unbindable loading flag is never ready.
        /// </summary>
        bool AreaReady(Vector3 point, ZNetView view)
        {
            if (readinessFrame != Time.frameCount) { readinessFrame = Time.frameCount; areaReady.Clear(); }
            ViewState state = State(view);
            if (state.Container) { if (inventoryLoading == null || inventoryLoading(state.Container)) return false; }
            // FixedRoot objects without a private container must lie in the active area around the
            // reference position's zone, and their own zone must be loaded. Readiness is then
            // tested at the reference position instead of the object's.
            if (state.FixedRoot && (!state.Container || state.Container.m_privacy == Container.PrivacySetting.Public))
            {
                if (!ZNet.instance || !ZoneSystem.instance) return false; Vector3 reference = ZNet.instance.GetReferencePosition();
                if (!AuthorityController.Finite(reference) || !ZNetScene.InActiveArea(point, ZoneSystem.GetZone(reference)) || !ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(point))) return false; point = reference;
            }
            Vector2s zone = ZoneSystem.GetZone(point);
            bool ready;
            // The cache is keyed by the zone of whichever point was chosen, so each zone is
            // queried at most once per frame.
            if (!areaReady.TryGetValue(zone, out ready)) { ready = ZNetScene.instance.IsAreaReady(point); areaReady.Add(zone, ready); }
            return ready;
        }

        static Character TargetInstance(ZDOID id)
        {
            GameObject instance = !id.IsNone() && ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            return instance ? instance.GetComponent<Character>() : null;
        }
        /// <summary>
        /// Called when ZDO data is applied; final is false for updates that are not the final
        /// application. It completes prepared tickets, rechecks blocked commits and re-publishes
        /// monster targets.
        /// </summary>
        internal void Observe(ZDO data, bool final = true)
        {
            if (data == null || !data.IsValid() || ZDOMan.instance == null) return;
            Ticket ticket;
            // Both the ticket revision and the next one are accepted, so target adoption can
            // happen before the revision bump arrives. The Adopted flag keeps it to once per
            // ticket.
            if (prepared.TryGetValue(data.m_uid, out ticket) && data.GetOwner() == ZDOMan.GetSessionID() && (data.OwnerRevision == ticket.Revision || data.OwnerRevision == ticket.Revision + 1))
            {
                if (!ticket.Adopted && ticket.Kind == Kinds.None) { Adopt(data, ticket.MobTarget); ticket.Adopted = true; }
                if (final && Ready(ticket.Id, ZDOMan.GetSessionID(), (ushort) (ticket.Revision + 1), ticket.MinimumState)) { prepared.Remove(data.m_uid); PublishOwned(data); Activation(ticket, data.OwnerRevision); }
            }
            // Any data update for a blocked object triggers a recheck, because many busy cases
            // have no timer.
            if (blocked.ContainsKey(data.m_uid)) UseEnded(data.m_uid);
            // Synchronized vanilla AI data may become first present after an
            // intentional owner change. Only a final ReadZDO callback applying
            // the original owner with a current compatible revision is used:
            // dispatched farther-ZDO packets are skipped without ownership and
            // stale incoming packets do not create new AI state.
            if (final && data.GetOwner() == ZDOMan.GetSessionID() && MobsEnabled && mobWatch && MobPolicy.HostilePrefab(data.GetPrefab()))
            {
                // A monster this client owns is re-adopted from the stored target when another
                // client last wrote it, and then republished under the current revision.
                ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(data) : null;
                MonsterAI ai = view ? view.GetComponent<MonsterAI>() : null;
                if (ai && Watched(ai))
                {
                    if (data.GetLong(MobPolicy.WriterKey, 0) != ZDOMan.GetSessionID()) Adopt(data, data.GetZDOID(MobPolicy.TargetKey));
                    PublishOwned(data);
                }
            }
        }

        /// <summary>
        /// Does nothing unless the ZDO's live object is an untamed MonsterAI whose target is a
        /// living enemy within 60 units (squared distance 3600).
        /// </summary>
        void Adopt(ZDO data, ZDOID targetId)
        {
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(data) : null; MonsterAI ai = view ? view.GetComponent<MonsterAI>() : null; Character target = TargetInstance(targetId); Character character = view ? view.GetComponent<Character>() : null;
            if (!MobsEnabled || !ai || !character || character.IsTamed() || !target || target.IsDead() || !BaseAI.IsEnemy(character, target) || (target.transform.position - ai.transform.position).sqrMagnitude > 60 * 60) return;
            // Resetting the sensed-target timer to zero and alerting the AI make it keep the
            // adopted target instead of dropping it at once.
            TargetEvents.Adopt(ai, target); sensed(ai, 0); alerted(ai, true);
        }
        /// <summary>
        /// Only owned, living, non-boss, unfriendly, untamed monster AIs are watched, and only
        /// while mob watching is on.
        /// </summary>
        internal bool Watched(BaseAI ai)
        {
            if (!MobsEnabled || !mobWatch || !(ai is MonsterAI)) return false;
            ZNetView nview = aiView(ai);
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return false;
            Character target = ai.GetComponent<Character>();
            return target && !target.IsBoss() && !target.IsDead() && !FriendlyCreatures.IsFriendly(target) && !target.IsTamed();
        }

        /// <summary>
        /// Publishes the current target, or ZDOID.None for a non-player or dead target, with this
        /// owner and revision. The None case clears a stale id.
        /// </summary>
        internal void TargetChanged(BaseAI ai)
        {
            if (!Watched(ai)) return; ZDO data = aiView(ai).GetZDO();
            Character target = TargetEvents.Read((MonsterAI) ai);
            ZDOID id = target is Player && !target.IsDead() ? target.GetZDOID() : ZDOID.None;
            // Zero target is still authoritative and must clear an old id.
            long writer = data.GetOwner(); ushort revision = data.OwnerRevision;
            // The three keys are rewritten together, and only when one of them differs, so an
            // unchanged target writes nothing to the ZDO.
            if (data.GetZDOID(MobPolicy.TargetKey) != id || data.GetLong(MobPolicy.WriterKey, 0) != writer || data.GetLong(MobPolicy.RevisionKey, -1) != revision) { data.Set(MobPolicy.TargetKey, id); data.Set(MobPolicy.WriterKey, writer); data.Set(MobPolicy.RevisionKey, (long) revision); }
            Published mark = published.GetOrCreateValue(aiView(ai)); mark.Owner = writer; mark.Revision = revision;
            // The server is told on every call, even when the ZDO already held these values.
            Plugin.Network.ToServer(Message.Target, p => { p.Write(data.m_uid); p.Write(revision); p.Write(id); });
        }

        /// <summary>
        /// Republishes a watched monster only when its mark lags the current owner or revision. A
        /// new mark holds zeros, so a first call after gaining ownership publishes.
        /// </summary>
        void PublishOwned(ZDO data)
        {
            if (data.GetOwner() != ZDOMan.GetSessionID() || !ZNetScene.instance) return;
            ZNetView view = ZNetScene.instance.FindInstance(data); MonsterAI ai = view ? view.GetComponent<MonsterAI>() : null;
            if (!ai || !Watched(ai)) return;
            Published mark = published.GetOrCreateValue(view);
            if (mark.Owner != data.GetOwner() || mark.Revision != data.OwnerRevision) TargetChanged(ai);
        }

        /// <summary>
        /// Mob watching can never be on while mobs are disabled. Turning it on publishes every
        /// watched AI once, since changes made while off were not recorded.
        /// </summary>
        internal void SetMobWatch(bool value)
        {
            value &= MobsEnabled;
            if (mobWatch == value) return; mobWatch = value;
            if (!value) return;
            foreach (BaseAI ai in BaseAI.GetAllInstances()) if (Watched(ai)) TargetChanged(ai);
        }

        /// <summary>
        /// Newly instantiated views go through Observe first, so pending tickets can complete on
        /// spawn.
        /// </summary>
        internal void Instance(ZNetView view)
        {
            if (!view || !view.IsValid()) return;
            ZDO data = view.GetZDO(); Observe(data);
            if (MobsEnabled && MobPolicy.HostilePrefab(data.GetPrefab()))
            {
                if (data.IsOwner() && data.GetLong(MobPolicy.WriterKey, 0) != ZDOMan.GetSessionID()) Adopt(data, data.GetZDOID(MobPolicy.TargetKey));
                PublishOwned(data);
            }
        }

        /// <summary>
        /// Clears everything tied to the view. The server is told the readiness advertised for it
        /// is lost, but only if the advertisement came from the current server peer.
        /// </summary>
        internal void Unload(ZNetView view)
        {
            if (!view) return;
            Advertisement advertisement;
            if (advertised.TryGetValue(view, out advertisement))
            {
                advertised.Remove(view);
                if (ZNet.instance && ReferenceEquals(advertisement.Peer, ZNet.instance.GetServerPeer()))
                    Plugin.Network.ToServer(Message.ReadyLost, p => { p.Write(advertisement.Token); p.Write(advertisement.Id); });
            }
            ZDO data = view.GetZDO();
            if (data != null) { prepared.Remove(data.m_uid); blocked.Remove(data.m_uid); refill.Remove(data.m_uid); }
            views.Remove(view);
            // The whole area cache is cleared because the unloaded view may have been what a
            // cached zone depended on.
            published.Remove(view); areaReady.Clear();
        }

        /// <summary>
        /// True only for an owned, active object whose catalogued kind accepts the RPC hash, or for
        /// an uncatalogued MonsterAI receiving RPC_Damage.
        /// </summary>
        internal bool CanDispatch(ZDOID id, ZDO data, int method)
        {
            if (data == null || !data.IsOwner() || !ZNetScene.instance) return false;
            ZNetView view = ZNetScene.instance.FindInstance(data);
            if (!view || !view.IsValid() || !view.gameObject.activeInHierarchy) return false;
            Kinds kind = State(view).Kind;
            return kind != Kinds.None ? ObjectCatalog.OwnerRequest(kind, method) : State(view).Ai && method == "RPC_Damage".GetStableHashCode();
        }

        /// <summary>
        /// Same rule as CanDispatch, but a missing ZDO or view counts as in scope.
        /// </summary>
        internal bool RequestScope(ZDO data, int method)
        {
            if (data == null || !ZNetScene.instance) return true;
            ZNetView view = ZNetScene.instance.FindInstance(data);
            if (!view || !view.IsValid()) return true;
            ViewState state = State(view);
            return state.Kind != Kinds.None ? ObjectCatalog.OwnerRequest(state.Kind, method) : state.Ai && method == "RPC_Damage".GetStableHashCode();
        }

        /// <summary>
        /// Container open, stack and take-all requests get a five-second opening lease. Single
        /// player skips this since no handover happens there.
        /// </summary>
        internal void Outgoing(ZDOID id, int method)
        {
            if (ZNet.IsSinglePlayer) return;
            if (method == "RPC_RequestOpen".GetStableHashCode() || method == "RPC_RequestStack".GetStableHashCode() || method == "RPC_RequestTakeAll".GetStableHashCode()) opening[id] = Time.unscaledTime + 5;
        }

        /// <summary>
        /// Resolves the container's ZDO through its root override if set. It clears the opening
        /// lease and immediately rechecks a commit blocked on it.
        /// </summary>
        internal void Response(Container container)
        {
            if (!container) return; ZNetView view = container.m_rootObjectOverride ? container.m_rootObjectOverride.GetComponent<ZNetView>() : container.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return; opening.Remove(view.GetZDO().m_uid); UseEnded(view.GetZDO().m_uid);
        }

        /// <summary>
        /// Only owned objects in multiplayer are considered, and only RPCs the catalogue treats as
        /// refills for the object's kind. The lease is reused and extended to one second, tied to
        /// the current owner revision.
        /// </summary>
        internal void Refilling(ZDO data, int method)
        {
            if (ZNet.IsSinglePlayer || !ObjectCatalog.IsRefillMethod(method) || data == null || !data.IsOwner() || !ZNetScene.instance) return;
            ZNetView view = ZNetScene.instance.FindInstance(data); if (!view) return;
            if (ObjectCatalog.RefillRequest(State(view).Kind, method))
            {
                Lease lease; if (!refill.TryGetValue(data.m_uid, out lease)) { lease = new Lease(); refill.Add(data.m_uid, lease); }
                lease.Revision = data.OwnerRevision; lease.Until = Time.unscaledTime + 1;
            }
        }

        /// <summary>
        /// True only within five seconds of a commit, while the ZDO still shows the recorded new
        /// owner and revision, and for an RPC allowed for the forwarded kind.
        /// </summary>
        internal bool MayForward(ZDO data, int method)
        {
            Forward forwarding;
            if (data == null || !forward.TryGetValue(data.m_uid, out forwarding) || Time.unscaledTime > forwarding.Until || data.GetOwner() != forwarding.Owner || data.OwnerRevision != forwarding.Revision) return false;
            return forwarding.Kind != Kinds.None ? ObjectCatalog.OwnerRequest(forwarding.Kind, method) : method == "RPC_Damage".GetStableHashCode();
        }
        internal bool Prepared(ZDOID id) { return prepared.ContainsKey(id); }
        /// <summary>
        /// Prepared objects always need the final import. Otherwise an owned hostile monster needs
        /// it when its published mark or writer key no longer matches the current owner.
        /// </summary>
        internal bool NeedsFinalImport(ZDO data)
        {
            if (prepared.ContainsKey(data.m_uid)) return true;
            if (!MobsEnabled || !mobWatch || data.GetOwner() != ZDOMan.GetSessionID() || !MobPolicy.HostilePrefab(data.GetPrefab()))
                return false;
            ZNetView view = ZNetScene.instance ? ZNetScene.instance.FindInstance(data) : null;
            if (!view || !view.GetComponent<MonsterAI>()) return false;
            // GetOrCreateValue adds a zeroed mark when none exists, which makes the result true
            // for a monster never published.
            Published mark = published.GetOrCreateValue(view);
            return mark.Owner != data.GetOwner() || mark.Revision != data.OwnerRevision ||
                data.GetLong(MobPolicy.WriterKey, 0L) != data.GetOwner();
        }
        /// <summary>
        /// Like MayForward, but a null ZDO still counts. On success it outputs the recorded new
        /// owner and revision; otherwise both stay zero.
        /// </summary>
        internal bool ForwardDestination(ZDOID id, ZDO data, int method, out long owner, out ushort revision)
        {
            owner = 0; revision = 0; Forward forwarding;
            if (!forward.TryGetValue(id, out forwarding) || Time.unscaledTime > forwarding.Until || (data != null && (data.GetOwner() != forwarding.Owner || data.OwnerRevision != forwarding.Revision))) return false;
            if ((forwarding.Kind != Kinds.None ? !ObjectCatalog.OwnerRequest(forwarding.Kind, method) : method != "RPC_Damage".GetStableHashCode())) return false;
            owner = forwarding.Owner; revision = forwarding.Revision; return true;
        }

        /// <summary>
        /// Reruns Check for a blocked commit. A result other than 2 removes it and sends Wake so
        /// the server can retry; another 2 only moves its recheck time.
        /// </summary>
        internal void UseEnded(ZDOID id)
        {
            Busy busy; if (!blocked.TryGetValue(id, out busy)) return;
            ZDO data = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
            ZNetView view = data != null && ZNetScene.instance ? ZNetScene.instance.FindInstance(data) : null;
            float until; int result = Check(busy.Ticket, data, view, out until);
            if (result == 2) { busy.Check = until; nextBlockedCheck = Math.Min(nextBlockedCheck, until); }
            else { blocked.Remove(id); Reply(Message.Wake, busy.Ticket, p => { }); }
        }

        /// <summary>
        /// Runs at the rate OwnershipCadence allows. Blocked rechecks happen once the earliest
        /// recheck time is reached, and the heavier sweep runs at most every two seconds.
        /// </summary>
        internal void Tick(float now)
        {
            if (!cadence.Due(now)) return;
            // The earliest time is recomputed from entries not yet due. Entries rechecked here
            // that stay busy lower it again through UseEnded.
            if (now >= nextBlockedCheck)
            {
                nextBlockedCheck = float.PositiveInfinity;
                ids.Clear();
                foreach (KeyValuePair<ZDOID, Busy> item in blocked)
                    if (now >= item.Value.Check) ids.Add(item.Key);
                    else nextBlockedCheck = Math.Min(nextBlockedCheck, item.Value.Check);
                foreach (ZDOID id in ids) UseEnded(id);
                ids.Clear();
            }
            // Expired prepared tickets, refill and opening leases and forward entries are dropped,
            // and cached replies after their 10 or 15 s lifetime.
            if (now < nextSweep) return; nextSweep = now + 2;
            Sweep(prepared, now, t => t.Until); Sweep(refill, now, t => t.Until); Sweep(opening, now, t => t); Sweep(forward, now, t => t.Until);
            tokens.Clear(); foreach (KeyValuePair<long, Replay> item in replay) if (now >= item.Value.Until) tokens.Add(item.Key);
            foreach (long token in tokens) replay.Remove(token); tokens.Clear();
            // A blocked commit is also dropped when its ZDO is gone, or 10 s after its ticket
            // expired: a ticket read at t=100 expires at 108 and is removed once now passes 118.
            ids.Clear(); foreach (KeyValuePair<ZDOID, Busy> item in blocked) if (ZDOMan.instance == null || ZDOMan.instance.GetZDO(item.Key) == null || now - item.Value.Ticket.Until > 10) ids.Add(item.Key);
            foreach (ZDOID id in ids) blocked.Remove(id); ids.Clear();
        }
        /// <summary>
        /// Removes every entry whose expiry is at or before now, collecting keys first so the
        /// dictionary is not changed while enumerating it.
        /// </summary>
        void Sweep<T>(Dictionary<ZDOID, T> source, float now, Func<T, float> expiry)
        { ids.Clear(); foreach (KeyValuePair<ZDOID, T> item in source) if (now >= expiry(item.Value)) ids.Add(item.Key); foreach (ZDOID id in ids) source.Remove(id); ids.Clear(); }
        /// <summary>
        /// Every reply starts with token and id, then the message-specific fields.
        /// </summary>
        static void Reply(Message message, Ticket ticket, Action<ZPackage> write) { Plugin.Network.ToServer(message, p => { p.Write(ticket.Token); p.Write(ticket.Id); write(p); }); }
        /// <summary>
        /// Queues the ZDO for sending so the server sees the state the result refers to. The reply
        /// adds presence, owner, owner revision and data revision, with zeros when the ZDO is
        /// missing.
        /// </summary>
        static void ReplyResult(Ticket ticket, int result)
        {
            ZDO data = ZDOMan.instance.GetZDO(ticket.Id);
            bool present = data != null && data.IsValid(); if (present) ZDOMan.instance.ForceSendZDO(ticket.Id);
            Reply(Message.Result, ticket, p => { p.Write(result); p.Write(present); p.Write(present ? data.GetOwner() : 0); p.Write(present ? data.OwnerRevision : (ushort) 0); p.Write(present ? data.DataRevision : 0); });
        }
        /// <summary>
        /// Reports the new owner revision and the data revision; the ZDO must still exist when this
        /// is called.
        /// </summary>
        static void Activation(Ticket ticket, ushort revision)
        {
            Reply(Message.Activated, ticket, p => { p.Write(revision); p.Write(ZDOMan.instance.GetZDO(ticket.Id).DataRevision); });
        }
        /// <summary>
        /// Returns to the initial state. The advertisement table is replaced rather than cleared,
        /// and the shared static published marks are left in place.
        /// </summary>
        internal void Reset() { prepared.Clear(); blocked.Clear(); refill.Clear(); opening.Clear(); forward.Clear(); replay.Clear(); areaReady.Clear(); advertised = new ConditionalWeakTable<ZNetView, Advertisement>(); mobWatch = false; nextBlockedCheck = float.PositiveInfinity; nextSweep = 0; }
    }
}
