/*
 * Stand-in for the game's own types that KillCam reads: players and their data, the health
 * handler whose DoDamage and RPCA_Die KillCam patches, cards, skins, the managers, the ArmsRace
 * game mode with its point and round counters, the card pick, the escape menu and the main camera.
 * Field names are ones that RoundsCompat looks up by reflection. The methods Harmony patches are
 * kept from being inlined so every call goes through the patch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;
    internal PlayerSkin skin;

    public PlayerSkin GetTeamColors() => skin;
}

public class PlayerSkin
{
    public Color color;
    public Color winText;
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public Player lastSourceOfDamage;
    public PhotonView view;
    public List<CardInfo> currentCards = new List<CardInfo>();
}

public class CardInfo : MonoBehaviour
{
    public string cardName;
}

public class HealthHandler : MonoBehaviour
{
    public CharacterData data;

    /// <summary>Takes the damage vector's length off the health; the player dies when none is left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null)
    {
        if (data.dead) return;
        data.lastSourceOfDamage = damagingPlayer;
        data.health -= damage.magnitude;
        Console.WriteLine($"[Game] {name} takes {damage.magnitude:0.#} damage{(damagingPlayer != null ? " from " + damagingPlayer.name : "")}, {Math.Max(0f, data.health):0.#} HP left");
        if (data.health <= 0f) RPCA_Die(damage);
    }

    /// <summary>Marks the player dead and lets the game mode score what is left standing.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die(Vector2 deathDirection)
    {
        if (data.dead) return;
        data.dead = true;
        data.health = 0f;
        GetComponent<SpriteRenderer>().enabled = false;
        Console.WriteLine($"[Game] {name} is knocked out");
        GM_ArmsRace.instance.PlayerDied();
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    public bool battleOngoing;
    public bool isPlaying;

    private void Awake() => instance = this;
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();

    private void Awake() => instance = this;
}

public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public bool IsPicking;
    public int pickrID = -1;

    private void Awake() => instance = this;
}

public class EscapeMenuHandler : MonoBehaviour
{
    public bool isEscMenu;
}

public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}

public class GM_ArmsRace : MonoBehaviour
{
    public static GM_ArmsRace instance;
    public int p1Points;
    public int p2Points;
    public int p1Rounds;
    public int p2Rounds;
    public int pointsToWinRound = 2;
    public int roundsToWinGame = 5;

    /// <summary>Raised with the name of each moment the game mode reaches (GameStart, PointEnd, ...).</summary>
    public static event Action<string> HookReached;

    private void Awake() => instance = this;

    internal static void Raise(string hook) => HookReached?.Invoke(hook);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoStartGame()
    {
        p1Points = p2Points = p1Rounds = p2Rounds = 0;
        GameManager.instance.isPlaying = true;
        Console.WriteLine($"[Game] New game: {pointsToWinRound} points win a round, {roundsToWinGame} rounds the game");
        Raise("GameStart");
    }

    /// <summary>
    /// When one team is left alive the point goes to it: team 0 on the p1 counters, any other on
    /// the p2 ones. Enough points win the round, enough rounds the game.
    /// </summary>
    internal void PlayerDied()
    {
        List<int> alive = PlayerManager.instance.players.Where(p => !p.data.dead).Select(p => p.teamID).Distinct().ToList();
        if (alive.Count != 1) return;
        int team = alive[0];
        GameManager.instance.battleOngoing = false;
        int points = team == 0 ? ++p1Points : ++p2Points;
        Console.WriteLine($"[Game] Point to team {team}: points {p1Points}-{p2Points}, rounds {p1Rounds}-{p2Rounds}");
        Raise("PointEnd");
        if (points < pointsToWinRound) return;
        int rounds = team == 0 ? ++p1Rounds : ++p2Rounds;
        p1Points = p2Points = 0;
        Console.WriteLine($"[Game] Round to team {team}: rounds {p1Rounds}-{p2Rounds}");
        Raise("RoundEnd");
        if (rounds >= roundsToWinGame) GameOver(team);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameOver(int winningTeamID)
    {
        GameManager.instance.isPlaying = false;
        Console.WriteLine($"[Game] Game over: team {winningTeamID} wins");
        Raise("GameEnd");
    }
}
