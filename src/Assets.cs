/*
 * Loads assets embedded in the plugin assembly and builds the staff's geometry at runtime. Read
 * finds an embedded resource by the end of its name. The loaders turn those bytes into a texture,
 * a sprite, a 16-bit WAV clip or a mesh stored in a custom binary layout. The texture and sound
 * loaders log exceptions and return null. StaffProfile and BuildStaffMesh lathe a radius profile
 * into a mesh 0.567 units tall, the same length FloppyBender assumes when it bends its private
 * mesh copy toward a spring-simulated tip each frame. ModelFitter keeps a static set of enabled
 * instances so all of them can be re-posed from the entries in OdinPlugin.Models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace CajadoDeOdin
{
    internal static class Assets
    {
        /// <summary>
        /// Returns the bytes of the first manifest resource whose name ends in "." plus the suffix,
        /// ignoring case, or null when none matches. If two resources share the suffix, the order
        /// of GetManifestResourceNames decides which one is used.
        /// </summary>
        private static byte[] Read(string suffix)
        {
            Assembly asm = typeof(OdinPlugin).Assembly;
            foreach (string name in asm.GetManifestResourceNames())
            {
                if (name.EndsWith("." + suffix, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = asm.GetManifestResourceStream(name))
                    using (MemoryStream mem = new MemoryStream())
                    {
                        s.CopyTo(mem);
                        return mem.ToArray();
                    }
                }
            }
            return null;
        }

        internal static Texture2D LoadTexture(string file)
        {
            try
            {
                byte[] data = Read(file);
                if (data == null) return null;
                // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
                // decoded image. A false result from LoadImage means the bytes were not a
                // decodable image, so null is returned.
                Texture2D tex = new Texture2D(2, 2);
                return tex.LoadImage(data) ? tex : null;
            }
            catch (Exception e)
            {
                OdinPlugin.Log.LogWarning("Textura " + file + " não carregada: " + e.Message);
                return null;
            }
        }

        internal static Sprite LoadIcon(string file)
        {
            Texture2D tex = LoadTexture(file);
            // The sprite rect always covers the 128x128 pixels starting at the texture's
            // lower-left corner, with a centred pivot, so the icon image is expected to be at
            // least that size.
            return tex == null ? null : Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// A minimal RIFF/WAVE reader. Anything shorter than the 44-byte canonical header is
        /// rejected, and the chunk walk starts at offset 12, just past the RIFF header and the WAVE
        /// tag.
        /// </summary>
        internal static AudioClip LoadClip(string file, string clipName)
        {
            try
            {
                byte[] data = Read(file);
                if (data == null || data.Length < 44) { OdinPlugin.Log.LogWarning("Som " + file + " não encontrado no mod."); return null; }
                // These defaults apply when the "data" chunk is reached before any "fmt " chunk.
                int channels = 1;
                int rate = 44100;
                int bits = 16;
                int dataOffset = -1;
                int dataLength = 0;
                int pos = 12;
                // Each chunk is a 4-byte ASCII id followed by a 4-byte size. The loop stops at the
                // first "data" chunk or when fewer than 8 bytes remain.
                while (pos + 8 <= data.Length)
                {
                    string id = System.Text.Encoding.ASCII.GetString(data, pos, 4);
                    int size = BitConverter.ToInt32(data, pos + 4);
                    if (id == "fmt ")
                    {
                        // Offsets are counted from the chunk start: the fmt body begins at +8, so
                        // channels sit at +10, the sample rate at +12 and bits per sample at +22.
                        channels = BitConverter.ToInt16(data, pos + 10);
                        rate = BitConverter.ToInt32(data, pos + 12);
                        bits = BitConverter.ToInt16(data, pos + 22);
                    }
                    else if (id == "data")
                    {
                        dataOffset = pos + 8;
                        // Clamps the declared size to the bytes actually present, so a truncated
                        // file yields a shorter clip instead of reading past the array.
                        dataLength = Math.Min(size, data.Length - dataOffset);
                        break;
                    }
                    // RIFF pads odd-sized chunks to an even length. For example, a 7-byte chunk
                    // advances pos by 8 + 7 + 1 = 16.
                    pos += 8 + size + (size & 1);
                }
                // Only the bit depth is checked, and anything other than 16 bits per sample is
                // refused.
                if (dataOffset < 0 || bits != 16) { OdinPlugin.Log.LogWarning("Som " + file + " em formato não suportado (precisa ser WAV 16-bit)."); return null; }
                // Here frames counts individual 16-bit samples across all channels. The
                // per-channel length is taken at the AudioClip.Create call; for example, 88200
                // data bytes in stereo give 44100 samples and 22050 frames.
                int frames = dataLength / 2;
                float[] samples = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    // Scales signed 16-bit values into the range from -1 up to just under 1:
                    // -32768 becomes -1.0, and 32767 becomes about 0.99997.
                    samples[i] = BitConverter.ToInt16(data, dataOffset + i * 2) / 32768f;
                }
                AudioClip clip = AudioClip.Create(clipName, frames / channels, channels, rate, false);
                clip.SetData(samples, 0);
                return clip;
            }
            catch (Exception e)
            {
                OdinPlugin.Log.LogWarning("Som " + file + " não carregado: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// The expected layout is an int32 vertex count, then count×3 floats for positions, count×2
        /// floats for UVs, an int32 index count and the indices. With a count of 3, positions
        /// occupy bytes 4–39, UVs 40–63, and the index count sits at 64. There is no try/catch
        /// here, so malformed data throws to the caller.
        /// </summary>
        internal static Mesh LoadMesh(string file, string meshName)
        {
            byte[] data = Read(file);
            if (data == null) return null;
            int count = BitConverter.ToInt32(data, 0);
            int o = 4;
            Vector3[] verts = new Vector3[count];
            for (int i = 0; i < count; i++) { verts[i] = new Vector3(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4), BitConverter.ToSingle(data, o + 8)); o += 12; }
            Vector2[] uvs = new Vector2[count];
            for (int i = 0; i < count; i++) { uvs[i] = new Vector2(BitConverter.ToSingle(data, o), BitConverter.ToSingle(data, o + 4)); o += 8; }
            int triCount = BitConverter.ToInt32(data, o);
            o += 4;
            int[] tris = new int[triCount];
            for (int i = 0; i < triCount; i++)
            {
                tris[i] = BitConverter.ToInt32(data, o);
                o += 4;
            }

            Mesh mesh = new Mesh();
            mesh.name = meshName;
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            // Normals are derived from the triangles because the format stores none.
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // Perfil do cajado (x = altura, y = raio): base, haste levemente abaulada e ponta arredondada.
        private static List<Vector2> StaffProfile()
        {
            // Points are ordered by increasing height. The first point has radius 0, which closes
            // the bottom; the next five shape the flared base up to height 0.045.
            var p = new List<Vector2>();
            p.Add(new Vector2(0f, 0f));
            p.Add(new Vector2(0f, 0.075f));
            p.Add(new Vector2(0.012f, 0.078f));
            p.Add(new Vector2(0.024f, 0.07f));
            p.Add(new Vector2(0.034f, 0.048f));
            p.Add(new Vector2(0.045f, 0.04f));

            // Adds 14 shaft rings from height 0.045 to 0.419 with a slight sine bulge. At i = 7, t
            // ≈ 0.467, the height is ≈ 0.232 and the radius is ≈ 0.044 against 0.040 at the ends.
            for (int i = 1; i < 15; i++)
            {
                float t = i / 15f;
                p.Add(new Vector2(0.045f + t * 0.4f, 0.04f + 0.004f * (float)Math.Sin(t * Math.PI)));
            }

            p.Add(new Vector2(0.452f, 0.041f));
            p.Add(new Vector2(0.462f, 0.052f));
            p.Add(new Vector2(0.472f, 0.055f));
            p.Add(new Vector2(0.482f, 0.053f));
            // The quarter arc runs from height 0.482 to 0.482 + 0.085 = 0.567 while the radius
            // shrinks from 0.05 to 0, closing the tip. That final height is the 0.567 length used
            // by BuildStaffMesh and FloppyBender.
            const int ArcSteps = 12;
            for (int i = 1; i <= ArcSteps; i++)
            {
                double a = i / (double)ArcSteps * Math.PI / 2.0;
                p.Add(new Vector2(0.482f + 0.085f * (float)Math.Sin(a), 0.05f * (float)Math.Cos(a)));
            }
            return p;
        }

        internal static Mesh BuildStaffMesh()
        {
            List<Vector2> profile = StaffProfile();
            // Each ring gets Seg + 1 vertices, so the seam has a duplicate vertex carrying u = 1
            // next to the one with u = 0, and the texture does not wrap back across one segment.
            const int Seg = 32;
            // Equal to the profile's top height, so the v coordinate runs from 0 at the base to 1
            // at the tip.
            const float assetLength = 0.567f;
            // 6 base points + 14 shaft points + 4 collar points + 12 arc points = 36 rings.
            int rings = profile.Count;

            Vector3[] verts = new Vector3[rings * (Seg + 1)];
            Vector2[] uvs = new Vector2[verts.Length];
            for (int i = 0; i < rings; i++)
            {
                float y = profile[i].x;
                float radius = profile[i].y;
                for (int s = 0; s <= Seg; s++)
                {
                    double a = 2.0 * Math.PI * s / Seg;
                    int idx = i * (Seg + 1) + s;
                    verts[idx] = new Vector3(radius * (float)Math.Cos(a), y, radius * (float)Math.Sin(a));
                    uvs[idx] = new Vector2(s / (float)Seg, y / assetLength);
                }
            }

            // Each segment between two neighbouring rings becomes a quad of two triangles: 35 × 32
            // × 6 = 6720 indices.
            int[] tris = new int[(rings - 1) * Seg * 6];
            int t = 0;
            for (int i = 0; i < rings - 1; i++)
            {
                for (int s = 0; s < Seg; s++)
                {
                    int a = i * (Seg + 1) + s;
                    int b = a + 1;
                    int c = a + Seg + 1;
                    int d = c + 1;
                    tris[t++] = a; tris[t++] = c; tris[t++] = d;
                    tris[t++] = a; tris[t++] = d; tris[t++] = b;
                }
            }

            Mesh mesh = new Mesh();
            mesh.name = "CajadoDeOdin_Mesh";
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Copies the source material and then neutralises its surface. The normal map is removed,
        /// smoothness is set to 0.6 and metallic to 0, each only if the shader exposes that
        /// property.
        /// </summary>
        internal static Material CopyMaterial(Material source, string name)
        {
            Material mat = new Material(source);
            mat.name = name;
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.6f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
            return mat;
        }

        /// <summary>
        /// Replaces the main texture with a solid 2x2 texture of the colour and resets _Color to
        /// white, so the colour comes from the texture alone rather than being multiplied by the
        /// old tint. Each call creates a new texture.
        /// </summary>
        internal static void Tint(Material material, Color color)
        {
            Texture2D shade = new Texture2D(2, 2);
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 2; x++)
                    shade.SetPixel(x, y, color);
            shade.Apply();
            material.mainTexture = shade;
            if (material.HasProperty("_Color")) material.color = new Color(1f, 1f, 1f, 1f);
        }

        /// <summary>
        /// Accepts an optional leading '#' and reads the first six hex digits as RGB, ignoring
        /// anything after them. "#FF8000" gives (1, 0.502, 0). Null, short or non-hex input falls
        /// back to (1, 0.373, 0.686), which is #FF5FAF.
        /// </summary>
        internal static Color ParseColor(string hex)
        {
            try
            {
                hex = (hex ?? string.Empty).Trim().TrimStart('#');
                if (hex.Length >= 6)
                {
                    return new Color(Convert.ToInt32(hex.Substring(0, 2), 16) / 255f,
                        Convert.ToInt32(hex.Substring(2, 2), 16) / 255f,
                        Convert.ToInt32(hex.Substring(4, 2), 16) / 255f, 1f);
                }
            }
            catch (Exception)
            {
            }
            return new Color(1f, 0.373f, 0.686f, 1f);
        }

        /// <summary>
        /// Looks through the trigger, start, hit and block effect lists in that order. It returns
        /// the mixer group of the first AudioSource found in any prefab, including inactive
        /// children, or null if none has one.
        /// </summary>
        internal static UnityEngine.Audio.AudioMixerGroup FindMixerGroup(ItemDrop.ItemData.SharedData shared)
        {
            EffectList[] lists = new EffectList[] { shared.m_triggerEffect, shared.m_startEffect, shared.m_hitEffect, shared.m_blockEffect };
            foreach (EffectList list in lists)
            {
                if (list == null || list.m_effectPrefabs == null) continue;
                foreach (EffectList.EffectData data in list.m_effectPrefabs)
                {
                    if (data == null || !data.m_prefab) continue;
                    AudioSource src = data.m_prefab.GetComponentInChildren<AudioSource>(true);
                    if (src != null && src.outputAudioMixerGroup) return src.outputAudioMixerGroup;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Live is shared by all instances and holds only the enabled ones: OnEnable adds and
    /// immediately applies, OnDisable removes. This lets RefreshAll re-pose every active model at
    /// once.
    /// </summary>
    public class ModelFitter : MonoBehaviour
    {
        public string settingsKey;
        private static readonly HashSet<ModelFitter> Live = new HashSet<ModelFitter>();

        private void OnEnable()
        {
            Live.Add(this);
            Apply(transform, settingsKey);
        }

        private void OnDisable()
        {
            Live.Remove(this);
        }

        internal static void RefreshAll()
        {
            foreach (ModelFitter live in Live)
            {
                // Unity's bool conversion skips components that have already been destroyed.
                if (live) Apply(live.transform, live.settingsKey);
            }
        }

        /// <summary>
        /// A null or unknown key leaves the transform untouched. A scale of 0 or less falls back to
        /// 1, and the scale is always uniform.
        /// </summary>
        internal static void Apply(Transform t, string key)
        {
            ModelSettings s;
            if (key == null || !OdinPlugin.Models.TryGetValue(key, out s)) return;
            float sc = !(s.Scale.Value <= 0f) ? s.Scale.Value : 1f;
            t.localPosition = new Vector3(s.PosX.Value, s.PosY.Value, s.PosZ.Value);
            t.localRotation = Quaternion.Euler(s.RotX.Value, s.RotY.Value, s.RotZ.Value);
            t.localScale = new Vector3(sc, sc, sc);
        }
    }

    /// <summary>
    /// Treats the staff tip as a point mass pulled by a spring toward where a rigid tip would be
    /// and pulled down by gravity. Each frame it bends a private copy of the mesh so its top
    /// follows that simulated tip.
    /// </summary>
    public class FloppyBender : MonoBehaviour
    {
        private MeshFilter _filter;
        private Mesh _mesh;
        private Vector3[] _rest;
        private Vector3[] _work;
        private Vector3 _tip;
        private Vector3 _velocity;
        private bool _started;
        private float _lastOx = float.NaN;
        private float _lastOz = float.NaN;

        private void Awake()
        {
            _filter = GetComponent<MeshFilter>();
            if (_filter && _filter.sharedMesh)
            {
                // The mesh is cloned so bending never alters the shared mesh other renderers use.
                // The clone is owned here and destroyed in OnDestroy, and _rest keeps its unbent
                // vertices as the reference for every frame.
                _mesh = UnityEngine.Object.Instantiate(_filter.sharedMesh);
                _filter.sharedMesh = _mesh;
                _rest = _mesh.vertices;
                _work = new Vector3[_rest.Length];
            }
        }

        private void OnEnable()
        {
            // Forces the next LateUpdate to snap the tip to the current pose, so re-enabling does
            // not spring from a stale position.
            _started = false;
        }

        private void OnDestroy()
        {
            if (_mesh) UnityEngine.Object.Destroy(_mesh);
        }

        private void LateUpdate()
        {
            if (_mesh == null || _rest == null) return;
            float dt = Time.deltaTime;
            if (dt <= 0f) return;
            // Caps the step at 0.05 s, which limits how far a single long frame can move the tip.
            if (dt > 0.05f) dt = 0.05f;

            const float AssetLength = 0.567f;
            Vector3 baseW = transform.position;
            // The rigid tip is the point 0.567 units up the local Y axis, expressed in world
            // space.
            Vector3 currentTip = transform.TransformPoint(0f, AssetLength, 0f);

            if (!_started)
            {
                _tip = currentTip;
                _velocity = Vector3.zero;
                _started = true;
            }

            // Stiffness is floored at 1, Wobble is used as the damping rate and Droop scales
            // gravity, with the last two floored at 0.
            float k = Math.Max(1f, OdinPlugin.Stiffness.Value);
            float damping = Math.Max(0f, OdinPlugin.Wobble.Value);
            float gravity = 9.81f * Math.Max(0f, OdinPlugin.Droop.Value);

            // Velocity is updated before position, and damping decays it exponentially. With
            // damping 5 and dt 0.02, the factor is e^-0.1 ≈ 0.905 per frame.
            Vector3 force = (currentTip - _tip) * k + new Vector3(0f, -gravity, 0f);
            _velocity += force * dt;
            _velocity *= (float)Math.Exp(-damping * dt);
            _tip += _velocity * dt;

            // A ponta é uma extremidade rígida: não estica nem encolhe de comprimento.
            Vector3 dir = _tip - baseW;
            float dist = dir.magnitude;
            float target = (currentTip - baseW).magnitude;
            if (dist > 1e-5f && target > 1e-5f)
                _tip = baseW + dir * (target / dist);

            // In local space, X and Z measure sideways deflection from the staff axis; the local Y
            // of the tip is not used.
            Vector3 local = transform.InverseTransformPoint(_tip);
            float tx = local.x;
            float tz = local.z;
            float deflection = (float)Math.Sqrt(tx * tx + tz * tz);
            // Limits the deflection to 0.8 × 0.567 ≈ 0.454 units.
            float maxDeflection = 0.8f * AssetLength;
            if (deflection > maxDeflection)
            {
                tx *= maxDeflection / deflection;
                tz *= maxDeflection / deflection;
                deflection = maxDeflection;
            }

            // Só deforma de novo quando a ponta se moveu.
            if (Math.Abs(tx - _lastOx) < 0.0005f && Math.Abs(tz - _lastOz) < 0.0005f) return;
            // Both fields start as NaN, so the comparison above fails on the first frame and the
            // mesh is always deformed once.
            _lastOx = tx;
            _lastOz = tz;

            // This is the unit bend direction in the local XZ plane. With no deflection it
            // defaults to +X, which avoids dividing by zero while shift and drop are zero anyway.
            float dirX = deflection > 1e-5f ? tx / deflection : 1f;
            float dirZ = deflection > 1e-5f ? tz / deflection : 0f;

            for (int i = 0; i < _rest.Length; i++)
            {
                Vector3 v = _rest[i];
                float frac = v.y / AssetLength;
                if (frac < 0f) frac = 0f;
                if (frac > 1f) frac = 1f;

                // The axis follows x = d·f², so a vertex at mid-height moves a quarter of the tip
                // deflection. psi is that curve's slope angle, atan(2·d·f/L), and rotates each
                // vertex's offset in the bend plane. The extra drop d²·f³/(2L) lowers points more
                // toward the tip. At the maximum d of 0.454, the tip has psi = atan(1.6) ≈ 58° and
                // drops about 0.18 units.
                float shift = deflection * frac * frac;
                double psi = Math.Atan(2.0 * deflection * frac / AssetLength);
                float cpsi = (float)Math.Cos(psi);
                float spsi = (float)Math.Sin(psi);

                float along = v.x * dirX + v.z * dirZ;
                float lateral = shift + along * (cpsi - 1f);
                float drop = along * spsi + deflection * deflection * frac * frac * frac / (2f * AssetLength);

                _work[i] = new Vector3(v.x + dirX * lateral, v.y - drop, v.z + dirZ * lateral);
            }

            // The whole vertex array is written back, and normals and bounds are recomputed, only
            // on frames where the tip moved.
            _mesh.vertices = _work;
            _mesh.RecalculateNormals();
            _mesh.RecalculateBounds();
        }
    }
}
