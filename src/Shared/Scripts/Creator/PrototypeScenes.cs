/*
 * Names the gameplay scenes; IsGameplay accepts the default or the legacy name, by exact match
 * only.
 */
namespace Creator
{
    internal static class PrototypeScenes
    {
        public const string DefaultGameplay = "SharedPrototypeShowcase";
        public const string LegacyGameplay = "SharedPrototypeTest";

        public static bool IsGameplay(string sceneName) =>
            sceneName == DefaultGameplay || sceneName == LegacyGameplay;
    }
}
