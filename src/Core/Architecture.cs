/*
 * Holds one constant tag string for the log and nothing else.
 */
namespace DrainTarPit.Core
{
    /// Architecture audit tag — distinguishes architecture-refactor builds in the log from
    /// functional-change builds.
    internal static class Architecture
    {
        internal static readonly string Tag = "DrainTarPit-KYDL-SPEC-V1";
    }
}
