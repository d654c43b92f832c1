/*
 * Small value types for recipient bookkeeping: one keeps the highest state needed for a single
 * owner revision, the other snapshots a peer's two cells with validity flags.
 */
using System;
using UnityEngine;

namespace TooManyLagsStandalone {
    internal struct RecipientRequirement {
        internal long Owner;
        internal ushort Revision;
        internal uint State;
        /// <summary>
        /// Owner 0 never matches, so a default requirement is always overwritten by the first
        /// Include.
        /// </summary>
        internal bool Matches(long owner, ushort revision) { return Owner != 0 && Owner == owner && Revision == revision; }
        internal void Include(long owner, ushort revision, uint state) {
            // For the same owner and revision the state only rises, so 3 followed by 2 stays 3; a
            // new owner or revision replaces the state outright.
            if (!Matches(owner, revision) || state > State) State = state;
            Owner = owner; Revision = revision;
        }
    }
    internal struct RegionPeer : IEquatable<RegionPeer> {
        internal long Uid; internal Cell Reference, Character;
        internal bool ReferenceValid, CharacterValid;
        internal RegionPeer(long uid, Cell reference, bool referenceValid, Cell character, bool characterValid) {
            Uid = uid; Reference = reference; ReferenceValid = referenceValid;
            this.Character = character; CharacterValid = characterValid;
        }
        public bool Equals(RegionPeer other) { return Uid == other.Uid && ReferenceValid == other.ReferenceValid && CharacterValid == other.CharacterValid
            && Reference.Equals(other.Reference) && Character.Equals(other.Character); }
        public override bool Equals(object other) { return other is RegionPeer && Equals((RegionPeer)other); }
        /// <summary>
        /// The hash uses only Uid, which agrees with Equals because equal values share a Uid.
        /// </summary>
        public override int GetHashCode() { return Uid.GetHashCode(); }
    }
}
