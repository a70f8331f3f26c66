// Stand-in for MelonLoader's MelonMod: the base class the host loads a mod through.
using HarmonyLib;

namespace MelonLoader
{
    public abstract class MelonMod
    {
        protected MelonMod()
        {
            HarmonyInstance = new Harmony(GetType().Assembly.FullName);
            LoggerInstance = new MelonLogger.Instance();
        }

        public Harmony HarmonyInstance { get; }

        public MelonLogger.Instance LoggerInstance { get; }

        public virtual void OnInitializeMelon() { }

        public virtual void OnUpdate() { }

        public virtual void OnDeinitializeMelon() { }
    }
}
