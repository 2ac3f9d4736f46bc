/*
 * Tests the mod's visible side on a booted game host. Each game test boots a world, spawns
 * creatures with the mw_spawn console command and advances time with Host.Seconds or Host.Frames.
 * It then reads the enemy HUD's private per-character fields through EnemyHudBarPatch.FieldOf. The
 * tests after the rules marker call the pure rule classes directly with worked numbers and need no
 * world. Tests that change a static setting or static state put it back in a finally block or
 * reset it before use, because those values outlive a single test.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using MutagenicWilds;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace MutagenicWilds.Tests;

/// <summary>Texts and translations, the HUD (bar height, fading, glyphs, name colours) and looks.</summary>
public class LooksTests
{
    /// <summary>
    /// Looks up the game's HUD entry for a character in EnemyHud's private m_huds dictionary, so
    /// callers advance time after spawning to let the HUD create it.
    /// </summary>
    static object HudOf(Character c) =>
        ((IDictionary)EnemyHudBarPatch.FieldOf(EnemyHud.instance, "m_huds"))[c];

    [Fact]
    public void AMutatedCreatureInViewGetsGlyphRowsAndAColouredHudName()
    {
        Host.Boot();
        // The spawn text is the creature followed by comma-separated mutations, here two badges
        // and the fire element.
        var boar = Host.Spawned("mw_spawn Boar vampiric,rabid,fire");
        Host.Seconds(1);
        var gui = (GameObject)EnemyHudBarPatch.FieldOf(HudOf(boar), "m_gui");
        var bar = gui.GetComponent<GlyphBar>();
        Assert.True(bar.RowExtent.x > 0f && bar.RowExtent.y > 0f);
        Assert.True(bar.Centred && bar.Alpha > 0f);
        // The flattened glyph keys put rabid before vampiric even though they were spawned the
        // other way round; each badge is a fire-tinted copy, and the element's own glyph el_fire
        // comes last.
        Assert.Equal(new[] { "rabid_tint_fire", "vampiric_tint_fire", "el_fire" }, bar.Rows.SelectMany(r => r).Select(bar.KeyFor));
        string inHud = ((UnityEngine.UI.Text)EnemyHudBarPatch.FieldOf(HudOf(boar), "m_name")).text;
        string outside = boar.GetHoverName();
        // The HUD text is the plain hover name wrapped by NameColor.Wrap with 3. Outside the HUD
        // the hover name carries no colour tag, and NameColor.InHud reads 0 once the HUD pass is
        // over.
        Assert.Equal(NameColor.Wrap(outside, 3), inHud);
        Assert.DoesNotContain("<color", outside);
        Assert.Equal(0, NameColor.InHud);
    }

    [Fact]
    public void GlyphArtCutsBadgesAndTheirTintedCopiesFromOneSheet()
    {
        Host.Boot();
        Assert.True(GlyphArt.Built); // as the world opened
        // The tinted badge's sprite name comes from GlyphTintRules.Key, the same key the HUD rows
        // use.
        Sprite plain = GlyphArt.Get("vampiric"), tinted = GlyphArt.Get(GlyphTintRules.Key("vampiric", "frost"));
        Texture2D sheet = plain.texture;
        Assert.Same(sheet, tinted.texture);
        Assert.NotEqual(plain.textureRect, tinted.textureRect);
        foreach (Rect r in new[] { plain.textureRect, tinted.textureRect })
            Assert.True(r.xMin >= 0f && r.yMin >= 0f && r.xMax <= sheet.width && r.yMax <= sheet.height);
        // Samples 5 pixels in from each sprite's corner, inside the drawn badge: the plain copy is
        // opaque white there and the frost copy is 77,199,255, the same colour the Tint rule test
        // gives its midtone.
        Color32 white = sheet.GetPixel((int)plain.textureRect.x + 5, (int)plain.textureRect.y + 5);
        Color32 frost = sheet.GetPixel((int)tinted.textureRect.x + 5, (int)tinted.textureRect.y + 5);
        Assert.Equal(new Color32(255, 255, 255, 255), white);
        Assert.Equal(new Color32(77, 199, 255, 255), frost);
        Assert.NotNull(GlyphArt.Get("el_spirit"));
        Assert.NotNull(GlyphArt.Get("ancient"));
        // An unknown key gives null rather than throwing.
        Assert.Null(GlyphArt.Get("no_such_glyph"));
    }

    [Fact]
    public void AFriendlyCreatureHasAGreenBarAndIsNoEnemyWhileTheHudIsBuilt()
    {
        Player player = Host.Boot();
        var friendly = Host.Spawned("mw_spawn Greydwarf friendly");
        var wild = Host.Spawned("mw_spawn Greydwarf plain");
        Host.Seconds(0.5f);
        // Reads the colour of the slow health bar from the creature's HUD entry.
        Color Bar(Character c) => ((GuiBar)EnemyHudBarPatch.FieldOf(HudOf(c), "m_healthSlow")).GetColor();
        // A green-dominant bar means the HUD treated the friendly creature as no enemy while it
        // built the bar; the wild one stays red-dominant.
        Assert.True(Bar(friendly).g > Bar(friendly).r);
        Assert.True(Bar(wild).r > Bar(wild).g);
        Assert.True(BaseAI.IsEnemy(player, friendly)); // outside the HUD the game's answer stands
    }

    [Fact]
    public void AGiantsHealthBarSitsAboveItsGrownBody()
    {
        Host.Boot();
        var giant = Host.Spawned("mw_spawn Boar giant");
        Host.Seconds(1);
        float s = giant.GetComponent<MutagenHost>().SizeFactor();
        // With, say, a 2 m capsule and s = 1.5, the expected top is 2 × 1.5 + 2 × 0.5 × 0.5 = 3.5
        // m above the feet.
        float h = giant.GetComponent<CapsuleCollider>().height;
        Assert.True(s > 1.2f);
        // The game's own top point grows with the body; the bar goes half the grown height again.
        Assert.Equal(h * s + h * 0.5f * (s - 1f), giant.GetTopPoint().y - giant.transform.position.y, 3);
    }

    [Fact]
    public void ABarCoveredByANearerOneFadesToTheSetOpacity()
    {
        Host.Boot();
        // dist= places the two boars 10 m and 14 m away, so the farther bar lies behind the nearer
        // one.
        var near = Host.Spawned("mw_spawn Boar plain dist=10");
        var far = Host.Spawned("mw_spawn Boar plain dist=14");
        Host.Seconds(0.5f);
        GameObject Gui(Character c) => (GameObject)EnemyHudBarPatch.FieldOf(HudOf(c), "m_gui");
        Assert.Equal(0.35f, Gui(far).GetComponent<CanvasGroup>().alpha, 3);
        var nearGroup = Gui(near).GetComponent<CanvasGroup>();
        // The nearer bar either has no CanvasGroup at all or keeps full opacity.
        Assert.True(nearGroup == null || nearGroup.alpha == 1f);
    }

    [Fact]
    public void HudNamesTakeTheirTierColourFromTheSettings()
    {
        Host.Boot();
        var boar = Host.Spawned("mw_spawn Boar giant");
        Host.Frames(2);
        string Name() => ((UnityEngine.UI.Text)EnemyHudBarPatch.FieldOf(HudOf(boar), "m_name")).text;
        // A giant starts with the tier-0 default colour 5CE65C.
        Assert.StartsWith("<color=#5CE65C>", Name());
        Plugin.TierColours[0].Value = "123456";
        try
        {
            // One frame is enough for the HUD to pick up the changed setting.
            Host.Frames(1);
            Assert.StartsWith("<color=#123456>", Name());
        }
        finally { Plugin.TierColours[0].Value = NameColor.Defaults[0]; }
    }

    [Fact]
    public void OnlyTheTwelveNearestFriendlyCreaturesShowTheirHearts()
    {
        Host.Boot();
        // The command's reply confirms that 13 friendly boars came out.
        Assert.StartsWith("spawned 13", Host.Run("mw_spawn Boar friendly 1 13"));
        Host.Seconds(2);
        var looks = Character.GetAllCharacters().Select(c => c.GetComponent<AmbientLook>()).Where(l => l != null).ToList();
        Assert.Equal(13, looks.Count);
        // The null-conditional lookup counts a creature without the hearts child as not playing;
        // only 12 of the 13 may play.
        Assert.Equal(12, looks.Count(l => l.transform.Find("pm_ambient_look/pm_amb_hearts")?.GetComponent<ParticleSystem>().isPlaying == true));
    }

    [Fact]
    public void ElementalCreaturesWearTheirElementsColourAndEffects()
    {
        Host.Boot();
        var frost = Host.Spawned("mw_spawn Greydwarf frost");
        var fire = Host.Spawned("mw_spawn Greydwarf fire");
        // Gives the fire creature a renderer the test can switch off to simulate leaving the
        // screen.
        var skin = fire.transform.Find("Visual").gameObject.AddComponent<SkinnedMeshRenderer>();
        var bolt = Host.Spawned("mw_spawn Greydwarf lightning");
        Host.Seconds(2);
        Assert.Equal(ElementalEffect.ColourOf("frost"), frost.GetComponent<ElementalMark>().col);
        Assert.Equal("frost", frost.GetComponent<WeaponFx>().kind);
        Color body = frost.GetComponent<TintMark>().color;
        // The frost body tint is blue-dominant.
        Assert.True(body.b > body.r);
        Assert.Equal("fire", fire.GetComponent<FireBody>().kind);
        // A body under 1.7 m burns with the campfire's own loop.
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.loop && a.clip.name == "sfx_fire_pit_loop");
        // Off the screen and back: the loop plays again.
        skin.forceRenderingOff = true;
        // Two seconds hidden, then two seconds visible again before the loop is checked.
        Host.Seconds(2);
        skin.forceRenderingOff = false;
        Host.Seconds(2);
        // Single also asserts that exactly one looping audio source exists.
        Assert.True(Object.FindObjectsOfType<AudioSource>().Single(a => a.loop).isPlaying);
        // The lightning creature gets a FireBody too, flagged as weapon.
        Assert.True(bolt.GetComponent<FireBody>().weapon);
    }

    [Fact]
    public void AnAurasHitFlashesTheScreenAtAQuarter()
    {
        Player player = Host.Boot();
        var glow = Host.Spawned("mw_spawn Greydwarf radiating");
        Host.Frames(2);
        // The aura's hit as the radiating wave makes it: no push, no stagger.
        var hit = new HitData { m_pushForce = 0f, m_staggerMultiplier = 0f, m_toolTier = 779 };
        hit.m_damage.m_pierce = 10f;
        hit.SetAttacker(glow);
        float Left() => player.GetHealth() / player.GetMaxHealth();
        player.Damage(hit);
        Assert.True(Left() < 1f);
        // The flash alpha is a quarter of the health fraction lost: losing 10% gives 0.025.
        Assert.Equal((1f - Left()) * 0.25f, Hud.instance.m_damageScreen.color.a, 3);
        hit.m_pushForce = 20f; // a blow, not the aura: the game's full flash
        player.Damage(hit);
        // With push force the hit counts as a blow, and the alpha equals the whole fraction lost
        // so far.
        Assert.Equal(1f - Left(), Hud.instance.m_damageScreen.color.a, 3);
    }

    [Fact]
    public void AGiantElementalsCorpseKeepsItsSizeAndTint()
    {
        Player player = Host.Boot();
        var gd = Host.Spawned("mw_spawn Greydwarf giant,frost");
        Host.Seconds(1.5f);
        float size = gd.GetComponent<MutagenHost>().SizeFactor();
        Color tint = gd.GetComponent<TintMark>().color;
        // The huge damage kills it; exactly one ragdoll is expected afterwards.
        Host.Hit(gd, 100000f, player);
        Host.Frames(2);
        Ragdoll corpse = Object.FindObjectsOfType<Ragdoll>().Single();
        ZDO z = Host.Zdo(corpse);
        Assert.True(size > 1.2f);
        // The corpse's ZDO keeps the size under CorpseLook.KSize, read with 1 as the fallback, and
        // the same factor is applied to its transform.
        Assert.Equal(size, z.GetFloat(CorpseLook.KSize, 1f), 3);
        Assert.Equal(size, corpse.transform.localScale.x, 3);
        Assert.True(z.GetVec3(CorpseLook.KTint, out Vector3 t));
        // The tint is stored as an RGB Vector3, so alpha is dropped.
        Assert.Equal(new Vector3(tint.r, tint.g, tint.b), t);
    }

    [Fact]
    public void AMimicsRevealPlaysItsOwnAlertSound()
    {
        Player player = Host.Boot();
        var wolf = Host.Spawned("mw_spawn Wolf mimic");
        Host.Seconds(1.5f);
        Assert.True(MimicEffect.IsHidden(wolf));
        // Each cue line is logged once a session: start this one afresh.
        ((HashSet<string>)AccessTools.Field(typeof(Cue), "Logged").GetValue(null)).Clear();
        // Host.Mark records the log position that LogSince reads from.
        int mark = Host.Mark();
        Host.Hit(wolf, 1f, player);
        Host.Seconds(1);
        Assert.False(MimicEffect.IsHidden(wolf));
        Assert.Contains(Host.LogSince(mark), l => l.Contains("Sound cue 'mimic reveal': plays sfx_wolf_alerted"));
    }

    [Fact]
    public void ALanguageFileIsMergedAndTheToDoAndTemplateFilesAreWritten()
    {
        Host.Boot();
        string dir = Path.Combine(BepInEx.Paths.ConfigPath, "MutagenicWilds", "translations");
        string template = Path.Combine(dir, "_English-template.json");
        // Deletes any earlier template so the check below proves it is written afresh.
        if (File.Exists(template)) File.Delete(template);
        // The template is written at the first world of a session: start one afresh.
        AccessTools.Field(typeof(LocLateRegisterPatch), "_done").SetValue(null, false);
        Host.Boot();
        Assert.True(File.Exists(template));
        File.WriteAllText(Path.Combine(dir, "French.json"), JsonConvert.SerializeObject(
            new Dictionary<string, string> { ["hover_reviving"] = "(Renaissance)", ["cmp_sort_glyph"] = "Par $1", ["nope"] = "x" }));
        int mark = Host.Mark();
        Localization.instance.SetupLanguage("French");
        try
        {
            Assert.Equal("(Renaissance)", Loc.T("hover_reviving"));
            // The rejected text falls back to its English wording.
            Assert.Equal("By group", Loc.T("cmp_sort_glyph"));
            string[] log = Host.LogSince(mark);
            Assert.Contains(log, l => l.Contains("Translations: 1 of " + Loc.All.Count() + " texts from French.json"));
            Assert.Contains(log, l => l.Contains("'nope' is not a text of this mod"));
            Assert.Contains(log, l => l.Contains("'cmp_sort_glyph' is ignored: it has $1"));
            // The to-do file lists texts still untranslated, with their English wording; the
            // accepted one is left out.
            var todo = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(Path.Combine(dir, "_French-todo.json")));
            Assert.False(todo.ContainsKey("hover_reviving"));
            Assert.Equal("By group", todo["cmp_sort_glyph"]);
        }
        finally { Localization.instance.SetupLanguage("English"); }
        Assert.Equal("(Reviving)", Loc.T("hover_reviving"));
    }

    // ---- rules ----

    [Fact]
    public void LayoutRulesScaleFitAndCover()
    {
        // A zero width leaves the scale at 1.
        Assert.Equal(1f, LayoutRules.CompendiumScale(0f, 1080f, 1f, 1f));
        // A tall narrow screen is capped by its width: 1260 / 840.
        Assert.Equal(1.5f, LayoutRules.CompendiumScale(1260f, 2160f, 1f, 1f), 4);
        // Chips that fit keep their width (the minimum counts); ones that do not shrink pro rata, the gap stays.
        Assert.Equal(new[] { 30f, 40f }, LayoutRules.FitWidths(new[] { 10f, 30f }, 10f, 30f, 80f, 10f));
        // Here 30 + 40 = 70 of chips plus the 10 gap must fit 45, so the chips get 35 and halve to
        // 15 and 20.
        Assert.Equal(new[] { 15f, 20f }, LayoutRules.FitWidths(new[] { 10f, 30f }, 10f, 30f, 45f, 10f));
        // The cover alpha grows with its argument, from 0.05 at 0.1 up to 0.35 at 2.
        Assert.Equal(0.05f, LayoutRules.HoverCoverAlpha(0.1f), 4);
        Assert.Equal(0.35f, LayoutRules.HoverCoverAlpha(2f), 4);
        // Only bars nearer by more than the margin cover, and never more than the cap.
        Assert.Equal(1, LayoutRules.CoverCount(new[] { 1f, 4.6f, 9f }, 5f, 0.5f));
        // Twenty covering bars are counted only up to CoverCap.
        Assert.Equal(LayoutRules.CoverCap, LayoutRules.CoverCount(Enumerable.Repeat(1f, 20).ToArray(), 5f, 0.5f));
    }

    [Fact]
    public void TranslationRulesCheckEachTextAgainstItsEnglish()
    {
        // Whitespace alone counts as empty.
        Assert.Equal("it is empty", TranslationRules.Check("Hi", " "));
        Assert.Equal("it lacks $1", TranslationRules.Check("$1 is here", "est la"));
        Assert.StartsWith("it has $2,", TranslationRules.Check("$1 is here", "$1 $2 est la"));
        Assert.Equal("its <b>-tags differ from the English text", TranslationRules.Check("<b>$1</b>", "$1</b>"));
        Assert.Equal("it has a <i>-tag the English text does not", TranslationRules.Check("$1", "<i>$1"));
        // A bare "$ 5" is not a placeholder, and colour tags may carry different values as long as
        // they match in kind.
        Assert.Null(TranslationRules.Check("costs $ 5 and <color=red>$name</color>", "<color=#f00>$name</color> pour $ 5"));
        var english = new Dictionary<string, string> { ["a"] = "A $1", ["b"] = "B", ["c"] = "C" };
        var problems = new List<string>();
        var taken = TranslationRules.Accept(english,
            new Dictionary<string, string> { ["_about"] = "note", ["a"] = "A", ["b"] = "", ["c"] = "Ce", ["zz"] = "?" }, problems);
        // "_about" is skipped without a problem and the empty "b" is not taken but not reported
        // either, so the only problems are "a" and "zz".
        Assert.Equal(new[] { "c" }, taken.Keys);
        Assert.Equal(2, problems.Count);
        Assert.Contains(problems, p => p.StartsWith("'a' is ignored: it lacks $1"));
        Assert.Contains(problems, p => p.StartsWith("'zz' is not a text"));
        // A null translation dictionary yields nothing taken.
        Assert.Empty(TranslationRules.Accept(english, null, problems));
        // Missing lists every English key not taken, here the rejected "a" and the empty "b".
        Assert.Equal(new[] { "a", "b" }, TranslationRules.Missing(english, taken).Keys);
    }

    [Fact]
    public void GlyphTintRulesKeysRowsAndTint()
    {
        Assert.Null(GlyphTintRules.ColourOf("water"));
        // ColourOf hands out a fresh array each call, so writing into one does not change the
        // next.
        GlyphTintRules.ColourOf("fire")[0] = 0;
        Assert.Equal(230, GlyphTintRules.ColourOf("fire")[0]);
        // TintsRow is true only when the first flag is set, the element has a colour, the third
        // flag is set and the count is above zero; each of the next four lines breaks one of
        // these.
        Assert.True(GlyphTintRules.TintsRow(true, "frost", true, 1));
        Assert.False(GlyphTintRules.TintsRow(false, "frost", true, 1));
        Assert.False(GlyphTintRules.TintsRow(true, "water", true, 1));
        Assert.False(GlyphTintRules.TintsRow(true, "frost", false, 1));
        Assert.False(GlyphTintRules.TintsRow(true, "frost", true, 0));
        Assert.True(GlyphTintRules.Split(GlyphTintRules.Key("all_consuming", "spirit"), out string b, out string el));
        Assert.Equal(("all_consuming", "spirit"), (b, el));
        // A key with an empty badge, an empty element or no tint separator does not split.
        Assert.False(GlyphTintRules.Split("_tint_fire", out _, out _));
        Assert.False(GlyphTintRules.Split("rabid_tint_", out _, out _));
        Assert.False(GlyphTintRules.Split("rabid", out _, out _));
        // Opaque greys 100 and 200 put the midtone at 100: it takes the colour, 200 goes white;
        // dark and transparent pixels keep theirs; a half-transparent light one is tinted too.
        byte[] px = { 100, 100, 100, 255, 200, 200, 200, 255, 30, 30, 30, 255, 200, 200, 200, 0, 100, 100, 100, 128 };
        GlyphTintRules.Tint(px, new byte[] { 77, 199, 255 });
        // The two opaque greys and the half-transparent 100 grey change; the dark pixel and the
        // fully transparent one are left as they were.
        Assert.Equal(new byte[] { 77, 199, 255, 255, 255, 255, 255, 255, 30, 30, 30, 255, 200, 200, 200, 0, 77, 199, 255, 128 }, px);
    }

    [Fact]
    public void ViewRulesAngleAlphaAndCentring()
    {
        // A zero first vector gives 180 degrees rather than NaN.
        Assert.Equal(180f, ViewRules.AngleDeg(0f, 0f, 0f, 1f, 0f, 0f));
        // The second vector is twice the first, so the angle is 0.
        Assert.Equal(0f, ViewRules.AngleDeg(0.1f, 0.7f, 0.3f, 0.2f, 1.4f, 0.6f), 2);
        Assert.Equal(90f, ViewRules.AngleDeg(0f, 0f, 1f, 1f, 0f, 0f), 3);
        // The alpha is 1 at 35 degrees and 0.5 at 62.5; NaN gives 0, so a bad angle hides the bar.
        Assert.Equal(1f, ViewRules.AngleAlpha(35f));
        Assert.Equal(0.5f, ViewRules.AngleAlpha(62.5f), 4);
        Assert.Equal(0f, ViewRules.AngleAlpha(float.NaN));
        // The boost is 1 at 45 degrees and 2.5 at 67.5; NaN gives the largest value, 4.
        Assert.Equal(1f, ViewRules.FadeOutBoost(45f));
        Assert.Equal(2.5f, ViewRules.FadeOutBoost(67.5f), 4);
        Assert.Equal(4f, ViewRules.FadeOutBoost(float.NaN));
        // Between 11 and 14 degrees a creature keeps what it was.
        Assert.True(ViewRules.Centred(12.5f, true));
        Assert.False(ViewRules.Centred(12.5f, false));
        Assert.False(ViewRules.Centred(14.5f, true));
    }

    [Fact]
    public void AtlasPackerGrowsTheSheetAndPlacesTilesPastTheGutter()
    {
        // One 32-pixel tile with a 2-pixel gutter needs a 64 sheet, and five need 128.
        Assert.Equal(64, AtlasPacker.SideFor(1, 32, 2));
        Assert.Equal(128, AtlasPacker.SideFor(5, 32, 2));
        byte[] a = Enumerable.Repeat((byte)1, 16).ToArray(), b = Enumerable.Range(0, 16).Select(i => (byte)(i + 10)).ToArray();
        // Two 2×2 RGBA tiles of 16 bytes each, packed with a gutter of 1.
        byte[] atlas = AtlasPacker.Pack(new[] { a, b }, 2, 1, out int side, out AtlasPacker.Cell[] cells);
        Assert.Equal(16, side);
        Assert.Equal((5, 1), (cells[1].x, cells[1].y));
        // Returns the first byte of the RGBA pixel at x, y; rows run side pixels wide.
        int At(int x, int y) => atlas[(y * side + x) * 4];
        // Tile b's first pixel begins with 10; its second row begins at byte 8 of the tile, which
        // holds 18.
        Assert.Equal(10, At(5, 1));
        Assert.Equal(18, At(5, 2)); // the tile's second row, one atlas row up
        Assert.Equal(0, At(4, 1));  // the gutter stays clear
        // A tile whose byte length does not fit the tile size is refused with an
        // ArgumentException.
        Assert.Throws<System.ArgumentException>(() => AtlasPacker.Pack(new[] { a, new byte[4] }, 2, 1, out _, out _));
    }
}
