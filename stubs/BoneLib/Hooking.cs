// Stand-in for BoneLib's hooks and helpers (a mod library that cannot be had here): the level-load
// event, which the host raises, and the platform check.
using System;
using MelonLoader;

namespace BoneLib
{
    public struct LevelInfo
    {
    }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;

        /// <summary>
        /// Called by the host once it has loaded a level.
        /// </summary>
        public static void LevelLoaded(LevelInfo levelInfo)
        {
            OnLevelLoaded?.Invoke(levelInfo);
        }
    }

    public static class HelperMethods
    {
        public static bool IsAndroid()
        {
            return MelonUtils.CurrentPlatform == MelonPlatformAttribute.CompatiblePlatforms.ANDROID;
        }
    }
}
