using System.Runtime.CompilerServices;

namespace Shared.Extensions {
    /// <summary>
    /// String helpers
    /// </summary>
    public static class StringExtensions {
        /// <summary>
        /// Log line naming the component and the member that logs
        /// </summary>
        /// <param name="name">Component name</param>
        /// <param name="message">Message to log</param>
        /// <param name="caller">Calling member, filled in by the compiler</param>
        public static string CreateCallerLog(this string name, string message, [CallerMemberName] string caller = "") {
            return $"{name} [{caller}] {message}";
        }
    }
}
