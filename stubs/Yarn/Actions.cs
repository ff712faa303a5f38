// Stand-in for Yarn Spinner for Unity's command registration: the generated ActionRegistration adds itself
// through Actions at boot, and each DialogueRunner registers those commands in its Awake.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Yarn
{
    public class Value
    {
    }
}

namespace Yarn.Unity
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class YarnCommandAttribute : Attribute
    {
        public YarnCommandAttribute(string name)
        {
        }
    }

    public enum RegistrationType
    {
        Runtime
    }

    public interface IActionRegistration
    {
        void AddCommandHandler(string commandName, Delegate handler);

        /// <summary>
        /// An instance method takes the name of the GameObject that holds its script as its first argument.
        /// </summary>
        void AddCommandHandler(string commandName, MethodInfo methodInfo);
    }

    public static class ActionRegistrationExtensions
    {
        public static void AddCommandHandler<T1>(this IActionRegistration registration, string commandName, Action<T1> handler)
        {
            registration.AddCommandHandler(commandName, (Delegate)handler);
        }

        public static void AddCommandHandler<T1>(this IActionRegistration registration, string commandName, Func<T1, IEnumerator> handler)
        {
            registration.AddCommandHandler(commandName, (Delegate)handler);
        }

        public static void AddCommandHandler<T1, T2>(this IActionRegistration registration, string commandName, Action<T1, T2> handler)
        {
            registration.AddCommandHandler(commandName, (Delegate)handler);
        }
    }

    public static class Actions
    {
        internal static readonly List<Action<IActionRegistration, RegistrationType>> registrations = new List<Action<IActionRegistration, RegistrationType>>();

        public static void AddRegistrationMethod(Action<IActionRegistration, RegistrationType> registerActions)
        {
            registrations.Add(registerActions);
        }
    }
}
