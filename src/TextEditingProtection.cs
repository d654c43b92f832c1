/*
 * Coordinates editing of Sign and TeleportWorld text between a client and the server so the editor
 * holds ownership of the object's data before the native text box opens. On the client, Request
 * suppresses the native RequestText, records a local Entry and sends Begin; Poll later opens the
 * box once a Grant arrives and the local data is owned at the granted revision, while a Native
 * reply opens it at once. On the server, Begin checks the editor's character and registers a
 * preparing Entry; Poll grants it once ownership reaches the editor. Bind publishes hooks only
 * while entries exist, and movement, data changes, removals, disconnects and deadlines end entries
 * with End or Reject.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
namespace TooManyLagsStandalone {
  internal static class TextEditingProtection {
    /// <summary>
    /// Sent as an int in each packet, so these numeric values must stay the same on both sides.
    /// </summary>
    private enum Action : int {
      Begin = 0,
      Grant = 1,
      End = 2,
      Reject = 3,
      Native = 4
    }
    /// <summary>
    /// One type serves both roles: server entries use Character, Peer and the grant fields, while
    /// client entries use Input, Player, Receiver, Topic and Limit.
    /// </summary>
    private sealed class Entry {
      internal ZDO Data;
      internal ZDO Character;
      internal long Editor;
      /// <summary>
      /// Positive per-session sequence number; replies and End messages are matched on it.
      /// </summary>
      internal long Token;
      internal ZNetPeer Peer;
      internal Vector3 Anchor;
      internal float Deadline;
      internal bool Granted;
      /// <summary>
      /// Data's OwnerRevision at grant time; a later mismatch means ownership moved since the
      /// grant.
      /// </summary>
      internal ushort Revision;
      internal TextInput Input;
      internal Player Player;
      internal TextReceiver Receiver;
      internal string Topic;
      internal int Limit;
    }
    private static readonly Dictionary<ZDOID, Entry> server =
      new Dictionary<ZDOID, Entry>();
    /// <summary>
    /// Entries per editor session; Begin keeps every entry in one list on the same peer and
    /// character.
    /// </summary>
    private static readonly Dictionary<long, List<Entry>> editors =
      new Dictionary<long, List<Entry>>();
    /// <summary>
    /// Maps an editor's character ZDO to the editor so changes or removal of that character can
    /// find the entries.
    /// </summary>
    private static readonly Dictionary<ZDOID, long> characters =
      new Dictionary<ZDOID, long>();
    /// <summary>
    /// Highest token seen per remote peer (hostToken holds the host's own); Begin with a token not
    /// above it is ignored.
    /// </summary>
    private static readonly Dictionary<ZNetPeer, long> tokens =
      new Dictionary<ZNetPeer, long>();
    private static readonly Dictionary<ZDOID, Entry> local =
      new Dictionary<ZDOID, Entry>();
    private static readonly HashSet<Entry> preparing = new HashSet<Entry>();
    /// <summary>
    /// Snapshot buffer reused for iteration, because RemoveServer and Release modify the
    /// collections being walked.
    /// </summary>
    private static readonly List<Entry> scratch = new List<Entry>();
    private static readonly FieldInfo queued = AccessTools.Field(
      typeof(TextInput), "m_queuedSign");
    private static long hostToken;
    /// <summary>
    /// The single local entry still waiting for its text box to open.
    /// </summary>
    private static Entry opening;
    /// <summary>
    /// True only while Open calls RequestText, so the prefix lets that call run natively.
    /// </summary>
    private static bool bypass;
    private static long sequence;
    /// <summary>
    /// Next unscaled time Poll may do work; Poll runs at most every 0.05 seconds.
    /// </summary>
    private static float next;
    private static Vector3 lastPoint;
    private static Player sampledPlayer;
    private static bool sampled;
    /// <summary>
    /// Both RemoveLocal's hiding of the box and the whole protocol depend on TextInput's
    /// queued-sign field existing with this type.
    /// </summary>
    internal static bool Supported {
      get { return queued != null && queued.FieldType == typeof(TextReceiver); }
    }
    internal static bool HasWork {
      get { return preparing.Count > 0 || local.Count > 0; }
    }
    internal static bool Tracks(ZDO data) {
      return data != null && ((server.Count > 0 && (server.ContainsKey(data.m_uid) ||
        characters.ContainsKey(data.m_uid))) || (local.Count > 0 &&
        local.ContainsKey(data.m_uid)));
    }
    /// <summary>
    /// A remote editor must still map to the same peer object; a host-side entry with no peer
    /// counts only for this session's own id.
    /// </summary>
    private static bool Present(Entry entry) {
      if (Plugin.Network == null || !Plugin.Network.TextCapable(entry.Editor)) {
        return false;
      }
      if (entry.Peer != null) {
        return ReferenceEquals(ZNet.instance.GetPeer(entry.Editor),
          entry.Peer);
      }
      return entry.Editor == ZDOMan.GetSessionID();
    }
    private static void Send(long uid, Action action, ZDOID id, long token,
        ushort revision = 0) {
      if (Plugin.Network == null) {
        return;
      }
      Plugin.Network.Send(uid, Message.TextEdit, delegate(ZPackage p) {
        p.Write((int)action);
        p.Write(id);
        p.Write(token);
        p.Write(revision);
      });
    }
    /// <summary>
    /// Used as the Harmony prefix result: true runs the native RequestText, false suppresses it.
    /// Anything unsupported falls through to native behaviour.
    /// </summary>
    internal static bool Request(TextInput input, TextReceiver receiver,
        string topic, int limit, bool runOriginal) {
      if (!runOriginal) {
        return false;
      }
      if (bypass || !Supported || !Plugin.HooksActive || !ZNet.instance ||
          !Player.m_localPlayer || ZDOMan.instance == null) {
        return true;
      }
      Component component = receiver as Component;
      Type type;
      if (!component || ((type = component.GetType()) != typeof(Sign) &&
          type != typeof(TeleportWorld))) {
        return true;
      }
      // On a host this is its own session id; on a client it is the server peer's id, or 0 when
      // there is none.
      long serverUid = ZNet.instance.IsServer() ? ZDOMan.GetSessionID()
        : ZNet.instance.GetServerPeer() != null ?
          ZNet.instance.GetServerPeer().m_uid : 0L;
      if (Plugin.Network == null || !Plugin.Network.TextCapable(serverUid)) {
        return true;
      }
      ZNetView view = component.GetComponent<ZNetView>();
      // Returning false here simply drops the request, since there is no valid network object to
      // protect.
      if (!view || !view.IsValid() || !view.gameObject.activeInHierarchy) {
        return false;
      }
      ZDO data = view.GetZDO();
      Entry tracked;
      // A repeated request for an object already tracked opens natively only once granted and
      // still owned at the granted revision.
      if (local.TryGetValue(data.m_uid, out tracked)) {
        return tracked.Granted && ReferenceEquals(tracked.Data, data) &&
               data.IsOwner() && data.OwnerRevision == tracked.Revision;
      }
      // At most one edit may be opening at a time, and at most 64 local entries may exist.
      if (opening != null || local.Count >= 64) {
        Notice("Another text edit is still being prepared.");
        return false;
      }
      // The player's position becomes the anchor; Poll releases the entry after 8 seconds or any
      // movement beyond 0.1 units.
      Entry entry = new Entry {
        Data = data,
        Editor = ZDOMan.GetSessionID(),
        Token = ++sequence,
        Peer = ZNet.instance.IsServer() ? null : ZNet.instance.GetServerPeer(),
        Anchor = Player.m_localPlayer.transform.position,
        Deadline = Time.unscaledTime + 8f,
        Input = input,
        Player = Player.m_localPlayer,
        Receiver = receiver,
        Topic = topic,
        Limit = limit
      };
      local.Add(data.m_uid, entry);
      opening = entry;
      // Forces the next Poll to re-check position even if the player has not moved.
      sampled = false;
      Bind();
      try {
        Send(serverUid, Action.Begin, data.m_uid, entry.Token, 0);
        Plugin.Network.FlushAll();
      } catch {
        // If sending fails, the entry is dropped so the object is not left blocked.
        RemoveLocal(entry);
        Notice("Text editing could not be prepared. Please try again.");
      }
      // The native box stays closed until the server answers.
      return false;
    }
    internal static void Receive(ZNetPeer peer, long sender, ZPackage packet) {
      // A valid packet holds one int, a ZDOID, a long and a ushort, so anything over 64 bytes is
      // rejected before reading.
      if (!Plugin.HooksActive || !ZNet.instance || ZDOMan.instance == null ||
          packet == null || packet.Size() > 64 || Plugin.Network == null ||
          !Plugin.Network.TextCapable(sender)) {
        return;
      }
      bool host = ZNet.instance.IsServer();
      // True when the host handles a message it sent itself; this local variable shadows the
      // field, which is why the dictionary is named in full below.
      bool local = host && peer == null && sender == ZDOMan.GetSessionID();
      if (host && !local && (peer == null ||
          !ReferenceEquals(ZNet.instance.GetPeer(sender), peer))) {
        return;
      }
      if (!host && (peer == null || !peer.m_server ||
          !ReferenceEquals(ZNet.instance.GetServerPeer(), peer))) {
        return;
      }
      try {
        Action action = (Action)packet.ReadInt();
        ZDOID id = packet.ReadZDOID();
        long token = packet.ReadLong();
        ushort revision = packet.ReadUShort();
        // Packets with trailing bytes, a none id or a non-positive token are dropped.
        if (id.IsNone() || token <= 0 || packet.GetPos() != packet.Size()) {
          return;
        }
        if (host && (action == Action.Begin || action == Action.End)) {
          long old = hostToken;
          if (peer != null) {
            tokens.TryGetValue(peer, out old);
          }
          // End raises the stored token, so a delayed Begin arriving later is ignored: End 5
          // stores 5, and Begin 5 then fails 5 > 5.
          if (action == Action.End) {
            if (peer == null) {
              hostToken = Math.Max(old, token);
            } else {
              tokens[peer] = Math.Max(old, token);
            }
            Entry stopped;
            if (server.TryGetValue(id, out stopped) &&
                stopped.Editor == sender &&
                ReferenceEquals(stopped.Peer, peer) && stopped.Token == token) {
              RemoveServer(stopped, false);
            }
          } else if (token > old) {
            if (peer == null) {
              hostToken = token;
            } else {
              tokens[peer] = token;
            }
            Begin(peer, sender, id, token);
          }
          return;
        }
        // Grant, Reject and Native are client replies; on a host they are accepted only from
        // itself.
        if (host && !local) {
          return;
        }
        Entry entry;
        if (!TextEditingProtection.local.TryGetValue(id, out entry) ||
            !ReferenceEquals(entry.Peer, peer) || entry.Token != token) {
          return;
        }
        if (action == Action.Grant) {
          entry.Granted = true;
          entry.Revision = revision;
        } else if (action == Action.Reject) {
          RemoveLocal(entry);
          Notice("Text editing was cancelled or the object is busy. Please try again.");
        } else if (action == Action.Native &&
                   ReferenceEquals(opening, entry)) {
          RemoveLocal(entry);
          Open(entry);
        }
      } catch (Exception error) {
        Plugin.Warn("Ignored invalid text-edit packet: " +
          error.GetBaseException().Message);
      }
    }
    /// <summary>
    /// Server side of Begin: validates, then either rejects, answers Native, or registers a
    /// preparing entry.
    /// </summary>
    private static void Begin(ZNetPeer peer, long editor, ZDOID id, long token) {
      ZDO data = ZDOMan.instance.GetZDO(id);
      ZDO character = null;
      if (peer != null && !peer.m_characterID.IsNone()) {
        character = ZDOMan.instance.GetZDO(peer.m_characterID);
      } else if (peer == null && Player.m_localPlayer) {
        ZNetView view = Player.m_localPlayer.GetComponent<ZNetView>();
        if (view && view.IsValid()) {
          character = view.GetZDO();
        }
      }
      List<Entry> active;
      int activeCount = editors.TryGetValue(editor, out active) ?
        active.Count : 0;
      // Rejects missing data, a character not owned by the editor, a dead character, non-finite
      // positions, or a distance above 10 units (squared 100).
      if (data == null || !data.IsValid() || character == null ||
          !character.IsValid() || character.GetOwner() != editor ||
          character.GetFloat(ZDOVars.s_health, 1f) <= 0f ||
          !AuthorityController.Finite(character.GetPosition()) ||
          !AuthorityController.Finite(data.GetPosition()) ||
          (character.GetPosition() - data.GetPosition()).sqrMagnitude > 100f) {
        Send(editor, Action.Reject, id, token);
        return;
      }
      // A new peer or character for this editor (for example after reconnecting) drops the old
      // entries; only those on the same peer are told.
      if (active != null && active.Count > 0 &&
          (!ReferenceEquals(active[0].Peer, peer) ||
           !ReferenceEquals(active[0].Character, character))) {
        for (int i = active.Count - 1; i >= 0; i--) {
          RemoveServer(active[i], ReferenceEquals(active[i].Peer, peer));
        }
        active = null;
        activeCount = 0;
      }
      // One edit per object, at most 768 server entries and 64 per editor.
      if (server.ContainsKey(id) || server.Count >= 768 || activeCount >= 64) {
        Send(editor, Action.Reject, id, token);
        return;
      }
      // When the controller does not manage this object or its owner lacks text support, the
      // client opens natively.
      if (Plugin.Controller == null || !Plugin.Controller.Active ||
          !Plugin.Controller.ManagesText(data) ||
          !Plugin.Network.TextCapable(data.GetOwner())) {
        Send(editor, Action.Native, id, token);
        return;
      }
      Entry entry = new Entry {
        Data = data,
        Character = character,
        Editor = editor,
        Peer = peer,
        Token = token,
        Anchor = character.GetPosition(),
        Deadline = Time.unscaledTime + 8f
      };
      server.Add(id, entry);
      preparing.Add(entry);
      if (active == null) {
        active = new List<Entry>();
        editors.Add(editor, active);
        // Set only with a new list, because every entry in the list shares this character.
        characters[character.m_uid] = editor;
      }
      active.Add(entry);
      Bind();
      // If preparation cannot start, the entry is removed and the editor gets Reject.
      if (!Plugin.Controller.PrepareTextEdit(data)) {
        RemoveServer(entry, true);
      }
    }
    internal static void Poll() {
      if (!HasWork || !ZNet.instance) {
        return;
      }
      float now = Time.unscaledTime;
      if (now < next) {
        return;
      }
      next = now + 0.05f;
      // A preparing entry is granted once the editor owns the data and no handoff for it is
      // pending or committing; the revision recorded here is sent with the Grant.
      if (ZNet.instance.IsServer() && preparing.Count > 0) {
        scratch.Clear();
        foreach (Entry entry in preparing) {
          scratch.Add(entry);
        }
        foreach (Entry entry in scratch) {
          if (!preparing.Contains(entry)) {
            continue;
          }
          // Timed-out, invalid or orphaned entries are rejected.
          if (now >= entry.Deadline || !entry.Data.IsValid() ||
              !Present(entry) || Plugin.Controller == null) {
            RemoveServer(entry, true);
          } else if (entry.Data.GetOwner() == entry.Editor &&
                     !Plugin.Controller.Handoffs.Pending(entry.Data.m_uid) &&
                     !Plugin.Controller.Handoffs.Committing(entry.Data.m_uid)) {
            entry.Granted = true;
            entry.Revision = entry.Data.OwnerRevision;
            preparing.Remove(entry);
            Bind();
            Plugin.Controller.EndTextEdit(entry.Data);
            if (entry.Peer != null) {
              // Only remote editors need the data pushed to them; a host-side editor already holds
              // it.
              ZDOMan.instance.ForceSendZDO(entry.Editor, entry.Data.m_uid);
            }
            Send(entry.Editor, Action.Grant, entry.Data.m_uid, entry.Token,
              entry.Revision);
          }
        }
        scratch.Clear();
      }
      if (local.Count == 0) {
        return;
      }
      if (!Player.m_localPlayer) {
        // Without a local player, every local edit ends and the server is told.
        ClearLocal(true);
        return;
      }
      Vector3 position = Player.m_localPlayer.transform.position;
      bool dead = Player.m_localPlayer.IsDead();
      // An idle check is skipped when nothing is opening and the same living player has not moved
      // at all since the last sample.
      if (opening == null && sampled &&
          ReferenceEquals(sampledPlayer, Player.m_localPlayer) &&
          !dead && (position - lastPoint).sqrMagnitude == 0f) {
        return;
      }
      lastPoint = position;
      sampledPlayer = Player.m_localPlayer;
      sampled = true;
      scratch.Clear();
      foreach (Entry entry in local.Values) {
        scratch.Add(entry);
      }
      foreach (Entry entry in scratch) {
        if (!local.ContainsKey(entry.Data.m_uid)) {
          continue;
        }
        // Any move beyond 0.1 units from the anchor (squared 0.01), death, a player change or
        // invalid data ends the edit.
        if (!entry.Data.IsValid() ||
            !ReferenceEquals(entry.Player, Player.m_localPlayer) ||
            dead || !AuthorityController.Finite(position) ||
            (position - entry.Anchor).sqrMagnitude > 0.01f) {
          Release(entry);
          continue;
        }
        if (!ReferenceEquals(entry, opening)) {
          continue;
        }
        if (now >= entry.Deadline) {
          Release(entry);
          Notice("Text editing timed out. Please try again.");
        } else if (entry.Granted && entry.Data.IsOwner() &&
                   entry.Data.OwnerRevision == entry.Revision) {
          // Cleared before opening; the entry stays in local while the box is shown, so Busy and
          // Observed keep protecting the object.
          opening = null;
          if (!Open(entry)) {
            Release(entry);
          }
        }
      }
      scratch.Clear();
    }
    private static bool Open(Entry entry) {
      Component component = entry.Receiver as Component;
      ZNetView view = component ? component.GetComponent<ZNetView>() : null;
      // Rechecks that the receiver, input and view still exist, still refer to the granted data,
      // and that the ward allows access at the object's position.
      if (!component || !entry.Input || !view || !view.IsValid() ||
          !ReferenceEquals(view.GetZDO(), entry.Data) ||
          !view.gameObject.activeInHierarchy ||
          !PrivateArea.CheckAccess(component.transform.position)) {
        return false;
      }
      try {
        bypass = true;
        entry.Input.RequestText(entry.Receiver, entry.Topic, entry.Limit);
        return true;
      } finally {
        bypass = false;
      }
    }
    /// <summary>
    /// Returns the editor's id only for ungranted server entries on this exact data; otherwise 0.
    /// </summary>
    private static long Target(ZDO data) {
      Entry entry;
      return data == null || !server.TryGetValue(data.m_uid, out entry) ||
             !ReferenceEquals(entry.Data, data) || entry.Granted ? 0L :
             entry.Editor;
    }
    /// <summary>
    /// True only for granted server entries on this exact data.
    /// </summary>
    private static bool Locked(ZDO data) {
      Entry entry;
      return data != null && server.TryGetValue(data.m_uid, out entry) &&
             ReferenceEquals(entry.Data, data) && entry.Granted;
    }
    private static bool Busy(ZDO data) {
      Entry entry;
      return data != null && local.TryGetValue(data.m_uid, out entry) &&
             ReferenceEquals(entry.Data, data);
    }
    /// <summary>
    /// Each hook is null when no entry needs it. Locked is null when every server entry is still
    /// preparing, since only granted entries lock.
    /// </summary>
    private static void Bind() {
      AuthorityController.TextEditTarget = preparing.Count == 0 ?
        (System.Func<ZDO, long>)null : Target;
      AuthorityController.TextEditLocked = server.Count == preparing.Count ?
        (System.Func<ZDO, bool>)null : Locked;
      AuthorityController.TextEditMovement = server.Count == 0 ?
        (System.Action<long, ZDO, Vector3>)null : Moved;
      LocalAgent.TextEditBusy = local.Count == 0 ?
        (System.Func<ZDO, bool>)null : Busy;
      NativeEvents.TextChanged = server.Count + local.Count == 0 ?
        (System.Action<ZDO>)null : Observed;
      NativeEvents.TextImport =
        server.Count + local.Count == 0 ? (System.Func<ZDO, bool>)null : Tracks;
    }
    /// <summary>
    /// Rejects each of the editor's entries when its character changed, lost the editor's
    /// ownership, moved more than 0.1 units from the anchor, died, or has a non-finite position.
    /// </summary>
    private static void Moved(long uid, ZDO character, Vector3 point) {
      List<Entry> active;
      if (!editors.TryGetValue(uid, out active)) {
        return;
      }
      for (int i = active.Count - 1; i >= 0; i--) {
        Entry entry = active[i];
        if (!ReferenceEquals(entry.Character, character) ||
            character.GetOwner() != uid || !AuthorityController.Finite(point) ||
            (point - entry.Anchor).sqrMagnitude > 0.01f ||
            character.GetFloat(ZDOVars.s_health, 1f) <= 0f) {
          RemoveServer(entry, true);
        }
      }
    }
    /// <summary>
    /// For each changed ZDO: a tracked character is re-checked as movement; granted server data
    /// whose owner or revision changed is rejected; granted local data this client no longer owns
    /// at the granted revision is released, except the edit still opening, which Poll handles.
    /// </summary>
    internal static void Observed(ZDO data) {
      if (data == null) {
        return;
      }
      Entry entry;
      long editor;
      if (characters.Count > 0 &&
          characters.TryGetValue(data.m_uid, out editor)) {
        Moved(editor, data, data.GetPosition());
      }
      if (server.Count > 0 && server.TryGetValue(data.m_uid, out entry) &&
          ReferenceEquals(entry.Data, data) && entry.Granted &&
          (data.GetOwner() != entry.Editor ||
           data.OwnerRevision != entry.Revision)) {
        RemoveServer(entry, true);
      }
      if (local.Count > 0 && local.TryGetValue(data.m_uid, out entry) &&
          ReferenceEquals(entry.Data, data) && entry.Granted &&
          !ReferenceEquals(entry, opening) &&
          (!data.IsOwner() || data.OwnerRevision != entry.Revision)) {
        Release(entry);
      }
    }
    /// <summary>
    /// Removing the editor's character ends all of its entries; removing the edited data ends that
    /// entry on either side.
    /// </summary>
    internal static void Removed(ZDO data) {
      if (data == null) {
        return;
      }
      Entry entry;
      long editor;
      List<Entry> active;
      if (characters.Count > 0 &&
          characters.TryGetValue(data.m_uid, out editor) &&
          editors.TryGetValue(editor, out active)) {
        for (int i = active.Count - 1; i >= 0; i--) {
          if (ReferenceEquals(active[i].Character, data)) {
            RemoveServer(active[i], true);
          }
        }
      }
      if (server.Count > 0 && server.TryGetValue(data.m_uid, out entry) &&
          ReferenceEquals(entry.Data, data)) {
        RemoveServer(entry, true);
      }
      if (local.Count > 0 && local.TryGetValue(data.m_uid, out entry) &&
          ReferenceEquals(entry.Data, data)) {
        Release(entry);
      }
    }
    /// <summary>
    /// Entries of a disconnected peer are dropped without Reject, since it cannot receive it;
    /// losing the server drops every local entry without sending End.
    /// </summary>
    internal static void Disconnected(ZNetPeer peer) {
      if (peer == null) {
        return;
      }
      tokens.Remove(peer);
      List<Entry> active;
      if (editors.TryGetValue(peer.m_uid, out active)) {
        for (int i = active.Count - 1; i >= 0; i--) {
          if (ReferenceEquals(active[i].Peer, peer)) {
            RemoveServer(active[i], false);
          }
        }
      }
      if (peer.m_server) {
        List<Entry> lost = new List<Entry>();
        foreach (Entry entry in local.Values) {
          if (ReferenceEquals(entry.Peer, peer)) {
            lost.Add(entry);
          }
        }
        foreach (Entry entry in lost) {
          RemoveLocal(entry);
        }
      }
    }
    private static void RemoveServer(Entry entry, bool notify) {
      // Returns early when the entry is already gone, so repeated removal has no effect.
      if (!server.Remove(entry.Data.m_uid)) {
        return;
      }
      preparing.Remove(entry);
      List<Entry> active;
      if (editors.TryGetValue(entry.Editor, out active)) {
        active.Remove(entry);
        if (active.Count == 0) {
          editors.Remove(entry.Editor);
          // The character mapping is dropped only when the editor has no entries left, since all
          // entries share that character.
          characters.Remove(entry.Character.m_uid);
        }
      }
      Bind();
      if (Plugin.Controller != null) {
        Plugin.Controller.EndTextEdit(entry.Data);
      }
      // Reject is sent only when asked and the editor is still reachable.
      if (notify && Present(entry)) {
        Send(entry.Editor, Action.Reject, entry.Data.m_uid, entry.Token);
      }
    }
    private static void Release(Entry entry) {
      // End goes to this session on a host, otherwise to the entry's server peer.
      long serverUid = ZNet.instance && ZNet.instance.IsServer() ?
        ZDOMan.GetSessionID() : entry.Peer != null ? entry.Peer.m_uid : 0L;
      Send(serverUid, Action.End, entry.Data.m_uid, entry.Token);
      RemoveLocal(entry);
      if (Plugin.Network != null) {
        Plugin.Network.FlushAll();
      }
    }
    private static void RemoveLocal(Entry entry) {
      local.Remove(entry.Data.m_uid);
      if (ReferenceEquals(opening, entry)) {
        opening = null;
      }
      // If the text box is still queued for this receiver, it is cleared and hidden so no edit
      // goes on after the entry ends.
      if (entry.Input && ReferenceEquals(queued.GetValue(entry.Input),
          entry.Receiver)) {
        queued.SetValue(entry.Input, null);
        entry.Input.Hide();
      }
      Bind();
    }
    private static void ClearLocal(bool notify) {
      // A copy is iterated because Release and RemoveLocal remove from local.
      List<Entry> entries = new List<Entry>(local.Values);
      foreach (Entry entry in entries) {
        if (notify) {
          Release(entry);
        } else {
          RemoveLocal(entry);
        }
      }
    }
    /// <summary>
    /// Local entries are dropped without sending End. The token sequence is not reset, so tokens
    /// stay increasing.
    /// </summary>
    internal static void Reset() {
      ClearLocal(false);
      server.Clear();
      editors.Clear();
      characters.Clear();
      tokens.Clear();
      preparing.Clear();
      scratch.Clear();
      opening = null;
      next = 0f;
      hostToken = 0;
      sampledPlayer = null;
      sampled = bypass = false;
      Bind();
    }
    private static void Notice(string text) {
      if (Player.m_localPlayer) {
        Player.m_localPlayer.Message(MessageHud.MessageType.Center,
          "TooManyLags: " + text, 0, null);
      }
    }
  }
  [HarmonyPatch(typeof(TextInput), "RequestText", new[] {
    typeof(TextReceiver), typeof(string), typeof(int) })]
  internal static class TextRequestPatch {
    // Runs last among prefixes and passes __runOriginal through, so when an earlier prefix already
    // cancelled RequestText, this one also returns false.
    [HarmonyPrefix]
    [HarmonyPriority(Priority.Last)]
    private static bool Prefix(TextInput __instance, TextReceiver __0,
        string __1, int __2, bool __runOriginal) {
      return TextEditingProtection.Request(__instance, __0, __1, __2,
        __runOriginal);
    }
  }
}
