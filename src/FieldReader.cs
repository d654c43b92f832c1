/*
 * Builds a compiled delegate that reads one instance field of a reference type. Create rejects
 * static fields, value-type sources or declaring types, and fields whose type is not assignable to
 * TValue. The emitted method loads the argument, casts it to the declaring type when TSource
 * differs, then loads the field.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace TooManyLagsStandalone
{
    // Performs a typed instance field load (visibility bypass) with no per-frame reflection overhead.
    internal static class FieldReader
    {
        internal static Func<TSource, TValue> Create<TSource, TValue>(FieldInfo field)
        {
            if (field == null || field.IsStatic ||
                !typeof(TValue).IsAssignableFrom(field.FieldType) ||
                typeof(TSource).IsValueType || field.DeclaringType.IsValueType)
                throw new NotSupportedException("Unsupported read-only field getter.");
            DynamicMethod method = new DynamicMethod(
                "TooManyLagsRead_" + field.Name, typeof(TValue),
                new Type[] { typeof(TSource) }, typeof(FieldReader).Module, true);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            if (typeof(TSource) != field.DeclaringType) il.Emit(OpCodes.Castclass, field.DeclaringType);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ret);
            return (Func<TSource, TValue>)method.CreateDelegate(typeof(Func<TSource, TValue>));
        }
    }
}
