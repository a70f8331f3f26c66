// Stand-in for MelonLoader's MelonUtils, MelonPlatformAttribute and MelonEnvironment: the platform
// and the UserData folder, which the host sets before it loads the mod.
using System;

namespace MelonLoader
{
    public static class MelonUtils
    {
        public static MelonPlatformAttribute.CompatiblePlatforms CurrentPlatform { get; set; }
    }

    public class MelonPlatformAttribute : Attribute
    {
        public enum CompatiblePlatforms
        {
            UNIVERSAL,
            ANDROID
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        public static string UserDataDirectory { get; set; }
    }
}
