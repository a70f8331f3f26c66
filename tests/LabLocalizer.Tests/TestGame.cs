using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BoneLib;
using BoneLib.BoneMenu;
using GameHost;
using HarmonyLib;
using MelonLoader;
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
    /// A game folder in a temporary directory, started by examples/GameHost as MelonLoader starts
    /// the mod in the game.
    /// </summary>
    public sealed class TestGame : IDisposable
    {
        private readonly string previousDirectory = Environment.CurrentDirectory;
        private readonly TextWriter previousOut = Console.Out;
        private readonly StringWriter output = new StringWriter();
        private readonly TextWriter console;

        /// <summary>
        /// preferences: lines of the mod's category in MelonPreferences.cfg; the update check goes
        /// to a local port where nothing listens unless they name another manifest.
        /// </summary>
        public TestGame(string preferences = "", Action<TestGame> prepare = null, bool android = false)
        {
            Folder = Directory.CreateTempSubdirectory("lablocalizer-").FullName;
            Environment.CurrentDirectory = Folder;
            Write("UserData/MelonPreferences.cfg", "[LabLocalizer]\nUpdateManifestUrl = \"" + ClosedPortUrl + "\"\n" + preferences + "\n");
            prepare?.Invoke(this);
            foreach (Type type in new[] { typeof(Core), typeof(MelonCoroutines), typeof(UnityEngine.Object), typeof(SceneManager), typeof(Hooking) })
                ResetStatics(type);
            Page.Root.RemoveAll();
            console = TextWriter.Synchronized(output);
            Console.SetOut(console);
            Host = new Host(android);
        }

        public const string Global = "UserData/LabLocalizer/Translations/Global/";

        public static string ClosedPortUrl { get; } = "http://127.0.0.1:" + FreePort() + "/manifest.json";

        public string Folder { get; }

        public Host Host { get; }

        /// <summary>
        /// Runs host commands and gives what they printed.
        /// </summary>
        public string Run(params string[] commands)
        {
            int start = Output.Length;
            foreach (string command in commands) Host.Execute(command);
            return Output.Substring(start);
        }

        public string Output
        {
            get { lock (console) return output.ToString(); }
        }

        public string ModPath(string relativePath)
        {
            return Path.Combine(Folder, "UserData", "LabLocalizer", relativePath);
        }

        public string Read(string relativePath)
        {
            return File.ReadAllText(Path.Combine(Folder, relativePath));
        }

        public void Write(string relativePath, string text)
        {
            string path = Path.Combine(Folder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public void Dispose()
        {
            Host.Quit();
            new Harmony(typeof(Core).Assembly.FullName).UnpatchAll(typeof(Core).Assembly.FullName);
            Console.SetOut(previousOut);
            Environment.CurrentDirectory = previousDirectory;
            Directory.Delete(Folder, true);
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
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
