// Stand-in for two namespaces of Unity's UnityEngine assembly: see UnityEngine.cs.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Here for the namespace, which Assets.cs imports.</summary>
    public enum ShadowCastingMode
    {
    }
}
