/*
 * Tracks world objects on the server when they lie in zones shared by nearby players, sorts them
 * by prefab, and places each as a node in a cell grid whose per-cell owner decides which peer
 * should hold authority. Poll runs on the ownership cadence and does its steps in order: it
 * gathers players, updates the shared regions and the grid peers, then ticks the grid, mob policy,
 * handoffs and the request router, and flushes the network. Ticking the grid also calls
 * SyncInterest, which admits or drops sectors. Changed handles each object update and keeps node,
 * sector and cell bookkeeping in step, while Node.Apply turns a grid decision into a handoff
 * request. Text-edit delegates can pin signs and portals outside shared zones and pause them until
 * their cell renews; any exception in Poll stops the controller permanently.
 */
using System;
using System.Collections.Generic;
using Object = UnityEngine.Object;
using UnityEngine;
using HarmonyLib;

namespace TooManyLagsStandalone
{
    sealed class AuthorityController
    {
        /// <summary>
        /// Returns the uid of the peer editing this object's text, or 0 when there is none. A
        /// non-zero value keeps the node tracked outside the interest sectors and overrides the
        /// grid's owner in Desired and Apply.
        /// </summary>
        internal static Func<ZDO, long> TextEditTarget;
        /// <summary>
        /// When true, the object keeps its current owner: Desired returns that owner, Apply marks
        /// the node unmanaged, and removal outside interest is skipped.
        /// </summary>
        internal static Func<ZDO, bool> TextEditLocked;
        /// <summary>
        /// Invoked once per player on each Poll with the player's uid, character ZDO and position.
        /// </summary>
        internal static Action<long,ZDO,Vector3> TextEditMovement;
        internal bool ManagesText(ZDO data)
        {
            Kinds kind=catalog.Prefab(data.GetPrefab());
            return kind==Kinds.Signs || kind==Kinds.Portals;
        }
        /// <summary>
        /// Tracks a sign or portal before an edit, even outside the interest sectors, then clears
        /// any text wait and recorded rejection and marks the node received so the grid reconsiders
        /// it; cadence.Request asks for an early poll. Returns false for other kinds, for off-grid
        /// positions, or when the tracked node holds another ZDO instance with this uid.
        /// </summary>
        internal bool PrepareTextEdit(ZDO data)
        {
            if(!Active || data==null || !data.IsValid()) return false;
            Node node;
            if(!nodes.TryGetValue(data.m_uid, out node))
            {
                Kinds kind=catalog.Prefab(data.GetPrefab());
                Cell cell;
                Vector3 point=data.GetPosition();
                Vector2s sector=data.GetSector();
                if((kind!=Kinds.Signs && kind!=Kinds.Portals) || !Cell.At(point.x,point.z,settings.CellSize,out cell)) return false;
                node=new Node(this,data,kind,cell,new Cell(sector.x,sector.y));
                nodes.Add(data.m_uid,node);AddSector(node);
                index.Add(node,Time.unscaledTime,true);
            }
            if(!ReferenceEquals(node.Data,data) || (node.Kind!=Kinds.Signs && node.Kind!=Kinds.Portals)) return false;
            ForgetTextWait(node);
            node.RejectedOwner=0L;
            index.Received(node,Time.unscaledTime);cadence.Request();
            return true;
        }
        /// <summary>
        /// Drops the node when it is outside interest and has no edit target or lock. Otherwise it
        /// cancels any handoff, dismisses the node from the index and parks it in textWaiting under
        /// its current cell, installing RenewTextWait as the grid's Renewed callback.
        /// </summary>
        internal void EndTextEdit(ZDO data)
        {
            Node node;
            if(data==null || !nodes.TryGetValue(data.m_uid,out node) || !ReferenceEquals(node.Data,data)) return;
            if(!interest.Contains(node.Sector) && (TextEditTarget==null || TextEditTarget(data)==0L) && (TextEditLocked==null || !TextEditLocked(data)))
            {
                Remove(node);return;
            }
            Handoffs.Cancel(data.m_uid,false);
            index.Dismiss(node);
            // An already waiting node keeps its first recorded cell, so ForgetTextWait finds the
            // right group.
            if(node.TextWait) return;
            // TextCell is stored apart from Cell because index.Move can change Cell while the node
            // waits.
            node.TextWait=true;node.TextCell=node.Cell;
            HashSet<Node> group;
            if(!textWaiting.TryGetValue(node.Cell,out group)){group=new HashSet<Node>();textWaiting.Add(node.Cell,group);}
            group.Add(node);index.Grid.Renewed=RenewTextWait;
        }
        /// <summary>
        /// Uses TextCell, not Cell, to find the group; the Renewed callback is cleared once no node
        /// waits anywhere.
        /// </summary>
        void ForgetTextWait(Node node)
        {
            if(!node.TextWait) return;
            node.TextWait=false;HashSet<Node> group;
            if(textWaiting.TryGetValue(node.TextCell,out group))
            {
                group.Remove(node);if(group.Count==0)textWaiting.Remove(node.TextCell);
            }
            if(textWaiting.Count==0)index.Grid.Renewed=null;
        }
        /// <summary>
        /// Releases every node parked under the renewed cell together and marks each received, so
        /// the grid evaluates them again.
        /// </summary>
        void RenewTextWait(Cell cell)
        {
            HashSet<Node> group;
            if(!textWaiting.TryGetValue(cell,out group)) return;
            textWaiting.Remove(cell);
            foreach(Node node in group)
            {
                node.TextWait=false;index.Received(node,Time.unscaledTime);
            }
            if(textWaiting.Count==0)index.Grid.Renewed=null;
        }
        readonly Settings settings;
        readonly OwnershipCadence cadence;
        readonly ObjectCatalog catalog;
        readonly AuthorityWorld index;
        /// <summary>
        /// Bound to ZDOMan's non-public FindObjects through Harmony's AccessTools; called with a
        /// sector, the scan list it fills, and the visited set.
        /// </summary>
        readonly Action<ZDOMan,Vector2s,List<ZDO>,HashSet<ZoneSystem.SectorIndex>> find;
        internal readonly Handoffs Handoffs;
        internal readonly RecipientReadiness Recipients;
        internal readonly MobPolicy Mobs;
        readonly CameraWake cameras=new CameraWake();
        readonly RegionContentionGate regions=new RegionContentionGate();
        readonly List<GridPeer> gridPeers=new List<GridPeer>(12);
        readonly List<RegionPeer> regionPeers=new List<RegionPeer>(12);
        /// <summary>
        /// Tracked objects by uid; every lookup that acts on a specific ZDO also compares the
        /// stored instance.
        /// </summary>
        readonly Dictionary<ZDOID,Node> nodes=new Dictionary<ZDOID,Node>();
        /// <summary>
        /// Nodes grouped by zone sector, so SyncInterest can drop a retiring sector's nodes without
        /// walking every node.
        /// </summary>
        readonly Dictionary<Cell,HashSet<Node>> sectors=new Dictionary<Cell,HashSet<Node>>();
        /// <summary>
        /// Zone sectors currently admitted; Changed removes objects outside them unless a text edit
        /// pins them.
        /// </summary>
        readonly HashSet<Cell> interest=new HashSet<Cell>();
        /// <summary>
        /// Reusable buffers, cleared after each use so scans do not allocate per call.
        /// </summary>
        readonly List<Cell> retiring=new List<Cell>();
        readonly List<ZDO> scan=new List<ZDO>();
        readonly HashSet<ZoneSystem.SectorIndex> visited=new HashSet<ZoneSystem.SectorIndex>();
        /// <summary>
        /// Nodes paused after a text edit, keyed by the cell they occupied when the edit ended.
        /// </summary>
        readonly Dictionary<Cell,HashSet<Node>> textWaiting=new Dictionary<Cell,HashSet<Node>>();
        internal readonly List<PlayerPeer> Players=new List<PlayerPeer>(12);
        /// <summary>
        /// Last RankVersion seen; a change refreshes grid and mob ranks in Poll.
        /// </summary>
        int ranks;
        /// <summary>
        /// Mob-capable peers counted in the last poll; WatchMobs needs more than one.
        /// </summary>
        int mobPeers;
        /// <summary>
        /// Set only by Stop; it makes Active false, so entry points return early from then on.
        /// </summary>
        bool failed;
        /// <summary>
        /// Set when the shared regions change; SyncInterest does nothing until it is set.
        /// </summary>
        bool interestDirty;
        /// <summary>
        /// Hooks SyncInterest into the grid's AfterGridUpdate, so interest changes are applied
        /// inside index.Tick during Poll.
        /// </summary>
        internal AuthorityController(Settings settings)
        {
            this.settings=settings;
            cadence=new OwnershipCadence(settings.Interval,0.05f);
            catalog=new ObjectCatalog(settings.Categories);
            // The boolean argument is true only when the cell size is 4.
            index=new AuthorityWorld(0L,settings.Full,settings.Pattern,settings.Keep,settings.Directional,settings.Inner,settings.Outer,settings.CellSize==4f,settings.Forward,Plugin.Network.Latency,settings.Margin,settings.OverlapCooldown);
            find=AccessTools.MethodDelegate<Action<ZDOMan,Vector2s,List<ZDO>,HashSet<ZoneSystem.SectorIndex>>>(AccessTools.Method(typeof(ZDOMan),"FindObjects"));
            Handoffs=new Handoffs(this);Recipients=new RecipientReadiness(this);Mobs=new MobPolicy(this);
            index.AfterGridUpdate=SyncInterest;
        }
        internal bool Active{get{return !failed && ZNet.instance && ZNet.instance.IsServer() && ZDOMan.instance!=null;}}
        /// <summary>
        /// Receives the name of a changed setting. Grid delays and overlap cooldown are reapplied
        /// for any key, but the cadence and mob ranks are refreshed only for their own keys.
        /// </summary>
        internal void Configure(string key)
        {
            if(key=="MovementRotationCheckIntervalSeconds") cadence.Configure(settings.Interval,0.05f);
            index.Grid.ConfigureDelays(settings.Full,settings.Inner,settings.Forward,settings.Outer);
            index.Grid.ConfigureOverlapCooldown(settings.OverlapCooldown);
            if(key=="HighTargetPingMs" || key=="NearbyAlternativeOwnerRadiusMeters") Mobs.RanksChanged();
        }
        internal bool Shared(long uid) { return Active && regions.Shared(uid); }
        internal bool WatchMobs(long uid) { return mobPeers>1 && Shared(uid); }
        internal bool NativeTransferSafe(ZDO data) { return catalog.NativeTransferSafe(data.GetPrefab()); }
        /// <summary>
        /// True when uid is a present peer with a valid character, health above 0 (a missing value
        /// counts as 1) and a finite reference point, and point lies within ZNetScene's active area
        /// around that reference.
        /// </summary>
        internal bool Available(long uid,Vector3 point)
        {
            if(!Active || uid==0L || !Plugin.Network.Present(uid) || !Finite(point)) return false;
            foreach(PlayerPeer player in Players)
            {
                if(player.Uid!=uid || player.Character==null || !player.Character.IsValid() || player.Character.GetFloat(ZDOVars.s_health,1f)<=0f || !Finite(player.Reference)) continue;
                if(ZNetScene.InActiveArea(point,player.Reference)) return true;
            }
            return false;
        }
        internal void Poll(float now)
        {
            // Work happens only on the server and only when the cadence says a poll is due.
            if(!Active || !cadence.Due(now) || !ZoneSystem.instance || !ZNetScene.instance) return;
            try
            {
                Plugin.Network.Players(Players);
                // Sorting by uid gives every later step the same peer order whatever order the
                // network list arrives in.
                Players.Sort(delegate(PlayerPeer a,PlayerPeer b){return a.Uid.CompareTo(b.Uid);});
                regionPeers.Clear();gridPeers.Clear();cameras.Clear();mobPeers=0;
                foreach(PlayerPeer player in Players)
                {
                    if(settings.Mobs && Plugin.Network.MobCapable(player.Uid)) mobPeers++;
                    Vector3 position=player.Character.GetPosition();
                    Vector2s reference=ZoneSystem.GetZone(player.Reference),zone=ZoneSystem.GetZone(position);
                    if(TextEditMovement!=null) TextEditMovement(player.Uid,player.Character,position);
                    // Each region peer carries both the reference zone and the character's zone,
                    // each with a flag saying whether its source position was finite.
                    regionPeers.Add(new RegionPeer(player.Uid,new Cell(reference.x,reference.y),Finite(player.Reference),new Cell(zone.x,zone.y),Finite(position)));
                }
                // A changed region set only marks interest dirty; SyncInterest applies it during
                // index.Tick below.
                if(regions.Update(regionPeers)) {interestDirty=true;Mobs.RanksChanged();}
                Cell cell;
                foreach(PlayerPeer player in Players)
                {
                    // Only players in a shared region become grid peers; a position off the grid
                    // adds no peer.
                    if(!regions.Shared(player.Uid)) continue;
                    Vector3 point=player.Character.GetPosition();
                    if(Cell.At(point.x,point.z,settings.CellSize,out cell))
                        gridPeers.Add(GridPeer.Covered(player.Uid,cell,settings.Directional?CameraHeading.Read(player.Character,player.Uid,Plugin.Network.Capable(player.Uid),cameras):0));
                }
                if(ranks!=Plugin.Network.RankVersion)
                {
                    ranks=Plugin.Network.RankVersion;
                    index.Grid.RanksChanged();Mobs.RanksChanged();
                }
                // Because index.Tick runs SyncInterest, newly admitted nodes exist before mobs and
                // handoffs tick in this same poll.
                index.Tick(gridPeers,now);Mobs.Tick(now);Handoffs.Tick(now);RequestRouter.Flush(now);
                // On a host that is not dedicated, the local client's mob watch follows this
                // controller's decision for its own session.
                if(Plugin.Local!=null && !ZNet.instance.IsDedicated()) Plugin.Local.SetMobWatch(settings.Mobs && WatchMobs(ZDOMan.GetSessionID()));
                Plugin.Network.FlushAll();
            }
            catch(Exception error){Stop();Plugin.Fault(error);}
        }
        /// <summary>
        /// Retires sectors first, then admits new ones. Nodes in retired sectors are removed unless
        /// a text edit pins them, and a copy of each group is iterated because Remove edits the
        /// set.
        /// </summary>
        void SyncInterest()
        {
            if(!interestDirty) return;
            interestDirty=false;
            retiring.Clear();
            foreach(Cell sector in interest) if(!regions.ZoneKeys.Contains(sector)) retiring.Add(sector);
            foreach(Cell dead in retiring)
            {
                interest.Remove(dead);
                HashSet<Node> group;
                if(!sectors.TryGetValue(dead,out group)) continue;
                List<Node> copy=new List<Node>(group);
                foreach(Node node in copy) if((TextEditTarget==null || TextEditTarget(node.Data)==0L) && (TextEditLocked==null || !TextEditLocked(node.Data))) Remove(node);
            }
            foreach(Cell sector in regions.ZoneKeys)
            {
                // Add returns false for sectors already admitted, so only new sectors are scanned;
                // adding before the scan lets Changed accept their objects.
                if(!interest.Add(sector)) continue;
                scan.Clear();visited.Clear();
                // Sector coordinates are narrowed to short to build the Vector2s.
                find(ZDOMan.instance,new Vector2s((short)sector.X,(short)sector.Z),scan,visited);
                foreach(ZDO data in scan) Changed(data);
            }
            scan.Clear();visited.Clear();
            retiring.Clear();
        }
        /// <summary>
        /// Re-runs Changed for every ZDO in admitted sectors that uid owns, since capability
        /// decides whether objects that are not native-transfer-safe are tracked. It then marks
        /// received every node that uid owns or whose cell the grid assigns to uid.
        /// </summary>
        internal void CapabilityChanged(long uid)
        {
            if(!Active || !ZNetScene.instance || !ZoneSystem.instance) return;
            foreach(Cell sector in interest)
            {
                scan.Clear();visited.Clear();
                find(ZDOMan.instance,new Vector2s((short)sector.X,(short)sector.Z),scan,visited);
                foreach(ZDO data in scan) if(data.GetOwner()==uid) Changed(data);
            }
            scan.Clear();visited.Clear();
            foreach(Node node in nodes.Values) if(node.Data.GetOwner()==uid || index.Grid.Owner(node.Cell)==uid) index.Received(node,Time.unscaledTime);
        }
        internal void Changed(ZDO data)
        {
            if(!Active || data==null || !data.IsValid()) return;
            // A camera change asks the cadence for an early poll.
            if(cameras.Changed(data)) cadence.Request();
            // Handoffs and mobs see every valid update, before the interest and kind filters
            // below.
            Handoffs.Observe(data);Mobs.Changed(data);
            Vector2s zone=data.GetSector();
            Cell sector=new Cell(zone.x,zone.y);
            Node node;
            if(!interest.Contains(sector) && (TextEditTarget==null || TextEditTarget(data)==0L) && (TextEditLocked==null || !TextEditLocked(data)))
            {
                if(nodes.TryGetValue(data.m_uid,out node)) Remove(node);
                return;
            }
            Kinds kind=catalog.Prefab(data.GetPrefab());
            // Incinerators count only with IncineratorProtection support; tamed animal prefabs
            // count only when tamed and not a friendly prefab.
            if(kind==Kinds.Incinerators && !IncineratorProtection.Supported) kind=Kinds.None;
            if(kind==Kinds.TamedAnimals && (!data.GetBool(ZDOVars.s_tamed,false) || MobPolicy.FriendlyPrefab(data.GetPrefab()))) kind=Kinds.None;
            if(kind==Kinds.None){if(nodes.TryGetValue(data.m_uid,out node)) Remove(node);return;}
            // An object whose owner lacks the capability is tracked only if its prefab can use the
            // native transfer.
            if(!Plugin.Network.Capable(data.GetOwner()) && !catalog.NativeTransferSafe(data.GetPrefab()))
            {
                if(nodes.TryGetValue(data.m_uid,out node)) Remove(node);
                return;
            }
            Cell cell;
            Vector3 point=data.GetPosition();
            // A non-finite or off-grid position leaves any existing node where it was instead of
            // removing it.
            if(!Finite(point) || !Cell.At(point.x,point.z,settings.CellSize,out cell)) return;
            if(!nodes.TryGetValue(data.m_uid,out node))
            {
                node=new Node(this,data,kind,cell,sector);
                nodes.Add(data.m_uid,node);AddSector(node);
                index.Add(node,Time.unscaledTime,true);
                return;
            }
            // UID alone cannot prove ownership of the same local ZDO object.
            if(!ReferenceEquals(node.Data,data) || node.Kind!=kind)
            {
                // After Remove no node exists for this uid, so the recursive call either creates a
                // fresh node or returns; it recurses at most once.
                Remove(node);Changed(data);return;
            }
            if(!node.Sector.Equals(sector)) {RemoveSector(node);node.Sector=sector;AddSector(node);}
            if(!node.Cell.Equals(cell)) index.Move(node,cell,Time.unscaledTime,true);
            long owner=data.GetOwner();ushort revision=data.OwnerRevision;
            // Any owner or revision change wakes the node; for example, the same owner with
            // OwnerRevision going from 3 to 4 still counts.
            if(owner!=node.SeenOwner || revision!=node.SeenRevision){node.SeenOwner=owner;node.SeenRevision=revision;index.Received(node,Time.unscaledTime);}
            // In use means a user is set, a joint is attached, or a tamed animal has a non-empty
            // follow value; a flip either way wakes the node.
            bool inUse=data.GetLong(ZDOVars.s_user,0L)!=0L || data.GetBool(ZDOVars.s_attachJointHash,false) ||
                (kind==Kinds.TamedAnimals && !string.IsNullOrEmpty(data.GetString(ZDOVars.s_follow,"")));
            if(inUse!=node.SeenUse){node.SeenUse=inUse;index.Received(node,Time.unscaledTime);}
        }
        /// <summary>
        /// Handoff and mob state are forgotten even when the uid had no node here.
        /// </summary>
        internal void Destroyed(ZDOID id)
        {
            Node node;
            if(nodes.TryGetValue(id,out node)) Remove(node);
            Handoffs.Forget(id);Mobs.Forget(id);
        }
        void AddSector(Node node)
        {
            HashSet<Node> group;
            if(!sectors.TryGetValue(node.Sector,out group))
            {
                group=new HashSet<Node>();sectors.Add(node.Sector,group);
            }
            group.Add(node);
        }
        void RemoveSector(Node node)
        {
            HashSet<Node> group;
            if(!sectors.TryGetValue(node.Sector,out group)) return;
            group.Remove(node);
            if(group.Count==0) sectors.Remove(node.Sector);
        }
        /// <summary>
        /// Text wait is cleared first, so the Renewed callback is dropped if this was the last
        /// waiting node.
        /// </summary>
        void Remove(Node node)
        {
            ForgetTextWait(node);
            index.Remove(node);nodes.Remove(node.Data.m_uid);
            RemoveSector(node);Handoffs.Cancel(node.Data.m_uid,false);
            Recipients.Forget(node.Data.m_uid);
        }
        /// <summary>
        /// Records the requirement on the node when this exact instance is tracked; otherwise it
        /// goes to mob policy.
        /// </summary>
        internal void RecordRecipient(ZDO data,long owner,ushort revision,uint state)
        {
            Node node;
            if(nodes.TryGetValue(data.m_uid,out node) && ReferenceEquals(node.Data,data)) node.Recipient.Include(owner,revision,state);
            else Mobs.RecordRecipient(data,owner,revision,state);
        }
        /// <summary>
        /// Returns false when the recorded requirement does not match owner and the object's
        /// current OwnerRevision, so a state from another ownership is not reported.
        /// </summary>
        internal bool TryRecipientState(ZDO data,long owner,out uint state)
        {
            state=0;
            Node node;
            if(nodes.TryGetValue(data.m_uid,out node) && ReferenceEquals(node.Data,data))
            {
                if(!node.Recipient.Matches(owner,data.OwnerRevision)) return false;
                state=node.Recipient.State;
                return true;
            }
            return Mobs.TryRecipientState(data,owner,out state);
        }
        /// <summary>
        /// Precedence is edit target, then lock (keep the current owner), then mob policy for
        /// unclassified kinds, then the grid owner of the node's cell. A result of 0 means no
        /// preference.
        /// </summary>
        internal long Desired(ZDO data,Kinds kind,ZDOID target)
        {
            if(!Active || data==null || !data.IsValid()) return 0L;
            long editing=TextEditTarget==null?0L:TextEditTarget(data);
            if(editing!=0L) return editing;
            if(TextEditLocked!=null && TextEditLocked(data)) return data.GetOwner();
            if(kind==Kinds.None) return Mobs.Desired(data,target);
            Node node;
            return nodes.TryGetValue(data.m_uid,out node) && ReferenceEquals(node.Data,data)?index.Grid.Owner(node.Cell):0L;
        }
        internal bool IsManaged(ZDO data,int method)
        {
            if(!Active || data==null) return false;
            Node node;
            // Managed when the node's kind allows this owner-request method, or when mob policy
            // manages the uid.
            return (nodes.TryGetValue(data.m_uid,out node) && ObjectCatalog.OwnerRequest(node.Kind,method)) ||
                Mobs.Managed(data.m_uid,method);
        }
        internal void Wake(ZDOID id)
        {
            Node node;if(nodes.TryGetValue(id,out node)) index.Received(node,Time.unscaledTime);
            Mobs.Wake(id);
        }
        /// <summary>
        /// Records owner and revision at the rejection; Apply drops the node while both stay
        /// unchanged, and PrepareTextEdit resets the recorded owner.
        /// </summary>
        internal void Rejected(ZDOID id)
        {
            Node node;
            if(nodes.TryGetValue(id,out node)) {node.RejectedOwner=node.Data.GetOwner();node.RejectedRevision=node.Data.OwnerRevision;}
            Mobs.Forget(id);
        }
        internal void CameraChanged(ZDO data){if(Active && cameras.Changed(data)) cadence.Request();}
        /// <summary>
        /// Sets failed first so Active turns false, then clears every tracking structure and the
        /// Renewed callback.
        /// </summary>
        internal void Stop()
        {
            failed=true;Handoffs.Clear();Recipients.Reset();Mobs.Clear();
            nodes.Clear();textWaiting.Clear();index.Grid.Renewed=null;sectors.Clear();interest.Clear();regions.Clear();cameras.Clear();Players.Clear();
            gridPeers.Clear();regionPeers.Clear();
        }
        internal static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsNaN(value.z) &&
                !float.IsInfinity(value.x) && !float.IsInfinity(value.y) && !float.IsInfinity(value.z);
        }
        /// <summary>
        /// Grid entry for one tracked ZDO. Seen fields hold the owner, revision and in-use state
        /// that Changed last compared against; Rejected fields hold the ownership at the last
        /// rejection.
        /// </summary>
        sealed class Node:AuthorityNode
        {
            readonly AuthorityController owner;
            internal readonly ZDO Data;
            internal readonly Kinds Kind;
            internal Cell Sector;
            internal long SeenOwner;
            internal ushort SeenRevision;
            internal bool SeenUse;
            internal long RejectedOwner;
            internal ushort RejectedRevision;
            internal bool TextWait;
            internal Cell TextCell;
            internal RecipientRequirement Recipient;
            internal Node(AuthorityController owner,ZDO data,Kinds kind,Cell cell,Cell sector)
            {
                this.owner=owner;Data=data;Kind=kind;Cell=cell;Sector=sector;
                SeenOwner=data.GetOwner();SeenRevision=data.OwnerRevision;
            }
            internal override long CurrentOwner{get{return Data.GetOwner();}}
            /// <summary>
            /// Called with the grid's chosen owner. Returns Dropped when the ZDO is gone or
            /// replaced in ZDOMan, when its revision is at ushort.MaxValue, or when a rejection
            /// matches the current ownership. Returns Pending after requesting a handoff, and Done
            /// whenever no transfer is made.
            /// </summary>
            internal override ApplyResult Apply(long target)
            {
                if(!Data.IsValid() || !ReferenceEquals(ZDOMan.instance.GetZDO(Data.m_uid),Data)) return ApplyResult.Dropped;
                // A waiting or locked node is left with its current owner and marked unmanaged.
                if(TextWait || (AuthorityController.TextEditLocked!=null && AuthorityController.TextEditLocked(Data)))
                {
                    Managed=false;
                    return ApplyResult.Done;
                }
                long editing=AuthorityController.TextEditTarget==null?0L:AuthorityController.TextEditTarget(Data);
                if(editing!=0L) target=editing;
                if(target==0L) return ApplyResult.Done;
                // Signs and portals move only when both the current owner and the target are
                // text-capable.
                if((Kind==Kinds.Signs || Kind==Kinds.Portals) && (!Plugin.Network.TextCapable(Data.GetOwner()) || !Plugin.Network.TextCapable(target))) return ApplyResult.Done;
                if(Data.OwnerRevision==ushort.MaxValue) return ApplyResult.Dropped;
                if(RejectedOwner==Data.GetOwner() && RejectedRevision==Data.OwnerRevision) return ApplyResult.Dropped;
                if(!owner.Available(target,Data.GetPosition())) return ApplyResult.Done;
                // The target already owns the object with no handoff pending, so the node is
                // recorded as managed by the target.
                if(Data.GetOwner()==target && !owner.Handoffs.Pending(Data.m_uid)){Managed=true;ManagedOwner=target;return ApplyResult.Done;}
                if(!owner.Available(Data.GetOwner(),Data.GetPosition())) return ApplyResult.Done;
                // No transfer happens while the object is in use or while a tamed-animal node's
                // object is not tamed.
                if(Data.GetLong(ZDOVars.s_user,0)!=0L || Data.GetBool(ZDOVars.s_attachJointHash,false) || (Kind==Kinds.TamedAnimals && (!Data.GetBool(ZDOVars.s_tamed,false) || !string.IsNullOrEmpty(Data.GetString(ZDOVars.s_follow,""))))) return ApplyResult.Done;
                // If either side lacks the capability, only native-transfer-safe prefabs may move.
                if(!Plugin.Network.Capable(Data.GetOwner()) || !Plugin.Network.Capable(target))
                {
                    if(!owner.NativeTransferSafe(Data)) return ApplyResult.Done;
                }
                owner.Handoffs.Request(Data,target,Kind,ZDOID.None);
                return ApplyResult.Pending;
            }
        }
    }
    /// <summary>
    /// Base type the grid works on: Cell places the node, and Apply carries out the owner the grid
    /// picks.
    /// </summary>
    abstract class AuthorityNode
    {
        internal Cell Cell;
        internal bool Managed;
        internal bool Removed;
        internal long ManagedOwner;
        internal long ConfirmedFieldOwner;
        internal float NotBefore;
        internal abstract long CurrentOwner{get;}
        internal abstract ApplyResult Apply(long target);
        /// <summary>
        /// True only when the node is managed and both its managed owner and its live owner equal
        /// fieldOwner.
        /// </summary>
        internal virtual bool CanRemember(long fieldOwner)
        {
            return Managed && ManagedOwner==fieldOwner && CurrentOwner==fieldOwner;
        }
    }
    /// <summary>
    /// One cell of a grid that splits each 64-unit zone into Subdivisions cells per side, with
    /// zones centred on the origin, so zone 0 spans -32 to 32.
    /// </summary>
    struct Cell:IEquatable<Cell>
    {
        internal int X,Z;
        internal Cell(int x,int z){X=x;Z=z;}
        internal static bool At(float x,float z,out Cell cell){return At(x,z,8f,out cell);}
        /// <summary>
        /// Example with size 8, x=40 and z=-40: scale 0.125 gives floor(72*0.125)=9 and
        /// floor(-8*0.125)=-1, so the cell is (9,-1). Fails for unsupported sizes, non-finite
        /// input, or positions 256 or more zones from the origin.
        /// </summary>
        internal static bool At(float x,float z,float size,out Cell cell)
        {
            cell=new Cell();
            int subdivisions=Subdivisions(size);
            if(subdivisions==0) return false;
            if(float.IsNaN(x) || float.IsNaN(z) || float.IsInfinity(x) || float.IsInfinity(z)) return false;
            double scale=subdivisions/64d;
            double cx=Math.Floor((x+32d)*scale),cz=Math.Floor((z+32d)*scale);
            int limit=256*subdivisions;
            if(cx<-limit || cx>=limit || cz<-limit || cz>=limit) return false;
            cell=new Cell((int)cx,(int)cz);
            return true;
        }
        /// <summary>
        /// Only these four sizes are supported; any other size gives 0, which makes At fail.
        /// </summary>
        internal static int Subdivisions(float size)
        {
            return size==4f?16:size==6.4f?10:size==8f?8:size==16f?4:0;
        }
        /// <summary>
        /// Lower edge of a cell along one axis; cell 9 with 8 subdivisions gives 9*8-32 = 40.
        /// </summary>
        internal static double Edge(int coordinate,int subdivisions){return coordinate*64.0/subdivisions-32d;}
        /// <summary>
        /// Example: cell (9,-1) at size 8 shifts right by 3 to zone (1,-1), because the arithmetic
        /// shift floors negatives. Size 6.4 has 10 subdivisions, not a power of two, so it uses
        /// Floor10; other sizes fall back to a shift of 3.
        /// </summary>
        internal static Cell Zone(Cell fine,float size)
        {
            if(size==6.4f) return new Cell(Floor10(fine.X),Floor10(fine.Z));
            int shift=size==4f?4:size==16f?2:3;
            return new Cell(fine.X>>shift,fine.Z>>shift);
        }
        /// <summary>
        /// Floor division by 10 for negatives: -11 gives (-10/10)-1 = -2, and -10 gives (-9/10)-1 =
        /// -1.
        /// </summary>
        static int Floor10(int value){return value<0?((value+1)/10)-1:value/10;}
        public bool Equals(Cell other){return X==other.X && Z==other.Z;}
        public override bool Equals(object other){return other is Cell && Equals((Cell)other);}
        public override int GetHashCode(){return X*397^Z;}
    }
    struct GridPeer
    {
        internal long Uid;
        internal Cell Cell;
        internal float Yaw;
        internal int Coverage;
        internal GridPeer(long uid,Cell cell,float yaw=0f,int coverage=-1){Uid=uid;Cell=cell;Yaw=yaw;Coverage=coverage;}
        /// <summary>
        /// Builds a peer with yaw set to NaN and the given coverage, unlike the constructor's
        /// defaults of yaw 0 and coverage -1.
        /// </summary>
        internal static GridPeer Covered(long uid,Cell cell,int coverage)
        {
            return new GridPeer(uid,cell,float.NaN,coverage);
        }
    }
}
