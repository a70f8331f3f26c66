// Stand-in for the game's TutorialRig, whose head titles show notifications on screen.
using UnityEngine;

namespace Il2CppSLZ.Bonelab
{
    public class TutorialRig : MonoBehaviour
    {
        public static TutorialRig Instance;

        public GameObject headTitles;
    }
}
