// The host's part, on the stand-ins: the game's RailgunnerBody, BepInEx loading the plug-in, the game's
// start-up and a language loading its strings, then the Railgunner's skins as the catalog lists them.
using System;
using System.Collections.Generic;
using RailGunnerSkins;
using RoR2;
using UnityEngine;

GameObject body = Host.BuildRailgunnerBody();
Host.LoadGame(body);
Language language = Host.BuildLanguage();
language.LoadStrings();
foreach (SkinDef skin in BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)])
{
    string baseSkin = skin.baseSkins.Length > 0 ? skin.baseSkins[0].name : "none";
    Console.WriteLine($"{skin.name}, shown as \"{language.GetString(skin.nameToken)}\", icon {skin.icon?.name ?? "none"}, base skin {baseSkin}");
    foreach (CharacterModel.RendererInfo info in skin.rendererInfos)
        Console.WriteLine($"  renderer {info.renderer.gameObject.name}: {info.defaultMaterial.name} ({info.defaultMaterial.shader?.name ?? "no shader"})");
    foreach (SkinDef.MeshReplacement replacement in skin.meshReplacements)
        Console.WriteLine($"  mesh on {replacement.renderer.gameObject.name}: {replacement.mesh.name}");
}

public static class Host
{
    // The game's RailgunnerBody: its ModelLocator points at the model, which holds five renderers, at the indices
    // 0 to 4 that the plug-in uses, and the game's default skin, made as a loaded asset is, its fields already set.
    public static GameObject BuildRailgunnerBody()
    {
        var body = new GameObject("RailgunnerBody");
        var model = new GameObject("mdlRailGunner");
        model.transform.SetParent(body.transform);
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        foreach (string part in new[] { "Backpack", "Scope", "Body", "Metal", "Railgun" })
        {
            var child = new GameObject(part);
            child.AddComponent<Renderer>();
            child.transform.SetParent(model.transform);
        }
        model.AddComponent<ModelSkinController>().skins = new[]
        {
            new SkinDef
            {
                name = "skinRailGunnerDefault",
                nameToken = "RAILGUNNER_DEFAULT_SKIN_NAME",
                rootObject = model,
                baseSkins = Array.Empty<SkinDef>(),
                rendererInfos = Array.Empty<CharacterModel.RendererInfo>(),
                meshReplacements = Array.Empty<SkinDef.MeshReplacement>()
            }
        };
        return body;
    }

    // A language of the game's, with its own string for the default skin's name token.
    public static Language BuildLanguage() => new Language(new Dictionary<string, string> { ["RAILGUNNER_DEFAULT_SKIN_NAME"] = "Default" });

    // BepInEx adds the plug-in to its manager object, so its Start runs; then the game loads the given bodies and
    // makes the body catalog available.
    public static void LoadGame(params GameObject[] bodyPrefabs)
    {
        new GameObject("BepInEx_Manager").AddComponent<RailGunnerSkinsPlugin>();
        BodyCatalog.Init(bodyPrefabs);
    }
}
