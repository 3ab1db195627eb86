// Stand-in for the Code Contracts runtime checks: the Code Contracts rewriter (CCRewrite) is not
// served, and without it the BCL's Contract.Requires<TException> ends the process. This internal
// class is compiled into each project that calls it: a failed Requires<TException> throws
// TException, the other members keep the BCL's [Conditional("CONTRACTS_FULL")] no-ops.
using System.Diagnostics;

namespace System.Diagnostics.Contracts
{
    internal static class Contract
    {
        public static void Requires<TException>(bool condition) where TException : Exception
        {
            if (!condition) throw Create<TException>(null);
        }

        public static void Requires<TException>(bool condition, string userMessage) where TException : Exception
        {
            if (!condition) throw Create<TException>(userMessage);
        }

        [Conditional("CONTRACTS_FULL")]
        public static void Requires(bool condition) { }

        [Conditional("CONTRACTS_FULL")]
        public static void Requires(bool condition, string userMessage) { }

        [Conditional("CONTRACTS_FULL")]
        public static void Ensures(bool condition) { }

        [Conditional("CONTRACTS_FULL")]
        public static void Ensures(bool condition, string userMessage) { }

        [Conditional("CONTRACTS_FULL")]
        public static void Invariant(bool condition) { }

        [Conditional("CONTRACTS_FULL")]
        public static void Invariant(bool condition, string userMessage) { }

        [Conditional("CONTRACTS_FULL")]
        public static void Assume(bool condition) { }

        [Conditional("CONTRACTS_FULL")]
        public static void Assume(bool condition, string userMessage) { }

        [Conditional("CONTRACTS_FULL")]
        public static void Assert(bool condition) { }

        [Conditional("CONTRACTS_FULL")]
        public static void Assert(bool condition, string userMessage) { }

        public static T Result<T>() => default(T);

        static Exception Create<TException>(string message) where TException : Exception
        {
            string text = message ?? "Precondition failed.";
            // These two take the parameter name first and the message second.
            if (typeof(TException) == typeof(ArgumentNullException) || typeof(TException) == typeof(ArgumentOutOfRangeException))
                return (Exception) Activator.CreateInstance(typeof(TException), null, text);
            try
            {
                return (Exception) Activator.CreateInstance(typeof(TException), text);
            }
            catch (MissingMethodException)
            {
                return (Exception) Activator.CreateInstance(typeof(TException));
            }
        }
    }
}
