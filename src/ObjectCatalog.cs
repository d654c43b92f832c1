/*
 * Sorts networked prefabs into interaction kinds and caches the result per prefab hash. It also
 * records which hashes are loose item drops and which allow native ownership transfer. Instance
 * classifies from a live view and Prefab from the scene's registered prefab. Both store one masked
 * result per hash, so whichever runs first decides the cached value. Classify scans the behaviours
 * that belong to the root's own ZNetView, maps each type to a kind through a shared type cache,
 * and picks a single kind by a fixed priority. Static helpers say which RPC hashes count as owner
 * or refill requests for a kind.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TooManyLagsStandalone {
    internal sealed class ObjectCatalog {
        /// <summary>
        /// Kinds the caller enabled; a classified kind outside this mask is cached as None.
        /// </summary>
        private readonly Kinds enabled;
        /// <summary>
        /// Per-hash classification cache; entries are only added, never replaced, so every later
        /// lookup reuses the first result.
        /// </summary>
        private readonly Dictionary<int, Kinds> prefabs = new Dictionary<int, Kinds>();
        /// <summary>
        /// Hashes seen on a live view that carries ItemDrop; only Instance adds to this set.
        /// </summary>
        private readonly HashSet<int> looseDrops = new HashSet<int>();
        /// <summary>
        /// Hashes whose cached kind NativeOwnership.SafePrefab approved.
        /// </summary>
        private readonly HashSet<int> nativeSafe = new HashSet<int>();
        internal bool IsLooseDrop(int hash) {
            return looseDrops.Contains(hash);
        }
        /// <summary>
        /// Prefab runs first so that a hash never classified before is looked up and, if approved,
        /// added to nativeSafe before the set is checked.
        /// </summary>
        internal bool NativeTransferSafe(int hash) { Prefab(hash); return nativeSafe.Contains(hash); }
        internal ObjectCatalog(Kinds enabled) {
            this.enabled = enabled;
        }
        /// <summary>
        /// A tameable counts as summoned when either unsummon setting is positive; a null or
        /// destroyed component gives false.
        /// </summary>
        internal static bool IsSummoned(Tameable animal) {
            return animal && (animal.m_unsummonDistance > 0f || animal.m_unsummonOnOwnerLogoutSeconds > 0f);
        }
        internal Kinds Instance(int hash, ZNetView view) {
            // Invalid, non-persistent or distant views return None without caching, so a later
            // valid view with the same hash is still classified.
            if (!view || !view.IsValid() || !view.m_persistent || view.m_distant) return Kinds.None;
            // Loose drops are recorded before the cache is read, because Classify returns None for
            // ItemDrop and would otherwise hide them, and Prefab may have cached that None.
            if (view.GetComponent<ItemDrop>()) looseDrops.Add(hash);
            Kinds result; if (prefabs.TryGetValue(hash, out result)) return result;
            result = Classify(view.gameObject);
            // Example: a Smelters result becomes None when enabled lacks Smelters, and that None
            // is what gets cached.
            if ((result & enabled) == 0) result = Kinds.None;
            if (NativeOwnership.SafePrefab(view.gameObject, result)) nativeSafe.Add(hash);
            prefabs.Add(hash, result); return result;
        }
        internal Kinds Prefab(int hash) {
            Kinds result; if (prefabs.TryGetValue(hash, out result)) return result;
            GameObject candidate = ZNetScene.instance ? ZNetScene.instance.GetPrefab(hash) : null;
            // When ZNetScene is missing or does not know the hash, None is returned uncached so a
            // later call can try again.
            if (!candidate) return Kinds.None;
            result = Classify(candidate); if ((result & enabled) == 0) result = Kinds.None;
            if (NativeOwnership.SafePrefab(candidate, result)) nativeSafe.Add(hash);
            prefabs.Add(hash, result); return result;
        }
        internal static Kinds Classify(GameObject root) {
            // Non-persistent or distant roots, item drops and players give None; any other
            // Character counts as TamedAnimals without further checks.
            ZNetView view = root.GetComponent<ZNetView>(); if (!view || !view.m_persistent || view.m_distant) return Kinds.None;
            if (root.GetComponent<ItemDrop>()) return Kinds.None;
            Character character = root.GetComponent<Character>();
            if (character) return character is Player ? Kinds.None : Kinds.TamedAnimals;
            Kinds mask = Kinds.None; bool interaction = false;
            // Inactive children are included. A behaviour counts only if its owning view, or a
            // container's root override, is the root's own view, so nested networked objects add
            // nothing.
            foreach (MonoBehaviour behaviour in root.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (!behaviour) continue;
                Container container = behaviour as Container;
                ZNetView owner = container && container.m_rootObjectOverride
                    ? container.m_rootObjectOverride : behaviour.GetComponentInParent<ZNetView>(true);
                if (owner != view) continue; Type type = behaviour.GetType();
                interaction |= behaviour is Interactable;
                Kinds group;
                // Each concrete type is resolved once into the static types cache. The base-type
                // walk stops at the first mapped ancestor, so a Container subclass maps to
                // Containers; unmapped types cache None.
                if (!types.TryGetValue(type, out group)) {
                    for (Type scan = type; scan != null && group == Kinds.None; scan = scan.BaseType)
                        groups.TryGetValue(scan, out group);
                    types.Add(type, group);
                }
                mask |= group;
            }
            // Without any Interactable behaviour the object is None even when the mask holds
            // kinds.
            if (!interaction) return Kinds.None;
            // When several kinds are present, the first in priority wins; a Container together
            // with a Fireplace gives Containers. An interactable root with no mapped kind becomes
            // OtherInteractables.
            foreach (Kinds kind in priority)
                if ((mask & kind) != 0) return kind;
            return Kinds.OtherInteractables;
        }
        /// <summary>
        /// Vehicles and tamed animals are never stationary, and a root with no Rigidbody anywhere
        /// always is. Otherwise only a door qualifies. It needs a Door on the root, no root
        /// Rigidbody, no ZSyncTransform, a WearNTear with static position, and every child body
        /// kinematic and without gravity.
        /// </summary>
        internal static bool Stationary(GameObject root, Kinds kind) {
            if (kind == Kinds.Vehicles || kind == Kinds.TamedAnimals) return false;
            if (!root.GetComponentInChildren<Rigidbody>(true)) return true;
            if (kind != Kinds.Doors || !root.GetComponent<Door>() || root.GetComponent<Rigidbody>()
                || root.GetComponentInChildren<ZSyncTransform>(true)) return false;
            WearNTear wear = root.GetComponent<WearNTear>();
            if (!wear || !wear.m_staticPosition) return false;
            foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>(true)) {
                if (!body.isKinematic || body.useGravity) return false;
            }
            return true;
        }
        internal static bool OwnerRequest(Kinds kind, int hash) {
            // The common structure RPCs count for every kind except tamed animals, which rely only
            // on their own list.
            if (kind != Kinds.TamedAnimals && common.Contains(hash)) return true;
            HashSet<int> methods; return requests.TryGetValue(kind, out methods) && methods.Contains(hash);
        }
        internal static bool RefillRequest(Kinds kind, int hash) {
            // Each refill-capable kind accepts only the RPC hashes that add material to it; every
            // other kind returns false.
            if (kind == Kinds.Smelters) return hash == addOre || hash == addFuel;
            if (kind == Kinds.CookingStations) return hash == addItem || hash == addFuel;
            if (kind == Kinds.Fireplaces) return hash == addFuel || hash == addFuelAmount;
            if (kind == Kinds.Fermenters) return hash == addItem;
            if (kind == Kinds.ShieldGenerators) return hash == addFuel;
            return kind == Kinds.Defenses && hash == addAmmo;
        }
        internal static bool IsRefillMethod(int hash) {
            return hash == addOre || hash == addFuel || hash == addItem || hash == addFuelAmount || hash == addAmmo;
        }
        /// <summary>
        /// True for any hash listed under any kind or in the common set, whatever the kind.
        /// </summary>
        internal static bool PotentialOwnerRequest(int hash) { return ownerMethods.Contains(hash); }
        private static HashSet<int> AllRequests() {
            HashSet<int> result = new HashSet<int>(common);
            foreach (HashSet<int> methods in requests.Values) result.UnionWith(methods);
            return result;
        }
        /// <summary>
        /// Names are hashed with GetStableHashCode so they compare against RPC hashes. Adding the
        /// same kind twice would throw from Dictionary.Add.
        /// </summary>
        private static Dictionary<Kinds, HashSet<int>> BuildRequests() {
            Dictionary<Kinds, HashSet<int>> groups = new Dictionary<Kinds, HashSet<int>>();
            Add(groups, Kinds.Doors, "UseDoor");
            Add(groups, Kinds.Beds, "SetOwner");
            Add(groups, Kinds.Beehives, "RPC_Extract");
            Add(groups, Kinds.SapCollectors, "RPC_Extract");
            Add(groups, Kinds.Smelters, "RPC_AddOre", "RPC_AddFuel", "RPC_EmptyProcessed");
            Add(groups, Kinds.CookingStations, "RPC_AddItem", "RPC_AddFuel", "RPC_RemoveDoneItem");
            Add(groups, Kinds.Fireplaces, "RPC_AddFuel", "RPC_AddFuelAmount", "RPC_SetFuelAmount", "RPC_ToggleOn");
            Add(groups, Kinds.Wards, "ToggleEnabled", "TogglePermitted");
            Add(groups, Kinds.MapTables, "MapData");
            Add(groups, Kinds.Containers, "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll", "RPC_Discovered", "discovered");
            Add(groups, Kinds.ItemStands, "RPC_RequestOwn", "RPC_DropItem", "RPC_DropItemByName", "RPC_DestroyAttachment");
            Add(groups, Kinds.Portals, "RPC_SetTag", "RPC_SetConnected");
            Add(groups, Kinds.Fermenters, "RPC_AddItem", "RPC_Tap");
            Add(groups, Kinds.Incinerators, "RPC_RequestIncinerate", "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll");
            Add(groups, Kinds.Defenses, "RPC_RequestStateChange", "RPC_AddAmmo", "RPC_SetTarget");
            Add(groups, Kinds.ShieldGenerators, "RPC_AddFuel", "RPC_SetFuel", "RPC_Attack", "RPC_HitNow");
            Add(groups, Kinds.Pickables, "RPC_Pick", "Pick", "RPC_RequestOwn", "RPC_TryEat");
            Add(groups, Kinds.Offerings, "RPC_SpawnBoss");
            Add(groups, Kinds.Vehicles, "RequestControl", "ReleaseControl", "Controls", "RPC_RequestOwn", "RPC_RequestOpen", "RPC_RequestStack", "RPC_RequestTakeAll");
            Add(groups, Kinds.TamedAnimals, "Command", "SetName", "AddSaddle", "RequestControl", "ReleaseControl", "RemoveSaddle", "Controls", "RPC_Damage", "RPC_Heal", "RPC_Stagger", "RPC_AddNoise", "RPC_AddAdrenaline", "RPC_SetTamed", "Alert", "OnNearProjectileHit", "SetAggravated");
            return groups;
        }
        private static void Add(Dictionary<Kinds, HashSet<int>> groups, Kinds kind, params string[] names) {
            groups.Add(kind, Hashes(names));
        }
        private static HashSet<int> Hashes(params string[] names) {
            HashSet<int> hashes = new HashSet<int>();
            foreach (string name in names) hashes.Add(name.GetStableHashCode());
            return hashes;
        }

        /// <summary>
        /// Type-to-kind table read by the base-type walk in Classify; several types may share one
        /// kind.
        /// </summary>
        private static readonly Dictionary<Type, Kinds> groups = new Dictionary<Type, Kinds> {
            { typeof(Door), Kinds.Doors }, { typeof(Chair), Kinds.Seats }, { typeof(Barber), Kinds.Seats }, { typeof(Bed), Kinds.Beds },
            { typeof(CraftingStation), Kinds.Workstations }, { typeof(StationExtension), Kinds.Workstations },
            { typeof(Smelter), Kinds.Smelters }, { typeof(CookingStation), Kinds.CookingStations }, { typeof(Fireplace), Kinds.Fireplaces },
            { typeof(Beehive), Kinds.Beehives }, { typeof(SapCollector), Kinds.SapCollectors }, { typeof(PrivateArea), Kinds.Wards },
            { typeof(MapTable), Kinds.MapTables }, { typeof(WispSpawner), Kinds.Wisplights }, { typeof(Container), Kinds.Containers },
            { typeof(ItemStand), Kinds.ItemStands }, { typeof(ArmorStand), Kinds.ItemStands }, { typeof(Sign), Kinds.Signs },
            { typeof(TeleportWorld), Kinds.Portals }, { typeof(Teleport), Kinds.Portals }, { typeof(Fermenter), Kinds.Fermenters },
            { typeof(Incinerator), Kinds.Incinerators }, { typeof(Trap), Kinds.Defenses }, { typeof(Turret), Kinds.Defenses },
            { typeof(ShieldGenerator), Kinds.ShieldGenerators }, { typeof(Pickable), Kinds.Pickables }, { typeof(PickableItem), Kinds.Pickables },
            { typeof(Feast), Kinds.Pickables }, { typeof(OfferingBowl), Kinds.Offerings }, { typeof(Vagon), Kinds.Vehicles }, { typeof(ShipControlls), Kinds.Vehicles }};
        /// <summary>
        /// Resolved kind per concrete type, filled as Classify meets new types and shared by every
        /// catalog instance.
        /// </summary>
        private static readonly Dictionary<Type, Kinds> types = new Dictionary<Type, Kinds>();
        /// <summary>
        /// Order Classify uses to pick one kind from a mask; TamedAnimals and OtherInteractables
        /// are absent because they are chosen elsewhere.
        /// </summary>
        private static readonly Kinds[] priority = {
            Kinds.Incinerators, Kinds.Vehicles, Kinds.Fermenters, Kinds.ItemStands, Kinds.Containers, Kinds.Defenses,
            Kinds.ShieldGenerators, Kinds.Smelters, Kinds.CookingStations, Kinds.Fireplaces, Kinds.Doors, Kinds.Seats,
            Kinds.Beds, Kinds.Workstations, Kinds.Beehives, Kinds.SapCollectors, Kinds.Wards, Kinds.MapTables, Kinds.Wisplights,
            Kinds.Signs, Kinds.Portals, Kinds.Pickables, Kinds.Offerings};
        /// <summary>
        /// Refill RPC hashes are computed once for RefillRequest and IsRefillMethod.
        /// </summary>
        private static readonly int addOre = "RPC_AddOre".GetStableHashCode(); private static readonly int addFuel = "RPC_AddFuel".GetStableHashCode();
        private static readonly int addItem = "RPC_AddItem".GetStableHashCode(); private static readonly int addFuelAmount = "RPC_AddFuelAmount".GetStableHashCode(); private static readonly int addAmmo = "RPC_AddAmmo".GetStableHashCode();
        private static readonly HashSet<int> common = Hashes("RPC_Damage", "RPC_Repair", "RPC_Remove", "RPC_ClearCachedSupport", "RPC_SetSnow");
        private static readonly Dictionary<Kinds, HashSet<int>> requests = BuildRequests();
        /// <summary>
        /// ownerMethods is built from common and requests, so it must stay declared after both;
        /// static initializers run in textual order.
        /// </summary>
        private static readonly HashSet<int> ownerMethods = AllRequests();
    }
}
