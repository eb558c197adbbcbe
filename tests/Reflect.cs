/*
 * Calls methods and reads or writes fields by name on the controls and the wizard, private ones
 * included. The assembly attribute runs the tests one at a time because they share forms, the
 * clipboard and the registry.
 */
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Reaches the handlers and fields that the controls and the wizard keep to themselves.
    /// </summary>
    internal static class Reflect
    {
        private const BindingFlags All = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, All).Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // The handler's own exception is rethrown, so tests can catch it by its type.
                throw e.InnerException;
            }
        }

        public static object Get(object target, string field)
        {
            return target.GetType().GetField(field, All).GetValue(target);
        }

        public static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, All).SetValue(target, value);
        }
    }
}
