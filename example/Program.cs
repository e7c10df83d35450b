/*
 * The start: does the hosts' part and no more. BepInEx loads the plugin, the game runs frames and
 * builds a level, the menu carries out the actions and shows the page.
 *   dotnet run --project example -- <BepInEx folder> [--seconds N] [action ...]
 * An action is a button's label, or "Label=value" for a setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using ModMenu;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    /// <summary>
    /// The current level's objects, kept so that BuildLevel can destroy them before building the
    /// next; the level generator is always added first.
    /// </summary>
    private static readonly List<GameObject> _level = new List<GameObject>();

    /// <summary>
    /// The most recently registered page with that name; Enumerable.Last throws
    /// InvalidOperationException if the plugin registered none.
    /// </summary>
    public static ModPage Page => ModMenuAPI.Pages.Last(p => p.Name == "Custom Paintings");
    /// <summary>
    /// Every live Renderer, paintings or not; passing true asks for inactive ones as well.
    /// </summary>
    public static Renderer[] Paintings => Object.FindObjectsOfType<Renderer>(true);

    public static void Main(string[] args)
    {
        // args[0] is the BepInEx folder; everything after it is an action, except --seconds and
        // its value, which are taken out below.
        List<string> actions = args.Skip(1).ToList();
        int at = actions.IndexOf("--seconds");
        // For example, "--seconds 2" gives 2 seconds, run later as 120 frames, and no flag gives 5
        // seconds, or 300 frames; --seconds as the last argument throws
        // ArgumentOutOfRangeException.
        float seconds = at >= 0 ? float.Parse(actions[at + 1]) : 5f;
        if (at >= 0)
            actions.RemoveRange(at, 2);
        Load(args[0]);
        // Paced frames run until the library stops loading, so the level is built only after that.
        while (CustomPaintings.ImageLibrary.Loading)
            Frames(1, true);
        BuildLevel("Level - Manor");
        // The cast truncates, so 2.5 seconds gives 150 frames; this is more than the 10 frames the
        // generator needs before it reports Generated.
        Frames((int)(seconds * 60), true);
        foreach (string action in actions)
        {
            // The split happens at the first '=' only, so a value may itself contain '='; "Size=3"
            // gives the label "Size" and the value "3", and a bare label gives null.
            string[] parts = action.Split('=', 2);
            Console.WriteLine("> " + action + (Page.Use(parts[0], parts.Length > 1 ? parts[1] : null) ? "" : ": no such button or setting"));
            // A second of paced frames after each action lets its effects run before the next
            // action.
            Frames(60, true);
        }
        Console.WriteLine(Page.Show());
        foreach (Renderer renderer in Paintings)
            foreach (Material material in renderer.sharedMaterials)
                foreach (string property in material.GetTexturePropertyNames())
                {
                    Vector2 scale = material.GetTextureScale(property), offset = material.GetTextureOffset(property);
                    Console.WriteLine("{0} / {1} / {2}: {3} scale ({4:0.00}, {5:0.00}) offset ({6:0.00}, {7:0.00})",
                        renderer.name, material.name, property, material.GetTexture(property)?.name, scale.x, scale.y, offset.x, offset.y);
                }
        // This closes the relay connection after all the output has been printed.
        PhotonNetwork.LeaveRoom();
    }

    // The game starts, joins a room, and BepInEx loads the plugin.
    public static void Load(string folder)
    {
        Paths.BepInExRootPath = folder;
        Paths.CachePath = Path.Combine(folder, "cache");
        // These are four artworks under the Resources path "Canvas", with aspect ratios 3:2, 2:3,
        // 1:1 and 2:1; BuildLevel uses the second one for the poster.
        foreach ((string name, int width, int height) in new[] { ("Canvas Harbour", 300, 200), ("Canvas Lady", 200, 300), ("Canvas Orchard", 256, 256), ("Canvas Storm", 400, 200) })
            Resources.Add("Canvas", new Texture2D(width, height) { name = name });
        // The managers come first, because their Awake sets the static instances that BuildLevel
        // and SemiFunc read.
        new GameObject("GameManager").AddComponent<GameManager>();
        new GameObject("RunManager").AddComponent<RunManager>();
        // The room is joined before the plugin exists, so the plugin's Awake, which AddComponent
        // runs at once, already finds InRoom true.
        PhotonNetwork.JoinRoom();
        new GameObject("BepInEx_Manager").AddComponent<CustomPaintings.CustomPaintings>();
    }

    /// <summary>
    /// When paced, each frame is followed by a sleep of (int)(1000/60) = 16 ms; unpaced frames run
    /// back to back.
    /// </summary>
    public static void Frames(int count, bool paced = false)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.RunFrame();
            if (paced)
                Thread.Sleep((int)(Engine.FrameTime * 1000));
        }
    }

    // The game's level: the last one's objects go, a generator builds over a few frames, with fixed paintings and frames.
    public static void BuildLevel(string name)
    {
        // Destroying a GameObject also destroys its components, so the old level's renderers and
        // CanvasAssigners are no longer found.
        _level.ForEach(Object.Destroy);
        _level.Clear();
        // A non-null levelCurrent makes SemiFunc.RunIsLevel return true.
        RunManager.instance.levelCurrent = new Level { name = name };
        _level.Add(new GameObject("Level Generator"));
        _level[0].AddComponent<LevelGenerator>();
        // At least two artworks must be loaded here, because artworks[1] is read below; Load adds
        // four.
        Texture2D[] artworks = Resources.LoadAll<Texture2D>("Canvas");
        Painting("painting", new Vector3(1f, 1.5f, 4f), new Vector3(1.2f, 0.8f, 0.02f), Surface("Canvas", "_MainTex", new Texture2D(64, 64) { name = "Canvas Cloth" }), Surface("Painting Frame", "_MainTex", new Texture2D(16, 16) { name = "Gilded Wood" }));
        Painting("Wall Picture", new Vector3(-3f, 1.6f, 2f), new Vector3(0.02f, 1.2f, 0.9f), Surface("painting hallway", "_MainTex", new Texture2D(32, 32) { name = "Grey" }));
        // This artwork goes into _EmissionMap rather than _MainTex.
        Painting("Poster", new Vector3(5f, 1.4f, -2f), new Vector3(0.6f, 0.9f, 0.02f), Surface("Poster Ink", "_EmissionMap", artworks[1]));
        // Each of these three frames starts with an empty _MainTex; on the next frame,
        // CanvasAssigner.Start fills it with a random artwork through renderer.material, which
        // copies the materials for that renderer.
        for (int i = 0; i < 3; i++)
            Painting("Canvas Frame", new Vector3(2f * i, 1.5f, -4f), new Vector3(0.8f, 0.8f, 0.02f), Surface("Frame Canvas", "_MainTex", null)).gameObject.AddComponent<CanvasAssigner>();
    }

    /// <summary>
    /// The object is added to _level so that the next BuildLevel destroys it; the bounds size
    /// stands for the painting's size in the world.
    /// </summary>
    public static Renderer Painting(string name, Vector3 position, Vector3 size, params Material[] materials)
    {
        GameObject painting = new GameObject(name);
        painting.transform.position = position;
        _level.Add(painting);
        Renderer renderer = painting.AddComponent<Renderer>();
        renderer.sharedMaterials = materials;
        renderer.bounds = new Bounds { size = size };
        return renderer;
    }

    /// <summary>
    /// A null texture still creates the property, so HasProperty returns true for it.
    /// </summary>
    public static Material Surface(string name, string property, Texture texture)
    {
        Material material = new Material { name = name };
        material.SetTexture(property, texture);
        return material;
    }
}
