/*
 * Runs the plug-in through Host.LoadGame on the host's Railgunner body and checks what it leaves:
 * two skins after the default, display names set on each language load, SkinDef.Awake unhooked
 * afterwards, and failures logged without stopping. LoadSkins performs the load; AssertSkin
 * compares one skin against expected names, renderer indices and asset paths.
 */
using System;
using System.IO;
using RoR2;
using UnityEngine;
using Xunit;

// The tests share the catalog, the hooks and the plug-in's Instance, so they stay in one class, which xunit runs
// one test at a time; each starts with a fresh catalog.
public class RailGunnerSkinsPluginTests
{
    private const string DeferredStandard = "Hopoo Games/Deferred/Standard";
    /// <summary>
    /// xunit makes a new instance per test, so each test gets its own untouched body and model.
    /// </summary>
    private readonly GameObject body = Host.BuildRailgunnerBody();
    private readonly GameObject model;
    private readonly SkinDef defaultSkin;

    public RailGunnerSkinsPluginTests()
    {
        // ResourceAvailability is a struct, so default clears its available flag and any callbacks
        // queued by an earlier test, making new callbacks wait for this test's Init.
        BodyCatalog.availability = default;
        model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
        // Taken before any load, so added skins can be required to name this very object as their
        // single base skin.
        defaultSkin = model.GetComponent<ModelSkinController>().skins[0];
    }

    private SkinDef[] LoadSkins()
    {
        Host.LoadGame(body);
        SkinDef[] skins = model.GetComponent<ModelSkinController>().skins;
        // Init stores the controller's array before the catalog becomes available, so sameness
        // shows the result reached both the model and the catalog.
        Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)]);
        return skins;
    }

    private void AssertSkin(SkinDef skin, string name, string nameToken, string icon, (int renderer, string material)[] rendererInfos, (int renderer, string mesh)[] meshReplacements)
    {
        // Hierarchy order makes 0 to 4 Backpack, Scope, Body, Metal and Railgun; (2,
        // "Assets/resources/RallyPointMat.mat") thus means the Body renderer.
        Renderer[] renderers = model.GetComponentsInChildren<Renderer>(true);
        Assert.Equal(name, skin.name);
        Assert.Equal(nameToken, skin.nameToken);
        Assert.Equal(icon, skin.icon.name);
        Assert.Same(model, skin.rootObject);
        Assert.Same(defaultSkin, Assert.Single(skin.baseSkins));
        Assert.Equal(rendererInfos.Length, skin.rendererInfos.Length);
        for (int i = 0; i < rendererInfos.Length; i++)
        {
            Assert.Same(renderers[rendererInfos[i].renderer], skin.rendererInfos[i].renderer);
            Assert.Equal(rendererInfos[i].material, skin.rendererInfos[i].defaultMaterial.name);
            Assert.Equal(DeferredStandard, skin.rendererInfos[i].defaultMaterial.shader?.name);
        }
        Assert.Equal(meshReplacements.Length, skin.meshReplacements.Length);
        for (int i = 0; i < meshReplacements.Length; i++)
        {
            Assert.Same(renderers[meshReplacements[i].renderer], skin.meshReplacements[i].renderer);
            Assert.Equal(meshReplacements[i].mesh, skin.meshReplacements[i].mesh.name);
        }
    }

    [Fact]
    public void AddsRallypointBetaAfterTheExistingSkins()
    {
        SkinDef[] skins = LoadSkins();
        AssertSkin(skins[1], "Rallypoint Beta", "JALTAZO_SKIN_RALLYPOINT_BETA_NAME", @"Assets\SkinMods\RailGunnerSkins\Icons\Rallypoint BetaIcon.png",
            new[] { (2, "Assets/resources/RallyPointMat.mat"), (4, "Assets/resources/RallyGun.mat"), (0, "Assets/resources/RallyGun.mat") },
            new[] { (0, @"Assets\SkinMods\RailGunnerSkins\Meshes\mdlRailgunBackpackMesh.mesh"), (4, @"Assets\SkinMods\RailGunnerSkins\Meshes\mdlRailgunProto.mesh") });
    }

    [Fact]
    public void AddsNightOpAfterRallypointBeta()
    {
        SkinDef[] skins = LoadSkins();
        // Exactly the default plus the two added skins.
        Assert.Equal(3, skins.Length);
        AssertSkin(skins[2], "NightOp", "JALTAZO_SKIN_NIGHTOP_NAME", @"Assets\SkinMods\RailGunnerSkins\Icons\NightOpIcon.png",
            new[] { (2, "Assets/resources/NightMat.mat"), (4, "Assets/resources/NightGunMat.mat"), (0, "Assets/resources/NightGunMat.mat"), (1, "Assets/resources/NightGunMat.mat"), (3, "Assets/resources/NightGunMat.mat") },
            new[] { (2, @"Assets\SkinMods\RailGunnerSkins\Meshes\mdlRailGunnerBase.mesh"), (4, @"Assets\SkinMods\RailGunnerSkins\Meshes\mdlRailgunProto.mesh"),
                (0, @"Assets\SkinMods\RailGunnerSkins\Meshes\mdlRailgunBackpackMesh.mesh"), (3, @"Assets\SkinMods\RailGunnerSkins\Meshes\mdlRailGunnerMetal.mesh") });
    }

    [Fact]
    public void SetsTheDisplayNamesEachTimeALanguageLoads()
    {
        Host.LoadGame(body);
        Language language = Host.BuildLanguage();
        // LoadStrings rebuilds the table from the language's own strings, so the names hold only
        // if set again on every load, which the second pass checks.
        for (int load = 0; load < 2; load++)
        {
            language.LoadStrings();
            Assert.Equal("Default", language.GetString("RAILGUNNER_DEFAULT_SKIN_NAME"));
            Assert.Equal("Rallypoint", language.GetString("JALTAZO_SKIN_RALLYPOINT_BETA_NAME"));
            Assert.Equal("Night Ops", language.GetString("JALTAZO_SKIN_NIGHTOP_NAME"));
        }
    }

    [Fact]
    public void HoldsOffSkinDefAwakeOnlyWhileBuildingTheSkins()
    {
        Assert.Equal(3, LoadSkins().Length);
        // A fresh SkinDef has no rootObject, so Awake throws here unless a hook still skips its
        // body.
        Assert.Throws<NullReferenceException>(() => ScriptableObject.CreateInstance<SkinDef>());
    }

    [Fact]
    public void LogsASkinItCannotAddAndGoesOn()
    {
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        // With no bodies loaded, no RailgunnerBody is found, so both skins fail.
        Host.LoadGame();
        string withoutBody = log.ToString();

        // Lets the second plug-in's callback wait for the second Init; clearing the log keeps only
        // that load's lines.
        BodyCatalog.availability = default;
        log.GetStringBuilder().Clear();
        // Detaching Railgun leaves four renderers, so index 4 is gone and each added skin fails
        // once on its renderer infos, giving the count of two.
        model.GetComponentsInChildren<Renderer>(true)[4].gameObject.transform.SetParent(null);
        SkinDef[] skins = LoadSkins();
        Console.SetOut(console);

        Assert.Contains("[Warning:RailGunnerSkins] Failed to add \"Rallypoint Beta\" skin to \"RailgunnerBody\"", withoutBody);
        Assert.Contains("[Warning:RailGunnerSkins] Failed to add \"NightOp\" skin to \"RailgunnerBody\"", withoutBody);
        Assert.Equal(2, log.ToString().Split("Field causing issue: Renderer Infos").Length - 1);
        Assert.Same(defaultSkin, Assert.Single(skins));
        Assert.Throws<NullReferenceException>(() => ScriptableObject.CreateInstance<SkinDef>());
    }
}
