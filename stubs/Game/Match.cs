/*
 * Stand-in for the game's scene and match flow, which the host drives by command: two players,
 * each its own team, 100 health each, spawning at (-10, 0) and (10, 0), the managers, the card
 * pick, the escape menu, the main camera and the Photon connection state. Player numbers are
 * 1-based; player 1 is the local one while offline.
 */
using System;
using Photon.Pun;
using UnityEngine;

public static class Match
{
    private static readonly Vector2[] Spawns = { new Vector2(-10f, 0f), new Vector2(10f, 0f) };
    private static readonly Color[] Colors = { new Color(1f, 0.6f, 0.18f, 1f), new Color(0.24f, 0.67f, 1f, 1f) };

    public static void Create(int pointsToWinRound, int roundsToWinGame)
    {
        MakeCamera();
        new GameObject("GameManager").AddComponent<GameManager>();
        GM_ArmsRace mode = new GameObject("GameMode").AddComponent<GM_ArmsRace>();
        mode.pointsToWinRound = pointsToWinRound;
        mode.roundsToWinGame = roundsToWinGame;
        new GameObject("PlayerManager").AddComponent<PlayerManager>();
        new GameObject("CardChoice").AddComponent<CardChoice>();
        new GameObject("EscapeMenu").AddComponent<EscapeMenuHandler>();
        for (int i = 0; i < Spawns.Length; i++)
        {
            var go = new GameObject($"Player {i + 1}");
            go.transform.position = Spawns[i];
            Player player = go.AddComponent<Player>();
            player.playerID = i;
            player.teamID = i;
            player.skin = new PlayerSkin { color = Colors[i], winText = Colors[i] };
            player.data = go.AddComponent<CharacterData>();
            player.data.player = player;
            player.data.view = go.AddComponent<PhotonView>();
            player.data.view.Owner = new Photon.Realtime.Player();
            go.AddComponent<HealthHandler>().data = player.data;
            go.AddComponent<SpriteRenderer>().color = Colors[i];
            PlayerManager.instance.players.Add(player);
        }
    }

    /// <summary>Replaces the game's camera with a new one, as a scene load does.</summary>
    public static void MakeCamera()
    {
        if (MainCam.instance != null) UnityEngine.Object.Destroy(MainCam.instance.gameObject);
        var go = new GameObject("MainCamera");
        go.AddComponent<Camera>();
        go.AddComponent<MainCam>();
    }

    public static Player PlayerAt(int number) => PlayerManager.instance.players[number - 1];

    /// <summary>Brings every player back to full health at its spawn point and starts the fight.</summary>
    public static void Battle()
    {
        for (int i = 0; i < PlayerManager.instance.players.Count; i++)
        {
            Player p = PlayerManager.instance.players[i];
            p.transform.position = Spawns[i];
            p.data.health = p.data.maxHealth;
            p.data.dead = false;
            p.data.lastSourceOfDamage = null;
            p.GetComponent<SpriteRenderer>().enabled = true;
        }
        GameManager.instance.battleOngoing = true;
        Console.WriteLine("[Game] Battle started");
        GM_ArmsRace.Raise("PointStart");
        GM_ArmsRace.Raise("BattleStart");
    }

    public static void Move(int player, float x, float y) => PlayerAt(player).transform.position = new Vector2(x, y);

    /// <summary>Player a hits player b; the damage vector points from a to b.</summary>
    public static void Hit(int a, int b, float damage)
    {
        Player attacker = PlayerAt(a), victim = PlayerAt(b);
        Vector2 d = (Vector2)victim.transform.position - attacker.transform.position;
        Vector2 vector = d.magnitude > 0f ? d * (damage / d.magnitude) : new Vector2(0f, damage);
        victim.GetComponent<HealthHandler>().DoDamage(vector, victim.transform.position, Colors[0], null, attacker);
    }

    /// <summary>The player dies with no attacker, as by falling out of the arena.</summary>
    public static void Fall(int player) => PlayerAt(player).GetComponent<HealthHandler>().RPCA_Die(new Vector2(0f, -1f));

    /// <summary>Opens the card pick for the player, or closes it for null.</summary>
    public static void Pick(int? player)
    {
        CardChoice.instance.IsPicking = player.HasValue;
        CardChoice.instance.pickrID = player.HasValue ? PlayerAt(player.Value).playerID : -1;
        Console.WriteLine(player.HasValue ? $"[Game] Card pick open for Player {player}" : "[Game] Card pick closed");
        if (player.HasValue) GM_ArmsRace.Raise("PickStart");
    }

    public static void Card(int player, string cardName)
    {
        CardInfo card = new GameObject(cardName + "(Clone)").AddComponent<CardInfo>();
        card.cardName = cardName;
        PlayerAt(player).data.currentCards.Add(card);
    }

    public static void ToggleEscapeMenu()
    {
        EscapeMenuHandler esc = UnityEngine.Object.FindObjectOfType<EscapeMenuHandler>();
        esc.isEscMenu = !esc.isEscMenu;
        Console.WriteLine(esc.isEscMenu ? "[Game] Escape menu open" : "[Game] Escape menu closed");
    }

    /// <summary>Connected with the given nicknames, player 1's view the local one; null goes offline.</summary>
    public static void SetOnline(params string[] nicknames)
    {
        PhotonNetwork.IsConnected = nicknames != null;
        for (int i = 0; i < PlayerManager.instance.players.Count; i++)
        {
            PhotonView view = PlayerManager.instance.players[i].data.view;
            view.IsMine = i == 0;
            view.Owner.NickName = nicknames != null && i < nicknames.Length ? nicknames[i] : null;
        }
    }
}
