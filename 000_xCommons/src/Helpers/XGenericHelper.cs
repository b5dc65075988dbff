/*
 * Invokes a public static generic method by name when the generic arguments are known only at run
 * time, picking the overload from the runtime types of the arguments.
 */
using System;
using System.Linq;
using System.Reflection;

namespace xCommons.Helpers
{
    public static class XGenericHelper
    {
        /// <summary>
        /// Shorthand for a method with one generic parameter.
        /// </summary>
        public static object InvokeGenericMethod(Type type, string methodName, Type genericArgument, object[] args) =>
            InvokeGenericMethod(type, methodName, new[] { genericArgument }, args);

        /// <summary>
        /// Calls the public static generic method of that name whose parameters accept the runtime
        /// types of args, among overloads of the same name and generic arity.
        /// </summary>
        public static object InvokeGenericMethod(Type type, string methodName, Type[] genericArguments, object[] args)
        {
            // A null argument array means a call without arguments.
            args ??= new object[0];
            // Overloads whose constraints reject the generic arguments are dropped; a null
            // argument matches only reference or nullable parameters. The first match in
            // reflection order wins, and no match throws MissingMethodException.
            var method = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == methodName && m.IsGenericMethodDefinition
                            && m.GetGenericArguments().Length == genericArguments.Length
                            && m.GetParameters().Length == args.Length)
                .Select(m => { try { return m.MakeGenericMethod(genericArguments); } catch (ArgumentException) { return null; } })
                .FirstOrDefault(m => m != null && m.GetParameters().Zip(args).All(p => p.Second == null
                    ? !p.First.ParameterType.IsValueType || Nullable.GetUnderlyingType(p.First.ParameterType) != null
                    : p.First.ParameterType.IsInstanceOfType(p.Second)));
            if (method == null)
            {
                throw new MissingMethodException(type.FullName, methodName);
            }
            return method.Invoke(null, args);
        }
    }
}
