using System;
using System.IO;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using LabLocalizer;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine.SceneManagement;
using Xunit;

namespace LabLocalizer.Tests
{
    // Core's state is static, so the tests run one at a time.
    [CollectionDefinition("Core", DisableParallelization = true)]
    public class CoreCollection
    {
    }

    /// <summary>
    /// A game folder in a temporary directory, with the mod loaded into it as MelonLoader does.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly TextWriter previousOut = Console.Out;
        private readonly StringWriter output = new StringWriter();

        public TestGame(Action<string> prepare = null)
        {
            Folder = Directory.CreateTempSubdirectory("lablocalizer-").FullName;
            Environment.CurrentDirectory = Folder;
            prepare?.Invoke(Folder);
            foreach (Type type in new[] { typeof(Core), typeof(MelonCoroutines), typeof(UnityEngine.Object), typeof(SceneManager), typeof(Hooking) })
                ResetStatics(type);
            Page.Root.RemoveAll();
            Console.SetOut(TextWriter.Synchronized(output));

            MelonEnvironment.UserDataDirectory = Path.Combine(Folder, "UserData");
            MelonPreferences.Load();
            Mod = new Core();
            Mod.OnInitializeMelon();
        }

        public string Folder { get; }

        public Core Mod { get; }

        public string Output
        {
            get { return output.ToString(); }
        }

        public string ModPath(string relativePath)
        {
            return Path.Combine(Folder, "UserData", "LabLocalizer", relativePath);
        }

        public void Dispose()
        {
            Mod.OnDeinitializeMelon();
            new Harmony(typeof(Core).Assembly.FullName).UnpatchAll(typeof(Core).Assembly.FullName);
            Console.SetOut(previousOut);
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(Folder, true);
        }

        // Puts every static field back as a new process has it: collections emptied, the rest
        // set to its default.
        private static void ResetStatics(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.IsLiteral) continue;

                object value = field.GetValue(null);
                MethodInfo clear = value?.GetType().GetMethod("Clear", Type.EmptyTypes);
                if (clear != null) clear.Invoke(value, null);
                else if (!field.IsInitOnly) field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
            }
        }
    }
}
