// Stand-in for the game's own assembly (Assembly-CSharp): the singletons, state stack and music
// manager the plug-in reads, and SceneHelper, which loads a scene and builds what the game
// holds there. Not the game: nothing here plays, moves or fights.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Each singleton stores itself as its type's static Instance in Awake, so of two objects of one
/// type the one woken last is the Instance. GameStateManager keeps its states in a list:
/// registering a key first drops any state with that key, then appends the new one at the end.
/// SceneHelper builds a scene's objects in the load callback, and of the three themes only the
/// clean one starts at full volume.
/// </summary>
public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; private set; }

    protected virtual void Awake() => Instance = (T)this;
}

public class NewMovement : MonoSingleton<NewMovement> { }

public class CameraController : MonoSingleton<CameraController>
{
    public bool activated = true;
}

public class GunControl : MonoSingleton<GunControl>
{
    public bool activated = true;
}

public class OptionsManager : MonoSingleton<OptionsManager>
{
    public bool paused;
}

public class TimeController : MonoSingleton<TimeController>
{
    public float timeScale = 1f;
    public float timeScaleModifier = 1f;
    public GameObject parryFlash;
}

public class EndlessGrid : MonoSingleton<EndlessGrid> { }

public enum LockMode { None, Lock, Unlock }

public class GameState
{
    public GameState(string key, GameObject[] trackedObjects)
    {
        this.key = key;
        this.trackedObjects = trackedObjects;
    }

    public string key;
    public GameObject[] trackedObjects;
    public LockMode cursorLock;
    public LockMode cameraInputLock;
    public LockMode playerInputLock;
}

public class GameStateManager : MonoSingleton<GameStateManager>
{
    public readonly List<GameState> activeStates = new List<GameState>();

    public void RegisterState(GameState state)
    {
        PopState(state.key);
        activeStates.Add(state);
    }

    public void PopState(string key) => activeStates.RemoveAll(s => s.key == key);

    public bool IsStateActive(string key) => activeStates.Exists(s => s.key == key);
}

public class MusicManager : MonoSingleton<MusicManager>
{
    public bool off;
    public AudioSource[] allThemes;
    public AudioSource cleanTheme;
    public AudioSource battleTheme;
    public AudioSource bossTheme;
    public AudioSource targetTheme;
}

public class MusicChanger : MonoBehaviour
{
    public AudioClip clean;
    public AudioClip battle;
    public AudioClip boss;
}

public static class SceneHelper
{
    public static string CurrentScene => SceneManager.GetActiveScene().name;

    /// <summary>
    /// A level gets the player, camera, guns, options, time controller, state manager and a
    /// MusicManager whose themes play silent two-minute clips; "Endless" gets an EndlessGrid in
    /// place of the MusicManager; "Main Menu" none of them.
    /// </summary>
    public static void LoadScene(string sceneName)
    {
        SceneManager.LoadScene(sceneName, () =>
        {
            if (sceneName == "Main Menu") return;
            new GameObject("Player").AddComponent<NewMovement>();
            new GameObject("Main Camera").AddComponent<CameraController>();
            new GameObject("Guns").AddComponent<GunControl>();
            new GameObject("OptionsManager").AddComponent<OptionsManager>();
            var time = new GameObject("TimeController").AddComponent<TimeController>();
            time.parryFlash = new GameObject("ParryFlash");
            time.parryFlash.transform.SetParent(time.transform, false);
            time.parryFlash.SetActive(false);
            new GameObject("GameStateManager").AddComponent<GameStateManager>();
            if (sceneName == "Endless")
            {
                new GameObject("EndlessGrid").AddComponent<EndlessGrid>();
                return;
            }
            var music = new GameObject("MusicManager").AddComponent<MusicManager>();
            music.cleanTheme = Theme(music, "CleanTheme", 1f);
            music.battleTheme = Theme(music, "BattleTheme", 0f);
            music.bossTheme = Theme(music, "BossTheme", 0f);
            music.allThemes = new[] { music.cleanTheme, music.battleTheme, music.bossTheme };
        });
    }

    private static AudioSource Theme(MusicManager manager, string clip, float volume)
    {
        var go = new GameObject(clip);
        go.transform.SetParent(manager.transform, false);
        var source = go.AddComponent<AudioSource>();
        source.clip = AudioClip.Create(clip, 44100 * 120, 2, 44100, false);
        source.loop = true;
        source.volume = volume;
        source.Play();
        return source;
    }
}
