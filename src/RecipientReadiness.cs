/*
 * Tracks, per ZDO, whether its current owner has confirmed it is ready. Remote owners are asked
 * over the plugin network, and the query repeats until they answer. Each proof is tied to the
 * exact ZDO object, peer, owner and owner revision, plus a token that replies must echo, so
 * answers for an old ownership are ignored. Local ownership is handed to the local agent. Replies
 * flush the requests queued for the object through RequestRouter.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TooManyLagsStandalone {
    internal sealed class RecipientReadiness {
        private sealed class Proof {
            internal ZDO Data; internal ZNetPeer Peer; internal long Owner, Token; internal ushort Revision;
            internal uint Minimum; internal float Next; internal bool Ready;
        }
        private readonly AuthorityController controller;
        private long sequence;
        private readonly Dictionary<ZDOID, Proof> proofs = new Dictionary<ZDOID, Proof>();
        internal RecipientReadiness(AuthorityController controller) { this.controller = controller; }
        internal bool Ready(ZDO data) {
            uint minimum; long owner = data.GetOwner();
            // Objects with no recipient requirement, and owners without the plugin, count as ready
            // at once; an unavailable owner is never ready.
            if (!controller.TryRecipientState(data, owner, out minimum) || !Plugin.Network.Capable(owner)) return true;
            if (!controller.Available(owner, data.GetPosition())) return false;
            if (owner == ZDOMan.GetSessionID() && Plugin.Local != null)
                return Plugin.Local.Ready(data.m_uid, owner, data.OwnerRevision, minimum);
            ZNetPeer peer = ZNet.instance.GetPeer(owner);
            Proof proof;
            // Any change of object, peer, owner or revision starts a fresh proof with a new token
            // and discards earlier readiness.
            if (!proofs.TryGetValue(data.m_uid, out proof) || !ReferenceEquals(proof.Data, data)
                || !ReferenceEquals(proof.Peer, peer) || proof.Owner != owner || proof.Revision != data.OwnerRevision) {
                proof = new Proof { Data = data, Peer = peer, Owner = owner,
                    Revision = data.OwnerRevision, Minimum = minimum, Token = ++sequence };
                proofs[data.m_uid] = proof;
            }
            // A higher required state clears readiness and forces an immediate resend with a new
            // token, for example when the minimum rises from 2 to 3.
            if (minimum > proof.Minimum) { proof.Minimum = minimum; proof.Ready = false; proof.Next = 0f; proof.Token = ++sequence; }
            if (proof.Ready) return true;
            // Queries repeat at most every 0.5 seconds. The ZDO is force-sent first, so the owner
            // holds current data when the query arrives.
            if (Time.unscaledTime >= proof.Next) {
                proof.Next = Time.unscaledTime + 0.5f;
                ZDOMan.instance.ForceSendZDO(owner, data.m_uid);
                Plugin.Network.Send(owner, Message.Ready, p => {
                    p.Write(proof.Token); p.Write(data.m_uid); p.Write(owner);
                    p.Write(proof.Revision); p.Write(proof.Minimum);
                });
            }
            return false;
        }
        internal void Receive(long sender, Message message, ZPackage packet) {
            long token = packet.ReadLong(); ZDOID id = packet.ReadZDOID(); Proof proof;
            // A reply is dropped unless it carries the stored token and comes from the same owner
            // and the same peer object.
            if (!proofs.TryGetValue(id, out proof) || proof.Token != token || proof.Owner != sender
                || !ReferenceEquals(proof.Peer, ZNet.instance.GetPeer(sender))) return;
            // ReadyLost clears readiness and bumps the token, so any reply to the old query is
            // then ignored and the next Ready call sends again.
            if (message == Message.ReadyLost) { proof.Ready = false; proof.Next = 0f; proof.Token = ++sequence; }
            else proof.Ready = packet.ReadBool();
            RequestRouter.Flush(id, Time.unscaledTime);
        }
        internal void Forget(ZDOID id) { proofs.Remove(id); }
        internal void Reset() { proofs.Clear(); }
    }
}
