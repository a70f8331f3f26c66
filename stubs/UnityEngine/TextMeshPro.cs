// Stand-in for the game's TextMeshPro (Il2CppTMPro): a text component and a font asset made from a
// font file.
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

namespace Il2CppTMPro
{
    public class TMP_Text : MonoBehaviour
    {
        /// <summary>
        /// The stored text, as a loaded scene fills it in without going through the setter.
        /// </summary>
        public string m_text = "";

        public string text
        {
            get { return m_text; }
            // Not inlined, so the Harmony patch on the setter holds for every caller.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { m_text = value; }
        }

        public TMP_FontAsset font { get; set; }
    }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }

        /// <summary>
        /// Null unless the font's file starts with a TrueType or OpenType signature.
        /// </summary>
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            byte[] head = new byte[4];
            using (FileStream stream = File.OpenRead(font.Path))
            {
                if (stream.ReadAtLeast(head, 4, false) < 4) return null;
            }

            string tag = Encoding.ASCII.GetString(head);
            bool trueType = head[0] == 0 && head[1] == 1 && head[2] == 0 && head[3] == 0;
            if (!trueType && tag != "true" && tag != "OTTO" && tag != "ttcf") return null;

            return new TMP_FontAsset { name = font.name, material = new Material(Shader.Find("TextMeshPro/Distance Field")) };
        }
    }
}
