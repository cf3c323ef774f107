// Stand-in for STRAFTAT's round and match managers (Assembly-CSharp): GameManager, RoundManager, ScoreManager, SceneMotor, PauseManager, MatchLogs, SoundManager, KillCam, DamageZone.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

// One per map: who is alive in this take, and the round's end when one player is left.
public class GameManager : NetworkBehaviour
{
    public const float RoundStartSeconds = 3f;
    public static GameManager Instance;
    public HashSet<int> alivePlayers = new HashSet<int>();
    public Coroutine waitForDrawCoroutine;
    public uint currentTakeGeneration;
    public float startTime;
    public int readyPlayers;
    public int lastRoundWinner = -1;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___SetStartTime_431000436(float serverTimeTillStart)
    {
        startTime = Time.time + serverTimeTillStart;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___PlayerDied_3140630784(int playerId, uint spawnGeneration)
    {
        if (spawnGeneration != currentTakeGeneration)
        {
            return;
        }
        alivePlayers.Remove(playerId);
        if (alivePlayers.Count <= 1 && waitForDrawCoroutine == null)
        {
            waitForDrawCoroutine = StartCoroutine(WaitForDraw());
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RpcLogic___PlayerDied_3316948804(int playerId)
    {
        RpcLogic___PlayerDied_3140630784(playerId, currentTakeGeneration);
    }

    // A short wait in case the last two die together, then the round ends and the next map loads.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator WaitForDraw()
    {
        yield return new WaitForSeconds(1f);
        int team = -1;
        foreach (int id in alivePlayers)
        {
            team = ScoreManager.Instance != null ? ScoreManager.Instance.GetTeamId(id) : id;
        }
        if (team >= 0)
        {
            if (ScoreManager.Instance != null)
            {
                ScoreManager.Instance.AddRoundScore(team, 1);
            }
            RoundWon(team);
        }
        if (RoundManager.Instance != null)
        {
            RoundManager.Instance.CmdEndRound(team);
        }
        yield return new WaitForSeconds(4f);
        waitForDrawCoroutine = null;
        if (SceneMotor.Instance != null)
        {
            SceneMotor.Instance.ChangeNetworkScene();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RoundWon(int winningTeamId)
    {
        lastRoundWinner = winningTeamId;
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public int roundsEnded;
    public int lastWinningTeam = -1;

    private void Awake()
    {
        Instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CmdEndRound(int winningTeamId)
    {
        roundsEnded++;
        lastWinningTeam = winningTeamId;
    }
}

// Free for all: every player is a team of its own.
public class ScoreManager : NetworkBehaviour
{
    public static ScoreManager Instance;
    public Dictionary<int, int> roundScores = new Dictionary<int, int>();

    private void Awake()
    {
        Instance = this;
    }

    public int GetTeamId(int playerId)
    {
        return playerId;
    }

    public void AddRoundScore(int teamId, int score)
    {
        roundScores.TryGetValue(teamId, out int now);
        roundScores[teamId] = now + score;
    }
}

// Loads the next map of the rotation and starts its round.
public class SceneMotor : NetworkBehaviour
{
    public static SceneMotor Instance;
    public string[] maps = { "Map_Arena", "Map_Bunker", "Map_Rooftops" };

    private void Awake()
    {
        Instance = this;
    }

    public void ChangeNetworkScene()
    {
        string current = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        int next = (System.Array.IndexOf(maps, current) + 1) % maps.Length;
        Lobby.LoadMap(maps[next]);
        Lobby.StartRound();
    }
}

public class PauseManager : MonoBehaviour
{
    public static PauseManager Instance;
    public bool chatting;
    public bool inMainMenu;
    public bool inVictoryMenu;
    public bool pause;
    public bool startRound;
    public bool canShow = true;
    public List<string> log = new List<string>();
    private Coroutine _mapCoroutine;

    private void Awake()
    {
        Instance = this;
    }

    // The round-start overlay: shown for the countdown, then hidden.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRoundDelay()
    {
        StoppingMapCoroutine();
        startRound = true;
        canShow = false;
        _mapCoroutine = StartCoroutine(RoundDelay());
    }

    private IEnumerator RoundDelay()
    {
        yield return new WaitForSeconds(GameManager.RoundStartSeconds);
        startRound = false;
        canShow = true;
        _mapCoroutine = null;
    }

    public void StoppingMapCoroutine()
    {
        if (_mapCoroutine != null)
        {
            StopCoroutine(_mapCoroutine);
        }
        _mapCoroutine = null;
    }

    public void WriteLog(string message)
    {
        log.Add(message);
    }
}

// The chat window: each line written is kept.
public class MatchLogs : MonoBehaviour
{
    public static MatchLogs Instance;
    public GameObject chatLinePrefab;
    public List<string> lines = new List<string>();

    private void Awake()
    {
        Instance = this;
    }

    public void WriteLocalLog(string message)
    {
        lines.Add(message);
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public AudioSource _effectsSource;
    public List<AudioClip> played = new List<AudioClip>();

    private void Awake()
    {
        Instance = this;
    }

    public void PlaySound(AudioClip clip)
    {
        played.Add(clip);
        if (_effectsSource != null)
        {
            _effectsSource.clip = clip;
            _effectsSource.Play();
        }
    }
}

// The camera that follows the killer after a death.
public class KillCam : MonoBehaviour
{
    public int updates;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        updates++;
    }
}

// A map hazard: its trigger (tagged DamageZone) hurts whoever stands in it; toDestroy is its visible part.
public class DamageZone : MonoBehaviour
{
    public GameObject toDestroy;
    public float damagePerSecond = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = true;
        }
    }
}
