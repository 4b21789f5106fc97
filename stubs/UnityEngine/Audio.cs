// Stand-in for the namespace UnityEngine.Audio of Unity's UnityEngine assembly: see UnityEngine.cs.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
