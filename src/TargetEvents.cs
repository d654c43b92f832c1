/*
 * Intercepts every store to MonsterAI's target-creature field by rewriting the IL of each
 * MonsterAI method that assigns it, so target changes involving a Player can be reported. Install
 * checks the Unity main-thread context and the field, counts assignments per method, builds read
 * and write delegates, then patches each counted method with RewriteAssignments. Each rewritten
 * store calls AssignTarget, which writes the field and, when the old or new target is a Player,
 * has Schedule post one coalesced Dispatch per AI to the main thread. Reset bumps the epoch so
 * callbacks already posted are dropped.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using UnityEngine;
namespace TooManyLagsStandalone {
  internal static class TargetEvents {
    /// <summary>
    /// One Pending per AI, held weakly so tracking never keeps an AI alive; Reset replaces the
    /// table instead of clearing it.
    /// </summary>
    private static ConditionalWeakTable<BaseAI, Pending> pending =
      new ConditionalWeakTable<BaseAI, Pending>();
    /// <summary>
    /// Cached once so each Post reuses the same delegate instead of allocating one.
    /// </summary>
    private static readonly SendOrPostCallback dispatch = Dispatch;
    /// <summary>
    /// Per-method count of target stores found at Install; RewriteAssignments must rewrite exactly
    /// this many or the patch fails.
    /// </summary>
    private static readonly Dictionary<MethodBase, int> expected =
      new Dictionary<MethodBase, int>();
    private static FieldInfo targetField;
    private static System.Func<MonsterAI, Character> readTarget;
    private static System.Action<MonsterAI, Character> writeTarget;
    private static System.Func<BaseAI, bool> watched;
    private static System.Action<BaseAI> notify;
    private static System.Action<System.Exception> fail;
    private static SynchronizationContext context;
    /// <summary>
    /// Incremented by Reset; a Pending stamped with an older epoch is ignored in Dispatch.
    /// </summary>
    private static long epoch;
    internal static int PatchedMethods;
    internal static int ObservedWrites;
    internal static void Install(Harmony harmony,
        System.Func<BaseAI, bool> isWatched, System.Action<BaseAI> onChange,
        System.Action<System.Exception> onFailure) {
      if (harmony == null || isWatched == null || onChange == null ||
          onFailure == null) {
        throw new System.ArgumentNullException(
          "Native target-event installation input.");
      }
      // Install must run on the Unity main thread, because the captured context is where every
      // notification is posted.
      SynchronizationContext unityContext = SynchronizationContext.Current;
      if (unityContext == null ||
          unityContext.GetType().FullName != "UnityEngine.UnitySynchronizationContext") {
        throw new System.NotSupportedException(
          "Native target events require Unity's main-thread synchronization context.");
      }
      targetField = AccessTools.Field(typeof(MonsterAI),
        "m_targetCreature");
      if (targetField == null || targetField.IsStatic ||
          targetField.FieldType != typeof(Character)) {
        throw new System.NotSupportedException(
          "Native MonsterAI target field unavailable.");
      }
      expected.Clear();
      int total = 0;
      MethodInfo[] methods = typeof(MonsterAI).GetMethods(
        BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
        BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
      for (int i = 0; i < methods.Length; i++) {
        // Methods without a body (abstract or extern) and open generic methods cannot be patched
        // directly, so they are skipped.
        if (methods[i].GetMethodBody() == null ||
            methods[i].ContainsGenericParameters) {
          continue;
        }
        int count = CountAssignments(
          PatchProcessor.GetOriginalInstructions(methods[i]));
        if (count > 0) {
          expected.Add(methods[i], count);
          total += count;
        }
      }
      // If no method stores the field, there is nothing to observe, so installation fails
      // outright.
      if (total == 0) {
        throw new System.NotSupportedException(
          "Native MonsterAI target writes unavailable.");
      }
      readTarget = FieldReader.Create<MonsterAI, Character>(targetField);
      // skipVisibility is true so the emitted code may store to the non-public field; the result
      // is a plain setter for AssignTarget and Adopt.
      DynamicMethod method = new DynamicMethod("TooManyLagsAssignMonsterTarget",
        typeof(void), new[] { typeof(MonsterAI), typeof(Character) },
        typeof(TargetEvents).Module, true);
      ILGenerator il = method.GetILGenerator();
      il.Emit(OpCodes.Ldarg_0);
      il.Emit(OpCodes.Ldarg_1);
      il.Emit(OpCodes.Stfld, targetField);
      il.Emit(OpCodes.Ret);
      writeTarget = (System.Action<MonsterAI, Character>)
        method.CreateDelegate(typeof(System.Action<MonsterAI, Character>));
      watched = isWatched;
      notify = onChange;
      fail = onFailure;
      context = unityContext;
      // Invalidates anything queued by an earlier installation before any patch can produce new
      // events.
      Reset();
      PatchedMethods = 0;
      ObservedWrites = 0;
      HarmonyMethod transpiler = new HarmonyMethod(
        AccessTools.Method(typeof(TargetEvents), "RewriteAssignments"));
      foreach (KeyValuePair<MethodBase, int> pair in expected) {
        harmony.Patch(pair.Key, transpiler: transpiler);
        PatchedMethods++;
        ObservedWrites += pair.Value;
      }
    }
    private static bool IsAssignment(CodeInstruction code) {
      return code.opcode == OpCodes.Stfld &&
             Equals(code.operand as FieldInfo, targetField);
    }
    private static int CountAssignments(
        IEnumerable<CodeInstruction> instructions) {
      int count = 0;
      foreach (CodeInstruction instruction in instructions) {
        if (IsAssignment(instruction)) {
          count++;
        }
      }
      return count;
    }
    private static IEnumerable<CodeInstruction> RewriteAssignments(
        IEnumerable<CodeInstruction> instructions,
        MethodBase __originalMethod) {
      List<CodeInstruction> list = new List<CodeInstruction>();
      int rewritten = 0;
      MethodInfo helper = AccessTools.Method(typeof(TargetEvents),
        "AssignTarget");
      foreach (CodeInstruction instruction in instructions) {
        if (IsAssignment(instruction)) {
          // The original stfld had the AI and the new value on the stack; a static call to
          // AssignTarget(ai, value) consumes the same two values and returns void, so editing the
          // instruction in place keeps the stack balanced and keeps any labels on it.
          instruction.opcode = OpCodes.Call;
          instruction.operand = helper;
          rewritten++;
        }
        list.Add(instruction);
      }
      int count;
      // A count that differs from Install's, for example because the method was altered in
      // between, throws and so aborts this method's patch.
      if (!expected.TryGetValue(__originalMethod, out count) ||
          rewritten != count) {
        throw new System.NotSupportedException(
          "Monster target assignments changed while patching " +
          __originalMethod + ".");
      }
      return list;
    }
    private static void AssignTarget(MonsterAI ai, Character value) {
      // The previous value is read first so the change can be compared after the write.
      Character old = readTarget(ai);
      writeTarget(ai, value);
      if (ReferenceEquals(old, value)) {
        return;
      }
      // Retargeting between two non-player characters, or from null to a creature, is written but
      // never reported.
      if (!(old is Player) && !(value is Player)) {
        return;
      }
      Schedule(ai);
    }
    internal static void Schedule(BaseAI ai) {
      try {
        // Everything here runs inside patched game code, so all exceptions go to Fail instead of
        // escaping into MonsterAI.
        if (ReferenceEquals(ai, null) || context == null || watched == null ||
            !watched(ai)) {
          return;
        }
        Pending state = pending.GetOrCreateValue(ai);
        // Coalescing: further changes before the dispatch runs add nothing, since the handler sees
        // the AI's current state.
        if (state.Queued) {
          return;
        }
        state.Ai = ai;
        state.Epoch = epoch;
        state.Queued = true;
        try {
          context.Post(dispatch, state);
        } catch {
          // Clearing the flag lets a later change retry after Post throws.
          state.Queued = false;
          throw;
        }
      } catch (System.Exception error) {
        Fail(error);
      }
    }
    private static void Dispatch(object state) {
      Pending pending = (Pending)state;
      // A stale epoch means Reset ran after posting; the state belongs to a discarded table, so it
      // is simply dropped.
      if (pending.Epoch != epoch) {
        return;
      }
      // Cleared before notifying so a change made during the handler can queue another dispatch.
      pending.Queued = false;
      try {
        if (watched != null && watched(pending.Ai) && notify != null) {
          notify(pending.Ai);
        }
      } catch (System.Exception error) {
        Fail(error);
      }
    }
    /// <summary>
    /// Exceptions from the failure handler itself are swallowed so reporting can never throw.
    /// </summary>
    private static void Fail(System.Exception error) {
      try {
        if (fail != null) {
          fail(error);
        }
      } catch {
      }
    }
    internal static Character Read(MonsterAI ai) {
      return readTarget(ai);
    }
    /// <summary>
    /// Writes directly through the setter, so no notification is scheduled.
    /// </summary>
    internal static void Adopt(MonsterAI ai, Character target) {
      writeTarget(ai, target);
    }
    internal static void Reset() {
      epoch++;
      pending = new ConditionalWeakTable<BaseAI, Pending>();
    }
    private sealed class Pending {
      internal BaseAI Ai;
      internal long Epoch;
      internal bool Queued;
    }
  }
}
