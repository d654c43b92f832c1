/*
 * Moves ownership of networked objects from one peer to another through a per-object transaction,
 * then keeps a short-lived receipt that guards the new owner until it confirms activation. Request
 * creates a Job keyed by object id. Tick drives each job through its prepare, commit, blocked and
 * reconciling phases by resending messages on timers, and Receive applies the replies from the
 * source and target peers. When the observed owner and revision match the target, Finish turns the
 * job into a Receipt that expires 12 seconds later, and Tick keeps polling pending receipts. Each
 * restart gets a fresh token, so replies to an earlier attempt are dropped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TooManyLagsStandalone
{
    // One active transaction per ZDO, capped at 4096.
    internal sealed class Handoffs
    {
        private readonly AuthorityController controller;
        /// <summary>
        /// Counter for transaction tokens. It is pre-incremented, so the first token is 1, which
        /// satisfies HandoffTransaction's requirement for a positive token.
        /// </summary>
        private long sequence;
        private readonly Dictionary<ZDOID, Job> jobs = new Dictionary<ZDOID, Job>();
        /// <summary>
        /// Reused buffer: Tick copies jobs.Values here before iterating, because Cancel and Finish
        /// remove entries from jobs during the loop.
        /// </summary>
        private readonly List<Job> scratch = new List<Job>();
        /// <summary>
        /// Finished handoffs, one per object id, kept until the new owner has settled and the 12
        /// second window has passed.
        /// </summary>
        private readonly Dictionary<ZDOID, Receipt> receipts = new Dictionary<ZDOID, Receipt>();
        /// <summary>
        /// Ids of receipts that are still pending; Tick polls only these instead of every receipt.
        /// </summary>
        private readonly HashSet<ZDOID> awaiting = new HashSet<ZDOID>();
        /// <summary>
        /// Every Until is the unscaled time plus 12 seconds, so entries arrive in time order and
        /// Tick only inspects the head. The token lets an entry be ignored once a newer receipt has
        /// replaced the one it was queued for.
        /// </summary>
        private readonly Queue<Expiry> retirement = new Queue<Expiry>();
        private readonly List<Receipt> receiptScratch = new List<Receipt>();
        /// <summary>
        /// Earliest time Tick must revisit receipts; positive infinity means nothing is scheduled,
        /// so the receipt pass is skipped.
        /// </summary>
        private float nextReceipt = float.PositiveInfinity;

        internal Handoffs(AuthorityController controller)
        {
            this.controller = controller;
        }

        /// <summary>
        /// True while any transaction for the object is open, in any phase; receipts do not count.
        /// </summary>
        internal bool Pending(ZDOID id)
        {
            return jobs.ContainsKey(id);
        }

        /// <summary>
        /// Ownership counts as in flux for a job in commit or reconciling, or for a finished
        /// handoff whose receipt is still pending. Request refuses new handoffs for such objects.
        /// </summary>
        internal bool Committing(ZDOID id)
        {
            Job job;
            Receipt receipt;
            return (jobs.TryGetValue(id, out job) && (job.State.Phase == HandoffPhase.Commit || job.State.Phase == HandoffPhase.Reconciling)) ||
                (receipts.TryGetValue(id, out receipt) && ReceiptPending(receipt));
        }

        /// <summary>
        /// A receipt stays pending until the source snapshot is known, the target has reported
        /// activation, and the reported activation state reaches the recorded minimum. Native
        /// targets start with Activated true and ActivationState at uint.MaxValue, so only the
        /// snapshot can keep their receipt pending.
        /// </summary>
        private static bool ReceiptPending(Receipt receipt)
        {
            return !receipt.Job.SnapshotKnown || !receipt.Activated || receipt.Job.ActivationState < receipt.Job.MinimumState;
        }

        /// <summary>
        /// Decides whether a forwarded RPC may pass during a handoff. A live job matches only on
        /// the revision one past its start, which is the revision the target holds after the
        /// transfer: a job started at 7 accepts 8. Failing that, an unexpired receipt must match
        /// exactly. In both cases the source connection must be the same peer object captured at
        /// request time.
        /// </summary>
        internal bool AcceptsForward(ZDOID id, long source, long target, ushort revision, int method)
        {
            Kinds kind;
            Job job;
            if (jobs.TryGetValue(id, out job) && job.State.Source == source && job.State.Target == target &&
                job.State.Revision + 1 == revision && object.ReferenceEquals(job.SourcePeer, ZNet.instance.GetPeer(source)))
                kind = job.Kind;
            else
            {
                Receipt receipt;
                if (receipts.TryGetValue(id, out receipt) && receipt.Until >= Time.unscaledTime && receipt.Source == source &&
                    receipt.Target == target && receipt.Revision == revision && object.ReferenceEquals(receipt.Job.SourcePeer, ZNet.instance.GetPeer(source)))
                    kind = receipt.Kind;
                else return false;
            }
            // Catalogued kinds check the method against the owner-request list; mob handoffs (kind
            // None) let through only the damage RPC, identified by its stable hash.
            if (kind != Kinds.None) return ObjectCatalog.OwnerRequest(kind, method);
            return method == "RPC_Damage".GetStableHashCode();
        }

        /// <summary>
        /// Returns true if a job for the object exists afterwards. Requests are refused when the
        /// controller is inactive, the target is zero or already the owner, the object has no
        /// owner, or the owner revision is at its maximum so that revision plus one cannot be
        /// represented.
        /// </summary>
        internal bool Request(ZDO data, long target, Kinds kind, ZDOID mobTarget)
        {
            if (!controller.Active || data == null || !data.IsValid() || target == 0L || target == data.GetOwner() ||
                data.GetOwner() == 0L || data.OwnerRevision == ushort.MaxValue || Committing(data.m_uid))
                return false;
            // Signs and Portals carry text; both parties must support it.
            if ((kind == Kinds.Signs || kind == Kinds.Portals) &&
                (!Plugin.Network.TextCapable(data.GetOwner()) || !Plugin.Network.TextCapable(target))) return false;
            // Kind None marks a mob handoff, and both peers must advertise mob support for it.
            if (kind == Kinds.None && (!Plugin.Network.MobCapable(target) || !Plugin.Network.MobCapable(data.GetOwner()))) return false;
            // A native peer lacks this plugin's protocol and cannot answer prepare or commit
            // messages, so its steps are performed locally in Tick.
            bool nativeSource = !Plugin.Network.Capable(data.GetOwner());
            bool nativeTarget = !Plugin.Network.Capable(target);
            if (nativeSource || nativeTarget)
            {
                // Native parties are allowed only for catalogued kinds whose current state the
                // controller accepts for transfer.
                if (kind == Kinds.None || !controller.NativeTransferSafe(data)) return false;
            }
            Job existing;
            if (jobs.TryGetValue(data.m_uid, out existing))
            {
                // A job in commit cannot be replaced, so the caller gets false.
                if (existing.State.Phase == HandoffPhase.Commit) return false;
                // The same destination means the request is already in progress. A blocked
                // native-source job is woken early if the object is now idle.
                if (existing.State.Target == target && existing.MobTarget == mobTarget)
                {
                    if (existing.NativeSource && NativeOwnership.Idle(data)) existing.State.Wake(Time.unscaledTime);
                    return true;
                }
                // A different destination cancels the old job before a new one is built.
                Cancel(data.m_uid);
            }
            // Enforces the 4096-job cap and router saturation, and requires both parties to be
            // available at the object's position.
            if (jobs.Count >= 4096 || RequestRouter.Saturated ||
                !controller.Available(data.GetOwner(), data.GetPosition()) || !controller.Available(target, data.GetPosition())) return false;
            // A native target never reports activation, so it starts activated at the maximum
            // state. A native source never sends a snapshot, so its snapshot counts as known.
            // MinimumState starts at the object's current data revision.
            var job = new Job { Data = data, Kind = kind, MobTarget = mobTarget,
                NativeSource = nativeSource, NativeTarget = nativeTarget,
                Activated = nativeTarget, SnapshotKnown = nativeSource,
                MinimumState = data.DataRevision,
                ActivationState = nativeTarget ? uint.MaxValue : 0U,
                SourcePeer = ZNet.instance.GetPeer(data.GetOwner()), TargetPeer = ZNet.instance.GetPeer(target),
                State = new HandoffTransaction(++sequence, data.GetOwner(), target, data.OwnerRevision, Time.unscaledTime) };
            jobs.Add(data.m_uid, job);
            // Pushes the object to the target right away, so the target holds current data before
            // it is asked to prepare.
            ZDOMan.instance.ForceSendZDO(target, data.m_uid);
            return true;
        }

        /// <summary>
        /// Runs on unscaled time. The receipt pass runs only once nextReceipt is due; the job pass
        /// walks every open job on each call.
        /// </summary>
        internal void Tick(float now)
        {
            if (now >= nextReceipt)
            {
                nextReceipt = float.PositiveInfinity;
                receiptScratch.Clear();
                // Drains expired queue entries. An entry removes its receipt only if the token
                // matches and the receipt is no longer pending; a pending receipt outlives its
                // Until and is left to the polling below.
                while (retirement.Count != 0 && now >= retirement.Peek().Until)
                {
                    Expiry expiry = retirement.Dequeue();
                    Receipt queued;
                    if (receipts.TryGetValue(expiry.Id, out queued) && queued.Job.State.Token == expiry.Token && !ReceiptPending(queued))
                        receipts.Remove(expiry.Id);
                }
                // Snapshots the pending receipts, because the loop below changes both awaiting and
                // receipts.
                foreach (ZDOID id in awaiting)
                {
                    Receipt candidate;
                    if (receipts.TryGetValue(id, out candidate)) receiptScratch.Add(candidate);
                }
                foreach (Receipt snapshot in receiptScratch)
                {
                    ZDOID id = snapshot.Job.Data.m_uid;
                    Receipt receipt;
                    // Skips receipts removed or replaced earlier in this pass.
                    if (!receipts.TryGetValue(id, out receipt) || !object.ReferenceEquals(receipt, snapshot)) continue;
                    if (!receipt.Job.Data.IsValid() || !object.ReferenceEquals(ZDOMan.instance.GetZDO(id), receipt.Job.Data) ||
                        !object.ReferenceEquals(receipt.Job.TargetPeer, ZNet.instance.GetPeer(receipt.Target)) ||
                        !controller.Available(receipt.Target, receipt.Job.Data.GetPosition()) ||
                        receipt.Job.Data.GetOwner() != receipt.Target || receipt.Job.Data.OwnerRevision != receipt.Revision)
                    {
                        // Any object/peer/target/revision discrepancy is not
                        // proof of success. Expire the guard.
                        receipts.Remove(id);
                        awaiting.Remove(id);
                        continue;
                    }
                    // A settled receipt leaves awaiting, and RefreshReceipt removes it once it has
                    // expired.
                    if (!ReceiptPending(receipt))
                    {
                        RefreshReceipt(id, receipt);
                        continue;
                    }
                    // Polls at most every 0.5 seconds. The source is asked for status while its
                    // snapshot is unknown. If the source is gone, the current data revision is
                    // taken as the snapshot. The target is then sent the object again along with
                    // an activation check.
                    if (now >= receipt.Next)
                    {
                        receipt.Next = now + 0.5f;
                        Job receiptJob = receipt.Job;
                        if (!receiptJob.SnapshotKnown &&
                            controller.Available(receipt.Source, receiptJob.Data.GetPosition()) && object.ReferenceEquals(receiptJob.SourcePeer, ZNet.instance.GetPeer(receipt.Source)))
                            Plugin.Network.Send(receipt.Source, Message.Status, p => Write(p, receiptJob));
                        else if (!receiptJob.SnapshotKnown)
                        {
                            receiptJob.SnapshotKnown = true;
                            RecordState(receiptJob, receiptJob.Data.DataRevision);
                        }
                        ZDOMan.instance.ForceSendZDO(receipt.Target, receiptJob.Data.m_uid);
                        Plugin.Network.Send(receipt.Target, Message.ActivationCheck, delegate (ZPackage p) { Write(p, receiptJob); });
                    }
                    // A pending receipt is next due at its poll time; a settled one at its expiry.
                    nextReceipt = Math.Min(nextReceipt, ReceiptPending(receipt) ? receipt.Next : receipt.Until);
                    RefreshReceipt(id, receipt);
                }
                receiptScratch.Clear();
                // Makes sure the expiry at the queue head is also scheduled.
                if (retirement.Count != 0) nextReceipt = Math.Min(nextReceipt, retirement.Peek().Until);
            }
            if (jobs.Count == 0) return;
            scratch.Clear();
            // Copies the jobs, because Cancel and Finish remove entries from the dictionary during
            // the loop.
            foreach (Job value in jobs.Values) scratch.Add(value);
            foreach (Job job in scratch)
            {
                Job current;
                // Skips jobs removed or replaced earlier in this pass.
                if (!jobs.TryGetValue(job.Data.m_uid, out current) || !object.ReferenceEquals(current, job)) continue;
                HandoffTransaction state = job.State;
                // A different peer object for either id means that peer has reconnected. The job
                // is force-cancelled and the controller is woken to reconsider the owner.
                if (!object.ReferenceEquals(job.SourcePeer, ZNet.instance.GetPeer(state.Source)) || !object.ReferenceEquals(job.TargetPeer, ZNet.instance.GetPeer(state.Target)))
                {
                    Cancel(job.Data.m_uid, true);
                    controller.Wake(job.Data.m_uid);
                    continue;
                }
                if (!job.Data.IsValid() || !object.ReferenceEquals(ZDOMan.instance.GetZDO(job.Data.m_uid), job.Data)) { Cancel(job.Data.m_uid); continue; }
                // Ends the job when the owner reached the target at revision plus one (Complete)
                // or any unexpected owner or revision (Obsolete).
                if (state.Observe(job.Data.GetOwner(), job.Data.OwnerRevision)) { Finish(job); continue; }
                // A source that now speaks the protocol breaks the native-source assumptions, so
                // the job is cancelled and the controller decides again.
                if (job.NativeSource && Plugin.Network.Capable(state.Source)) { Cancel(job.Data.m_uid, true); controller.Wake(job.Data.m_uid); continue; }
                // Any party receding cancels back to the last visible owner.
                if (!controller.Available(state.Source, job.Data.GetPosition()) || !controller.Available(state.Target, job.Data.GetPosition()))
                { Cancel(job.Data.m_uid, true); continue; }
                // Before commit, the job is dropped if the controller now prefers another owner;
                // after commit it must follow through to a result.
                if (state.Phase != HandoffPhase.Commit && state.Phase != HandoffPhase.Reconciling &&
                    controller.Desired(job.Data, job.Kind, job.MobTarget) != state.Target) { Cancel(job.Data.m_uid); continue; }
                if (now < state.Next) continue;
                // A blocked job retries after its 5 second back-off under a new token. Restart
                // replaces job.State, so the local copy is reloaded.
                if (state.Phase == HandoffPhase.Blocked)
                {
                    Restart(job, now);
                    state = job.State;
                }
                // A native target cannot answer prepare, so it counts as ready at once; Prepared
                // sets Next to now, and the job moves on in the same call.
                if (state.Phase == HandoffPhase.Prepare && job.NativeTarget) state.Prepared(true, now);
                // For a native source the server sets the owner itself, but only while the owner
                // and revision still match the start. A busy object blocks the job for 5 seconds.
                // Both peers get the updated object, and Observe then checks for completion.
                if (state.Phase == HandoffPhase.Commit && job.NativeSource)
                {
                    if (state.MatchesSource(job.Data.GetOwner(), job.Data.OwnerRevision))
                    {
                        if (!controller.NativeTransferSafe(job.Data)) { Cancel(job.Data.m_uid, true); continue; }
                        if (!NativeOwnership.Idle(job.Data)) { state.Block(now); continue; }
                        job.Data.SetOwner(state.Target);
                        ZDOMan.instance.ForceSendZDO(state.Source, job.Data.m_uid);
                        ZDOMan.instance.ForceSendZDO(state.Target, job.Data.m_uid);
                        Observe(job.Data);
                    }
                    continue;
                }
                // Only these phases exchange messages with the peers.
                if (state.Phase != HandoffPhase.Prepare && state.Phase != HandoffPhase.Commit && state.Phase != HandoffPhase.Reconciling) continue;
                // Prepare goes to the target every 0.5 seconds. Commit goes to the source once,
                // then Status queries follow every 2 seconds: in Commit with SentCommit false,
                // Commit is sent, SentCommit becomes true and Next is now plus 2; the next due
                // call sends Status.
                Message message = state.Phase == HandoffPhase.Prepare ? Message.Prepare : (job.SentCommit ? Message.Status : Message.Commit);
                if (message == Message.Commit) job.SentCommit = true;
                long participant = state.Phase == HandoffPhase.Prepare ? state.Target : state.Source;
                state.Next = now + (message == Message.Prepare ? 0.5f : 2f);
                Plugin.Network.Send(participant, message, delegate (ZPackage p) { Write(p, job); });
            }
            scratch.Clear();
        }

        /// <summary>
        /// Token then object id always lead, which Receive reads first. The rest must match the
        /// order the peers read in.
        /// </summary>
        private static void Write(ZPackage p, Job job)
        {
            p.Write(job.State.Token);
            p.Write(job.Data.m_uid);
            p.Write(job.State.Source);
            p.Write(job.State.Target);
            p.Write(job.State.Revision);
            p.Write((int)job.Kind);
            p.Write(job.MobTarget);
            p.Write(job.MinimumState);
        }

        /// <summary>
        /// Activated messages are matched against a receipt first, then against the live job. Every
        /// other message needs a live job with the same token, sent by that job's participant over
        /// the same peer connection captured at the start.
        /// </summary>
        internal void Receive(long sender, Message message, ZPackage packet)
        {
            long token = packet.ReadLong();
            ZDOID id = packet.ReadZDOID();
            Job job;
            if (message == Message.Activated)
            {
                ushort revision = packet.ReadUShort();
                uint activation = packet.ReadUInt();
                Receipt retired;
                if (receipts.TryGetValue(id, out retired) && retired.Job.State.Token == token && retired.Target == sender &&
                    retired.Revision == revision && object.ReferenceEquals(retired.Job.TargetPeer, ZNet.instance.GetPeer(sender)))
                {
                    retired.Activated = true;
                    retired.Job.ActivationState = activation;
                    RefreshReceipt(id, retired);
                    controller.Wake(id);
                    RequestRouter.Flush(id, Time.unscaledTime);
                    return;
                }
                // An activation that arrives before Finish is stored on the job and carried into
                // the receipt when it is created.
                if (jobs.TryGetValue(id, out job) && job.State.Token == token && job.State.Target == sender &&
                    job.State.Revision + 1 == revision && object.ReferenceEquals(job.TargetPeer, ZNet.instance.GetPeer(sender)))
                {
                    job.Activated = true;
                    job.ActivationState = activation;
                }
                return;
            }
            if (!jobs.TryGetValue(id, out job))
            {
                // A lagged result after the job has finished still updates
                // its receipt without resurrecting the handoff.
                Receipt retired;
                if (message == Message.Result && receipts.TryGetValue(id, out retired) && retired.Job.State.Token == token && retired.Source == sender &&
                    object.ReferenceEquals(retired.Job.SourcePeer, ZNet.instance.GetPeer(sender)))
                {
                    ReadResult(retired.Job, packet);
                    RefreshReceipt(id, retired);
                    RequestRouter.Flush(id, Time.unscaledTime);
                }
                return;
            }
            // Replies carrying an earlier token, from before a restart, are dropped.
            if (job.State.Token != token) return;
            HandoffTransaction state = job.State;
            float now = Time.unscaledTime;
            // Bind each participant to its live peer connection as well as
            // its id/revision.
            if (sender == state.Source && !object.ReferenceEquals(job.SourcePeer, ZNet.instance.GetPeer(sender))) return;
            if (sender == state.Target && !object.ReferenceEquals(job.TargetPeer, ZNet.instance.GetPeer(sender))) return;
            // A ready reply from the target moves the job to commit; a not-ready reply retries
            // prepare in 0.5 seconds.
            if (message == Message.Prepared && sender == state.Target)
            {
                bool ready = packet.ReadBool();
                state.Prepared(ready, now);
            }
            else if (message == Message.Wake && sender == state.Source)
            {
                // The source reports that it is idle, so a blocked job retries on the next call
                // instead of waiting out the 5 second back-off.
                if (state.Phase == HandoffPhase.Blocked) state.Next = now;
            }
            else if (message == Message.Result && sender == state.Source && (state.Phase == HandoffPhase.Commit || state.Phase == HandoffPhase.Reconciling))
            {
                // Result 1: the source accepted, so the next status query comes in 2 seconds and
                // ownership is checked now. Result 2: the source is busy; the phase is set back to
                // Commit so Block also applies from Reconciling. Any other result forces a cancel,
                // and 3 is also reported as a rejection.
                int result = ReadResult(job, packet);
                if (result == 1) { state.Next = now + 2.0f; Observe(job.Data); }
                else if (result == 2) { state.Phase = HandoffPhase.Commit; state.Block(now); }
                else { Cancel(id, true); if (result == 3) controller.Rejected(id); controller.Wake(id); }
                RequestRouter.Flush(id, now);
            }
        }

        /// <summary>
        /// The carried state counts only when it describes the target at revision plus one, the
        /// identity after the transfer; otherwise only the result code is used.
        /// </summary>
        private int ReadResult(Job job, ZPackage packet)
        {
            int result = packet.ReadInt();
            bool carriesProfile = packet.ReadBool();
            long carriedOwner = packet.ReadLong();
            ushort carriedRevision = packet.ReadUShort();
            uint carriedState = packet.ReadUInt();
            if (carriesProfile && carriedOwner == job.State.Target && carriedRevision == job.State.Revision + 1)
            {
                job.SnapshotKnown = true;
                RecordState(job, carriedState);
            }
            return result;
        }

        /// <summary>
        /// MinimumState only grows. The controller records it for the target at the post-transfer
        /// revision.
        /// </summary>
        private void RecordState(Job job, uint state)
        {
            job.MinimumState = Math.Max(job.MinimumState, state);
            controller.RecordRecipient(job.Data, job.State.Target, (ushort)(job.State.Revision + 1), job.MinimumState);
        }

        /// <summary>
        /// Tells both peers to drop the old token, then starts a new attempt from the object's
        /// current owner and revision toward the same target. The per-attempt flags are reset the
        /// same way Request sets them.
        /// </summary>
        private void Restart(Job job, float now)
        {
            Plugin.Network.Send(job.State.Source, Message.Cancel, delegate (ZPackage p) { p.Write(job.State.Token); p.Write(job.Data.m_uid); });
            Plugin.Network.Send(job.State.Target, Message.Cancel, delegate (ZPackage p) { p.Write(job.State.Token); p.Write(job.Data.m_uid); });
            job.State = new HandoffTransaction(++sequence, job.Data.GetOwner(), job.State.Target, job.Data.OwnerRevision, now);
            job.SentCommit = false; job.Activated = job.NativeTarget;
            job.ActivationState = job.NativeTarget ? uint.MaxValue : 0U;
            job.SnapshotKnown = job.NativeSource;
            job.MinimumState = job.Data.DataRevision;
        }

        internal void Observe(ZDO data)
        {
            Job job;
            // A no-op for null data or objects without a job; otherwise it finishes the job once
            // its state reaches Complete or Obsolete.
            if (data != null && jobs.TryGetValue(data.m_uid, out job) && job.State.Observe(data.GetOwner(), data.OwnerRevision)) Finish(job);
        }

        /// <summary>
        /// A complete job records its final state and, unless both ends are native, leaves a 12
        /// second receipt whose first poll comes 0.5 seconds later. An obsolete job is simply
        /// removed. In either case the controller is woken and the router flushed.
        /// </summary>
        private void Finish(Job job)
        {
            if (job.State.Phase == HandoffPhase.Complete) RecordState(job, job.Data.DataRevision);
            if (job.State.Phase == HandoffPhase.Complete && (!job.NativeSource || !job.NativeTarget))
            {
                var receipt = new Receipt { Source = job.State.Source, Target = job.State.Target,
                    Revision = job.Data.OwnerRevision, Kind = job.Kind, Until = Time.unscaledTime + 12f,
                    Next = Time.unscaledTime + 0.5f, Job = job, Activated = job.Activated };
                // Overwrites any earlier receipt for the object; that receipt's queued entry then
                // fails the token check in Tick.
                receipts[job.Data.m_uid] = receipt;
                retirement.Enqueue(new Expiry { Id = job.Data.m_uid, Token = job.State.Token, Until = receipt.Until });
                if (ReceiptPending(receipt)) awaiting.Add(job.Data.m_uid);
                else awaiting.Remove(job.Data.m_uid);
                nextReceipt = Math.Min(nextReceipt, ReceiptPending(receipt) ? receipt.Next : receipt.Until);
            }
            jobs.Remove(job.Data.m_uid);
            controller.Wake(job.Data.m_uid);
            RequestRouter.Flush(job.Data.m_uid, Time.unscaledTime);
        }

        /// <summary>
        /// Receipts that are no longer current are ignored. A pending receipt that newly joins
        /// awaiting gets its first poll 0.5 seconds out; a settled one leaves awaiting and is
        /// removed once past Until.
        /// </summary>
        private void RefreshReceipt(ZDOID id, Receipt receipt)
        {
            Receipt current;
            if (!receipts.TryGetValue(id, out current) || !object.ReferenceEquals(current, receipt)) return;
            if (ReceiptPending(receipt))
            {
                if (awaiting.Add(id)) receipt.Next = Time.unscaledTime + 0.5f;
                nextReceipt = Math.Min(nextReceipt, receipt.Next);
            }
            else
            {
                awaiting.Remove(id);
                if (Time.unscaledTime >= receipt.Until) receipts.Remove(id);
            }
        }

        /// <summary>
        /// Drops all tracking without messaging the peers; queued expiry entries for the id then
        /// find no receipt.
        /// </summary>
        internal void Forget(ZDOID id)
        {
            jobs.Remove(id);
            receipts.Remove(id);
            awaiting.Remove(id);
        }

        /// <summary>
        /// Without force, a job whose commit was already sent moves to Reconciling and is polled at
        /// once, because the source may have applied the commit. Otherwise the job is removed and
        /// both peers get its token and id.
        /// </summary>
        internal void Cancel(ZDOID id, bool force = false)
        {
            Job job;
            if (!jobs.TryGetValue(id, out job)) return;
            // Once commit was sent, keep assisting until its definitive result.
            if (!force && job.SentCommit && (job.State.Phase == HandoffPhase.Commit || job.State.Phase == HandoffPhase.Reconciling))
            {
                job.State.Phase = HandoffPhase.Reconciling;
                job.State.Next = Time.unscaledTime;
                return;
            }
            jobs.Remove(id);
            Plugin.Network.Send(job.State.Target, Message.Cancel, delegate (ZPackage p) { p.Write(job.State.Token); p.Write(id); });
            Plugin.Network.Send(job.State.Source, Message.Cancel, delegate (ZPackage p) { p.Write(job.State.Token); p.Write(id); });
        }

        /// <summary>
        /// Sequence is kept, so tokens stay unique after a clear.
        /// </summary>
        internal void Clear()
        {
            jobs.Clear(); scratch.Clear(); receipts.Clear(); awaiting.Clear(); retirement.Clear(); receiptScratch.Clear();
            nextReceipt = float.PositiveInfinity;
        }

        /// <summary>
        /// Per-object handoff record; Restart replaces State and resets the per-attempt fields.
        /// </summary>
        private sealed class Job
        {
            internal ZDO Data;
            internal Kinds Kind;
            internal ZDOID MobTarget;
            internal HandoffTransaction State;
            internal bool Activated;
            internal bool NativeSource;
            internal bool NativeTarget;
            internal bool SentCommit;
            internal bool SnapshotKnown;
            internal uint MinimumState;
            internal uint ActivationState;
            internal ZNetPeer SourcePeer;
            internal ZNetPeer TargetPeer;
        }

        /// <summary>
        /// Guard left after a completed handoff; Revision is the object's owner revision at Finish.
        /// </summary>
        private sealed class Receipt
        {
            internal long Source;
            internal long Target;
            internal ushort Revision;
            internal Kinds Kind;
            internal float Until;
            internal float Next;
            internal Job Job;
            internal bool Activated;
        }

        private struct Expiry
        {
            internal ZDOID Id;
            internal long Token;
            internal float Until;
        }
    }

    /// <summary>
    /// One attempt, identified by token, source, target and starting revision; success means the
    /// owner is Target at Revision plus one.
    /// </summary>
    internal sealed class HandoffTransaction
    {
        internal readonly long Token;
        internal readonly long Source;
        internal readonly long Target;
        internal readonly ushort Revision;
        internal HandoffPhase Phase;
        internal float Next;
        internal float Started;

        internal HandoffTransaction(long token, long source, long target, ushort revision, float now)
        {
            // A revision of ushort.MaxValue is rejected because plus one would wrap to zero.
            if (token <= 0L || source == 0L || target == 0L || source == target || revision == ushort.MaxValue)
                throw new ArgumentException("Invalid handoff identity.");
            Token = token; Source = source; Target = target; Revision = revision; Started = Next = now;
        }

        /// <summary>
        /// Returns true when the job should end. With Revision 7, source A and target B: (B, 8) is
        /// Complete; (A, 7), (B, 7) and (A, 8) are still in progress; (C, 7) or (B, 9) is Obsolete.
        /// </summary>
        internal bool Observe(long owner, ushort revision)
        {
            if (owner == Target && revision == Revision + 1) { Phase = HandoffPhase.Complete; return true; }
            if ((owner == Source && revision == Revision) || (owner == Target && revision == Revision) || (owner == Source && revision == Revision + 1)) return false;
            Phase = HandoffPhase.Obsolete;
            return true;
        }
        internal bool MatchesSource(long owner, ushort revision)
        {
            return owner == Source && revision == Revision;
        }
        internal void Prepared(bool ready, float now)
        {
            // Only acts during Prepare; late replies in other phases are ignored.
            if (Phase != HandoffPhase.Prepare) return;
            if (ready) Phase = HandoffPhase.Commit;
            Next = now + (ready ? 0f : 0.5f);
        }
        /// <summary>
        /// Blocking applies only from Commit and backs off 5 seconds; Wake returns a blocked
        /// attempt to Prepare, due at once.
        /// </summary>
        internal void Block(float now) { if (Phase == HandoffPhase.Commit) { Phase = HandoffPhase.Blocked; Next = now + 5f; } }
        internal void Wake(float now) { if (Phase == HandoffPhase.Blocked) { Phase = HandoffPhase.Prepare; Next = now; } }
    }
}
