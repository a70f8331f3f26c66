// Stand-in for the game's Unity assets that fonts are made of: Font, AssetBundle, Material, Shader
// and Texture. A bundle here is a text file: the line "UnityFS" (a real bundle's signature), then
// one asset a line as "KIND NAME".
using System;
using System.Collections.Generic;
using System.IO;
using Il2CppTMPro;

namespace UnityEngine
{
    public class Font : Object
    {
        public Font(string path)
        {
            Path = path;
            name = System.IO.Path.GetFileNameWithoutExtension(path);
        }

        internal string Path { get; }
    }

    public class AssetBundle : Object
    {
        private readonly Object[] assets;

        private AssetBundle(Object[] assets)
        {
            this.assets = assets;
        }

        public static AssetBundle LoadFromFile(string path)
        {
            string[] lines = File.ReadAllLines(path);
            if (lines.Length == 0 || lines[0].Trim() != "UnityFS") return null;

            List<Object> assets = new List<Object>();
            for (int i = 1; i < lines.Length; i++)
            {
                string[] parts = lines[i].Trim().Split(' ', 2);
                if (parts[0].Length == 0) continue;

                string assetName = parts.Length > 1 ? parts[1].Trim() : "";
                // A TMP font built for another render pipeline comes with the Standard shader.
                if (parts[0] == "TMP_FontAsset")
                    assets.Add(new TMP_FontAsset { name = assetName, material = new Material(Shader.Find("Standard")) { mainTexture = new Texture { name = assetName + " Atlas" } } });
                else
                    assets.Add(new Object { name = assetName });
            }

            return new AssetBundle(assets.ToArray()) { name = System.IO.Path.GetFileName(path) };
        }

        public Object[] LoadAllAssets()
        {
            return assets;
        }

        /// <summary>
        /// The argument is ignored and the assets stay live, whereas Unity destroys them when it is
        /// true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            Destroy(this);
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public int renderQueue { get; set; }

        public Texture mainTexture
        {
            get { return textures.TryGetValue("_MainTex", out Texture texture) ? texture : null; }
            set { textures["_MainTex"] = value; }
        }

        /// <summary>
        /// True only for textures set on this material, while Unity answers from the shader's
        /// property list.
        /// </summary>
        public bool HasProperty(string name)
        {
            return textures.ContainsKey(name);
        }

        public void SetTexture(string name, Texture value)
        {
            textures[name] = value;
        }
    }

    public class Shader : Object
    {
        private static readonly string[] GameShaders = { "Standard", "TextMeshPro/Distance Field", "TextMeshPro/Mobile/Distance Field" };
        private static readonly Dictionary<string, Shader> LoadedShaders = new Dictionary<string, Shader>();

        public static Shader Find(string name)
        {
            if (Array.IndexOf(GameShaders, name) < 0) return null;

            if (!LoadedShaders.TryGetValue(name, out Shader shader))
            {
                shader = new Shader { name = name };
                LoadedShaders[name] = shader;
            }
            return shader;
        }
    }

    public class Texture : Object
    {
    }
}
