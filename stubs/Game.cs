/*
 * Stand-in for the game's own classes that the plugin reads: the managers, the level generator
 * and CanvasAssigner, which gives each painting frame a random built-in artwork, so each machine
 * picks differently.
 */
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    private void Awake() => instance = this;
}

public class Level : UnityEngine.Object { }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public int levelsCompleted;
    private void Awake() => instance = this;
}

// Builds over a few frames, then reports Generated.
public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    private int _frames;
    private void Awake() => Instance = this;
    private void Update() => Generated |= ++_frames >= 10;
}

public static class SemiFunc
{
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelCurrent;
}

public class CanvasAssigner : MonoBehaviour
{
    private static readonly System.Random _random = new System.Random();

    private void Start()
    {
        Texture2D[] artworks = Resources.LoadAll<Texture2D>("Canvas");
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>())
            renderer.material.mainTexture = artworks[_random.Next(artworks.Length)];
    }
}
