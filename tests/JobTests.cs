/*
 * Tests the mod end to end through the example's host: a static constructor sets the host up once,
 * each test drives it with text commands through Host.Do, and the console output they cause is
 * captured and searched for sound and effect lines. Other tests check the held model's transform
 * and mesh, the registered item prefabs, and the asset loaders directly. The host and its settings
 * are static and outlive each test, so a test first sets the sound trigger or item it depends on
 * rather than assuming a starting state.
 */
using System;
using System.IO;
using CajadoDeOdin;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

/// <summary>The mod loaded once by the example's host; one class, so no two tests run at once.</summary>
public class JobTests
{
    /// <summary>
    /// Runs once before the first test, so setup and the "start" command happen exactly once for
    /// the whole class.
    /// </summary>
    static JobTests()
    {
        Host.Setup();
        Host.Do("start");
    }

    /// <summary>
    /// Commands run in the given order, and the result is everything all of them printed, joined.
    /// </summary>
    private static string Run(params string[] lines) => Output(() => Array.ForEach(lines, Host.Do));

    /// <summary>
    /// Swaps Console.Out for a StringWriter while the action runs, so anything it prints becomes
    /// the return value, then puts the previous writer back.
    /// </summary>
    private static string Output(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        action();
        Console.SetOut(console);
        return output.ToString();
    }

    /// <summary>
    /// The tests take the held mesh's last vertex as the tip, and measure the staff's bending by
    /// its x and z.
    /// </summary>
    private static Vector3 Tip()
    {
        Vector3[] vertices = Host.Held.GetComponent<MeshFilter>().sharedMesh.vertices;
        return vertices[vertices.Length - 1];
    }

    [Fact]
    public void StartAddsThreeItemsWithIconMeshAndTint()
    {
        // Covers every Kind value. The shield model is expected to have 9 vertices and every other
        // kind 1188.
        foreach (Kind kind in Enum.GetValues(typeof(Kind)))
        {
            GameObject prefab = ItemManager.Instance.GetItem(kind.ToString()).ItemPrefab;
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData;
            Assert.True(OdinPlugin.IsKind(item, kind));
            Assert.Equal(128, item.m_shared.m_icons[0].texture.width);
            MeshFilter model = prefab.GetComponentInChildren<MeshFilter>(true);
            Assert.Equal(kind == Kind.Escudo ? 9 : 1188, model.sharedMesh.vertices.Length);
            Texture2D tint = (Texture2D)model.GetComponent<MeshRenderer>().sharedMaterial.mainTexture;
            // The model's texture is sampled at one pixel and must match the colour parsed from
            // that kind's colour setting.
            Assert.Equal(Assets.ParseColor(OdinPlugin.Models[kind.ToString()].Color.Value), tint.GetPixel(1, 1));
        }
    }

    [Fact]
    public void LocalStaffSwingPlaysHitSound()
    {
        Assert.Contains("CajadoDeOdin_Golpe, 4410 samples, mixer SFX", Run("set Som PlaySoundOn Golpe", "equip Cajado", "swing"));
    }

    [Fact]
    public void StaffHitShowsHeartsAndPlaysSoundOnlyWithAcerto()
    {
        // With the trigger set to Golpe, a hit shows the hearts effect at the hit point but plays
        // no sound.
        string golpe = Run("set Som PlaySoundOn Golpe", "equip MeiaBomba", "hit 1 2 3");
        Assert.Contains("vfx_boar_love(Clone) em (1.00, 2.00, 3.00)", golpe);
        Assert.DoesNotContain("AudioSource", golpe);
        Assert.Contains("CajadoDeOdin_Golpe, 4410 samples, mixer SFX, at (1.00, 2.00, 3.00)", Run("set Som PlaySoundOn Acerto", "hit 1 2 3"));
    }

    [Fact]
    public void NothingForAnotherPlayerAClubAnotherSkillOrTheOtherTrigger()
    {
        // The first run covers a swing by the other player under Golpe. The second covers Acerto
        // with a swing, a hit by the other player and a hit with a club. No sound may come from
        // either run, and no effect may appear in the Acerto run.
        string golpe = Run("set Som PlaySoundOn Golpe", "equip Cajado", "swing other", "equip Club", "swing");
        string acerto = Run("set Som PlaySoundOn Acerto", "equip Cajado", "swing", "hit 1 2 3 other", "equip Club", "hit 1 2 3");
        Assert.DoesNotContain("AudioSource", golpe + acerto);
        Assert.DoesNotContain("efeito", acerto);
        HitData hit = new HitData { m_skill = Skills.SkillType.Swords };
        hit.SetAttacker(Host.Local);
        Run("equip Cajado");
        // A Swords hit from the local player that lands on the other character must print nothing
        // at all.
        Assert.Equal("", Output(() => Host.Other.Damage(hit)));
    }

    [Fact]
    public void PerfectBlockWithEscudoPlaysParrySound()
    {
        // A block timer of 0.1 lies inside the stub's 0.25 s perfect window.
        Assert.Contains("CajadoDeOdin_Defesa", Run("equip Escudo", "block 0.1"));
    }

    [Fact]
    public void LateBlockOrBlockWithStaffPlaysNoParrySound()
    {
        // A block timer of 0.3 misses the 0.25 s window. The second block is made with the staff
        // instead.
        Assert.DoesNotContain("AudioSource", Run("equip Escudo", "block 0.3", "equip Cajado", "block 0.1"));
    }

    [Fact]
    public void ModelTakesItsSettingsAndIsRefitWhenOneChanges()
    {
        // The settings are applied one after another, and the model must show all three at once
        // afterwards.
        Run("equip Cajado", "set Cajado PosY 0.25", "set Cajado RotY 90", "set Cajado Scale 2");
        Assert.Equal(new Vector3(0f, 0.25f, 0f), Host.Held.transform.localPosition);
        Assert.Equal(Quaternion.Euler(0f, 90f, 0f), Host.Held.transform.localRotation);
        Assert.Equal(new Vector3(2f, 2f, 2f), Host.Held.transform.localScale);
    }

    [Fact]
    public void ScaleZeroCountsAsOneAndAnUnknownKeyIsLeftAlone()
    {
        // Scale 2 and then 0 must leave scale 1, not 0. A key with no model settings must leave a
        // transform's scale at 3.
        Run("equip Cajado", "set Cajado Scale 2", "set Cajado Scale 0");
        Assert.Equal(new Vector3(1f, 1f, 1f), Host.Held.transform.localScale);
        Transform t = new GameObject("Solto").transform;
        t.localScale = new Vector3(3f, 3f, 3f);
        ModelFitter.Apply(t, "Nada");
        Assert.Equal(3f, t.localScale.x);
    }

    [Fact]
    public void FloppyStaffBendsBehindTheHandAndSwingsBack()
    {
        // After the first move the tip lies past x = -0.05. After the second it must swing past x
        // = +0.05.
        Run("equip MeiaBomba", "move 0.05 10");
        Assert.True(Tip().x < -0.05f);
        Run("move 0 5");
        Assert.True(Tip().x > 0.05f);
    }

    [Fact]
    public void FloppyTipDeflectionIsCapped()
    {
        Run("equip MeiaBomba", "move 5 3");
        // The tip's horizontal offset, sqrt(x² + z²), must equal 0.8 × 0.567 ≈ 0.4536 to three
        // decimals, even for a large move.
        Assert.Equal(0.8f * 0.567f, Math.Sqrt(Tip().x * Tip().x + Tip().z * Tip().z), 3);
    }

    [Fact]
    public void LoadersReadOddChunksStereoAndMeshesAndMissNothing()
    {
        AudioClip clip = Assets.LoadClip("defesa.wav", "Defesa");
        // Expects stereo at 44100 Hz with 6615 samples, which is 0.15 s.
        Assert.Equal((2, 44100, 6615), (clip.channels, clip.frequency, clip.samples));
        Mesh mesh = Assets.LoadMesh("escudo.mesh", "Escudo");
        Assert.Equal((new Vector3(0.4f, 0f, 0f), new Vector2(1f, 0.5f), 2), (mesh.vertices[1], mesh.uv[1], mesh.triangles[1]));
        // A file that does not exist gives null instead of throwing.
        Assert.Null(Assets.LoadClip("nada.wav", "Nada"));
        Assert.Null(Assets.LoadMesh("nada.mesh", "Nada"));
    }

    [Fact]
    public void ParseColorTakesHashAndSpacesAndFallsBackToPink()
    {
        // Surrounding spaces and the hash are dropped: FF gives 1, 00 gives 0, and 33 gives 51/255
        // = 0.2.
        Assert.Equal(new Color(1f, 0f, 0.2f, 1f), Assets.ParseColor(" #FF0033 "));
        // A three-digit form is not accepted, so it gives the same pink fallback as the non-hex
        // string.
        Assert.Equal(new Color(1f, 0.373f, 0.686f, 1f), Assets.ParseColor("#FFF"));
        Assert.Equal(new Color(1f, 0.373f, 0.686f, 1f), Assets.ParseColor("GGGGGG"));
    }
}
