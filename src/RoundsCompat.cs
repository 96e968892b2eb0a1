/*
 * Reads player, card, menu and score state through member lookups cached once by EnsureInit, so
 * renamed fields, properties or methods still resolve, and failures return defaults instead of
 * throwing. Every public reader calls EnsureInit and then reads through ReadIntMember,
 * ReadIntField or direct reflection inside try/catch. Identity helpers (id, team, local ownership,
 * name, colour) feed the stakes evaluation. That evaluation counts surviving teams, picks a
 * winning team and scores it against UnboundLib's GameModeManager when present, or against
 * GM_ArmsRace fields otherwise. TryIntegrateUnboundLib registers with UnboundLib once and turns
 * its lifecycle hooks into calls to a string callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace KillCam
{
    /// <summary>
    /// Centralized, tolerant wrappers around game APIs whose member names differ between patch revisions.
    /// </summary>
    public static class RoundsCompat
    {
        /// <summary>
        /// Covers public and non-public, instance and static members, so a member is found whatever
        /// its visibility; every lookup in this class passes the same flags.
        /// </summary>
        private static readonly BindingFlags AnyMember =
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;

        /// <summary>
        /// Each of these may hold a property, field or method, depending on which candidate name
        /// matched first; null means no candidate existed, and the readers then return their
        /// fallback.
        /// </summary>
        private static MemberInfo _playerIdMember;
        private static MemberInfo _teamIdMember;
        private static MemberInfo _colorIdMember;
        private static MemberInfo _playerNickProp;
        private static MemberInfo _maxHealthMember;
        /// <summary>
        /// These are single-name field lookups with no alternatives; when one is null, the reader
        /// that uses it skips to its component lookup or default.
        /// </summary>
        private static FieldInfo _hhPlayerField;
        private static FieldInfo _hhDataField;
        private static FieldInfo _cdLastSourceField;
        private static FieldInfo _cardNameField;
        private static PropertyInfo _cardNameProp;
        private static FieldInfo _escIsOpenField;
        private static FieldInfo _gmBattleOngoingField;
        private static FieldInfo _gmIsPlayingField;

        // Arms Race round / game score fields.
        private static FieldInfo _armsRaceP1Rounds;
        private static FieldInfo _armsRaceP2Rounds;
        private static FieldInfo _armsRaceP1Points;
        private static FieldInfo _armsRaceP2Points;
        /// <summary>
        /// Win thresholds; when they cannot be read, the evaluator substitutes 5 rounds and 2
        /// points, and clamps any value it does read to at least 1.
        /// </summary>
        private static FieldInfo _armsRaceRoundsToWin;
        private static FieldInfo _armsRacePointsToWin;

        /// <summary>
        /// Set before the lookups run, so the member cache is filled at most once per process
        /// however often EnsureInit is called.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// _unboundChecked limits TryIntegrateUnboundLib to one attempt; _unboundRegistered becomes
        /// true only after RegisterClientSideMod was invoked.
        /// </summary>
        private static bool _unboundChecked;
        private static bool _unboundRegistered;
        /// <summary>
        /// Both are filled lazily by TryEvaluateUnboundStakes and then kept; TryIntegrateUnboundLib
        /// also assigns the manager type.
        /// </summary>
        private static Type _unboundGameModeManagerType;
        private static PropertyInfo _gmmCurrentHandlerProp;

        /// <summary>
        /// Readers call this on first use, so callers never need to invoke it themselves; it has no
        /// locking.
        /// </summary>
        public static void EnsureInit()
        {
            if (_initialized)
            {
                return;
            }

            _initialized = true;

            Type playerType = typeof(Player);
            // Each chain tries the property name first and then the field variants, and the first
            // non-null result wins; for colorID a parameterless method is tried first, which
            // ReadIntMember can invoke.
            _playerIdMember = playerType.GetProperty("PlayerID", AnyMember) as MemberInfo
                ?? playerType.GetField("playerID", AnyMember)
                ?? playerType.GetField("m_playerID", AnyMember);
            _teamIdMember = playerType.GetProperty("TeamID", AnyMember) as MemberInfo
                ?? playerType.GetField("teamID", AnyMember)
                ?? playerType.GetField("m_teamID", AnyMember);
            _colorIdMember = playerType.GetMethod("colorID", AnyMember) as MemberInfo
                ?? playerType.GetProperty("ColorID", AnyMember) as MemberInfo
                ?? playerType.GetField("colorID", AnyMember);
            // Only ever read back as a PropertyInfo; it stays null when Player has no NickName
            // property.
            _playerNickProp = playerType.GetProperty("NickName", AnyMember);

            Type dataType = typeof(CharacterData);
            _maxHealthMember = dataType.GetProperty("MaxHealth", AnyMember) as MemberInfo
                ?? dataType.GetField("maxHealth", AnyMember)
                ?? dataType.GetField("m_maxHealth", AnyMember);

            Type hhType = typeof(HealthHandler);
            _hhPlayerField = hhType.GetField("player", AnyMember);
            _hhDataField = hhType.GetField("data", AnyMember);
            // Resolved on CharacterData, the type GetLastDamageSource receives, rather than on
            // HealthHandler.
            _cdLastSourceField = dataType.GetField("lastSourceOfDamage", AnyMember);

            Type cardType = typeof(CardInfo);
            _cardNameProp = cardType.GetProperty("CardName", AnyMember);
            _cardNameField = cardType.GetField("cardName", AnyMember);

            // isEscMenu may be static or instance; IsEscapeMenuOpen checks IsStatic to decide
            // whether it needs a handler object to read from.
            _escIsOpenField = typeof(EscapeMenuHandler).GetField("isEscMenu", AnyMember);
            // battleOngoing takes precedence in IsBattleOngoing; isPlaying is the fallback there
            // and the primary test in IsInMatch.
            _gmBattleOngoingField = typeof(GameManager).GetField("battleOngoing", AnyMember);
            _gmIsPlayingField = typeof(GameManager).GetField("isPlaying", AnyMember);

            Type armsRaceType = typeof(GM_ArmsRace);
            // The stakes evaluation reads the p1 fields for team 0 and the p2 fields for every
            // other team id.
            _armsRaceP1Rounds = armsRaceType.GetField("p1Rounds", AnyMember);
            _armsRaceP2Rounds = armsRaceType.GetField("p2Rounds", AnyMember);
            _armsRaceP1Points = armsRaceType.GetField("p1Points", AnyMember);
            _armsRaceP2Points = armsRaceType.GetField("p2Points", AnyMember);
            _armsRaceRoundsToWin = armsRaceType.GetField("roundsToWinGame", AnyMember);
            _armsRacePointsToWin = armsRaceType.GetField("pointsToWinRound", AnyMember);
        }

        /// <summary>
        /// Returns -1 for a null player, an unresolved member or a failed read, so callers treat a
        /// negative id as unknown.
        /// </summary>
        public static int GetPlayerId(Player player)
        {
            if (player == null)
            {
                return -1;
            }

            EnsureInit();
            return ReadIntMember(_playerIdMember, player, -1);
        }

        /// <summary>
        /// Same -1 contract as GetPlayerId; the colour and alive-team code fall back to the player
        /// id when this comes back negative.
        /// </summary>
        public static int GetTeamId(Player player)
        {
            if (player == null)
            {
                return -1;
            }

            EnsureInit();
            return ReadIntMember(_teamIdMember, player, -1);
        }

        /// <summary>
        /// Returns 100 when data is null, no member was resolved or the conversion fails;
        /// Convert.ToSingle reads int and float storage alike.
        /// </summary>
        public static float GetMaxHealth(CharacterData data)
        {
            if (data == null)
            {
                return 100f;
            }

            EnsureInit();
            try
            {
                PropertyInfo prop = _maxHealthMember as PropertyInfo;
                if (prop != null)
                {
                    return Convert.ToSingle(prop.GetValue(data, null));
                }

                FieldInfo field = _maxHealthMember as FieldInfo;
                if (field != null)
                {
                    return Convert.ToSingle(field.GetValue(data));
                }
            }
            catch
            {
            }

            return 100f;
        }

        /// <summary>
        /// Tries the handler's player field first, then the player on its data field, then a Player
        /// component on the same GameObject; the component lookup runs when both reflected paths
        /// give null or throw.
        /// </summary>
        public static Player GetPlayerFromHealthHandler(HealthHandler hh)
        {
            if (hh == null)
            {
                return null;
            }

            EnsureInit();
            try
            {
                if (_hhPlayerField != null)
                {
                    Player p = _hhPlayerField.GetValue(hh) as Player;
                    if (p != null)
                    {
                        return p;
                    }
                }

                if (_hhDataField != null)
                {
                    CharacterData d = _hhDataField.GetValue(hh) as CharacterData;
                    if (d != null)
                    {
                        return d.player;
                    }
                }
            }
            catch
            {
            }

            return hh.GetComponent<Player>();
        }

        /// <summary>
        /// Null when the field is missing, holds something other than a Player, or the read throws;
        /// the null-conditional skips GetValue entirely when the field was never found.
        /// </summary>
        public static Player GetLastDamageSource(CharacterData data)
        {
            if (data == null)
            {
                return null;
            }

            EnsureInit();
            try
            {
                return _cdLastSourceField?.GetValue(data) as Player;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Prefers the reflected data field and falls back to GetComponent, the same order
        /// GetPlayerFromHealthHandler uses for its data step.
        /// </summary>
        public static CharacterData GetDataFromHealthHandler(HealthHandler hh)
        {
            if (hh == null)
            {
                return null;
            }

            EnsureInit();
            try
            {
                if (_hhDataField != null)
                {
                    CharacterData d = _hhDataField.GetValue(hh) as CharacterData;
                    if (d != null)
                    {
                        return d;
                    }
                }
            }
            catch
            {
            }

            return hh.GetComponent<CharacterData>();
        }

        /// <summary>True when this HUD instance should represent the local human player.</summary>
        public static bool IsLocalPlayer(Player player)
        {
            if (player == null)
            {
                return false;
            }

            try
            {
                // Uses the view cached on the character data when there is data, otherwise looks
                // for a PhotonView component on the player object.
                PhotonView pv = player.data != null ? player.data.view : player.GetComponent<PhotonView>();
                if (pv != null)
                {
                    // Treat Player 1 as local whenever we are not in an active networked room.
                    if (!PhotonNetwork.IsConnected || PhotonNetwork.OfflineMode)
                    {
                        return GetPlayerId(player) == 0;
                    }

                    return pv.IsMine;
                }
            }
            catch
            {
            }

            // Reached when there is no view or the check throws; player id 0 is then treated as
            // local whatever the connection state.
            return GetPlayerId(player) == 0;
        }

        /// <summary>
        /// Network nicknames are used only while connected and not in offline mode; offline play
        /// and missing nicks fall through to index labels, so player id 2 shows as PLAYER 3.
        /// </summary>
        public static string GetPlayerDisplayName(Player player)
        {
            if (player == null)
            {
                return "ARENA";
            }

            EnsureInit();
            try
            {
                // The PhotonView owner's nick is checked first; the reflected Player.NickName is a
                // second source under the same online-only condition.
                PhotonView pv = player.data != null ? player.data.view : player.GetComponent<PhotonView>();
                if (pv != null && pv.Owner != null && !string.IsNullOrWhiteSpace(pv.Owner.NickName))
                {
                    if (PhotonNetwork.IsConnected && !PhotonNetwork.OfflineMode)
                    {
                        return TruncateName(pv.Owner.NickName);
                    }
                }

                PropertyInfo nickProp = _playerNickProp as PropertyInfo;
                if (nickProp != null)
                {
                    string nick = nickProp.GetValue(player, null) as string;
                    if (!string.IsNullOrWhiteSpace(nick) && PhotonNetwork.IsConnected && !PhotonNetwork.OfflineMode)
                    {
                        return TruncateName(nick);
                    }
                }
            }
            catch
            {
            }

            // Both ids are read outside the try block, so a failed nickname lookup still produces
            // a label.
            int fighterIndex = GetPlayerId(player);
            int teamIndex = GetTeamId(player);

            // Offline: no network nick names, label fighters by index.
            if (!PhotonNetwork.IsConnected || PhotonNetwork.OfflineMode)
            {
                if (fighterIndex == 0)
                {
                    return "PLAYER 1";
                }

                if (fighterIndex == 1)
                {
                    return "PLAYER 2";
                }

                if (fighterIndex >= 0)
                {
                    return $"PLAYER {fighterIndex + 1}";
                }

                // Last resort: orange team (team 0) vs blue
                return teamIndex == 0 ? "ORANGE" : "BLUE";
            }

            // Online without a usable nick, a negative id gives the bare label; otherwise the
            // 1-based index is used.
            if (fighterIndex < 0)
            {
                return "PLAYER";
            }

            return $"PLAYER {fighterIndex + 1}";
        }

        /// <summary>
        /// Trims the name, then keeps it whole if it has up to 18 characters; a longer name becomes
        /// its first 17 characters plus an ellipsis, so the result never exceeds 18. Callers pass
        /// only non-blank strings.
        /// </summary>
        private static string TruncateName(string raw)
        {
            string trimmed = raw.Trim();
            if (trimmed.Length <= 18)
            {
                return trimmed;
            }

            return trimmed.Substring(0, 17) + "…";
        }

        /// <summary>
        /// Prefers the skin's winText colour, then its base colour, each made opaque. A colour is
        /// rejected when alpha is at most 0.1 or when r+g+b is at most 0.25 for winText or 0.15 for
        /// the base colour.
        /// </summary>
        public static Color GetPlayerAccentColor(Player player)
        {
            if (player == null)
            {
                // Null players get a fixed colour that is not one of the four palette entries
                // below.
                return new Color(0.95f, 0.32f, 0.28f, 1f);
            }

            try
            {
                PlayerSkin skin = player.GetTeamColors();
                if (skin != null)
                {
                    Color c = skin.winText;
                    if (c.a > 0.1f && c.r + c.g + c.b > 0.25f)
                    {
                        return new Color(c.r, c.g, c.b, 1f);
                    }

                    c = skin.color;
                    if (c.a > 0.1f && c.r + c.g + c.b > 0.15f)
                    {
                        return new Color(c.r, c.g, c.b, 1f);
                    }
                }
            }
            catch
            {
            }

            // The palette fallback is indexed by team id, or by player id when the team is
            // unknown. Math.Abs keeps -1 in range, so a player with both ids unknown maps to entry
            // 1, and team 6 maps to entry 2.
            int teamId = GetTeamId(player);
            if (teamId < 0)
            {
                teamId = GetPlayerId(player);
            }

            switch (Math.Abs(teamId) % 4)
            {
                case 0:
                    return new Color(1f, 0.6f, 0.18f, 1f);
                case 1:
                    return new Color(0.24f, 0.67f, 1f, 1f);
                case 2:
                    return new Color(0.95f, 0.28f, 0.45f, 1f);
                default:
                    return new Color(0.3f, 0.88f, 0.52f, 1f);
            }
        }

        /// <summary>
        /// Treats the last entry of currentCards as the latest card. The name comes from CardName,
        /// then cardName, then the GameObject name with Unity's (Clone) suffix removed. Returns an
        /// empty string for an empty hand or any failure.
        /// </summary>
        public static string GetLatestCardName(Player player)
        {
            if (player == null || player.data == null)
            {
                return string.Empty;
            }

            EnsureInit();
            try
            {
                List<CardInfo> cards = player.data.currentCards;
                if (cards != null && cards.Count > 0)
                {
                    CardInfo card = cards[cards.Count - 1];
                    if (card != null)
                    {
                        if (_cardNameProp != null)
                        {
                            string n = _cardNameProp.GetValue(card, null) as string;
                            if (!string.IsNullOrWhiteSpace(n))
                            {
                                return n.Trim();
                            }
                        }

                        if (_cardNameField != null)
                        {
                            string n = _cardNameField.GetValue(card) as string;
                            if (!string.IsNullOrWhiteSpace(n))
                            {
                                return n.Trim();
                            }
                        }

                        return card.name.Replace("(Clone)", "").Trim();
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        /// <summary>
        /// A static flag is read directly; an instance flag is read from the EscapeMenuHandler that
        /// FindObjectOfType returns. Returns false when neither is available or the bool cast
        /// throws.
        /// </summary>
        public static bool IsEscapeMenuOpen()
        {
            EnsureInit();
            try
            {
                if (_escIsOpenField != null && _escIsOpenField.IsStatic)
                {
                    return (bool)_escIsOpenField.GetValue(null);
                }

                EscapeMenuHandler esc = UnityEngine.Object.FindObjectOfType<EscapeMenuHandler>();
                if (esc != null && _escIsOpenField != null)
                {
                    return (bool)_escIsOpenField.GetValue(esc);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns false when there is no GameManager instance or neither flag was found; a field
        /// that is not a bool makes the cast throw, and the catch turns that into false.
        /// </summary>
        public static bool IsBattleOngoing()
        {
            EnsureInit();
            try
            {
                GameManager gm = GameManager.instance;
                if (gm == null)
                {
                    return false;
                }

                if (_gmBattleOngoingField != null)
                {
                    return (bool)_gmBattleOngoingField.GetValue(gm);
                }

                if (_gmIsPlayingField != null)
                {
                    return (bool)_gmIsPlayingField.GetValue(gm);
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>True while a game is playing or players exist.</summary>
        public static bool IsInMatch()
        {
            // Returns true when isPlaying is set; otherwise any non-empty player list counts as in
            // a match, even when no game is playing.
            EnsureInit();
            try
            {
                GameManager gm = GameManager.instance;
                if (gm == null)
                {
                    return false;
                }

                if (_gmIsPlayingField != null && (bool)_gmIsPlayingField.GetValue(gm))
                {
                    return true;
                }

                PlayerManager pm = PlayerManager.instance;
                return pm != null && pm.players != null && pm.players.Count > 0;
            }
            catch
            {
            }

            return false;
        }

        public static bool IsCardPickOpen()
        {
            // Any exception while reading the CardChoice instance gives false.
            try
            {
                CardChoice cc = CardChoice.instance;
                return cc != null && cc.IsPicking;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>True when the local human is the one selecting a card right now.</summary>
        public static bool IsLocalPlayerPickingCard()
        {
            // Offline, every active pick counts as local. Online, pickrID is compared with the
            // player id, and a matching player that is also locally owned makes this return true.
            try
            {
                CardChoice cc = CardChoice.instance;
                if (cc == null || !cc.IsPicking)
                {
                    return false;
                }

                if (!PhotonNetwork.IsConnected || PhotonNetwork.OfflineMode)
                {
                    return true;
                }

                int pickerId = cc.pickrID;
                PlayerManager pm = PlayerManager.instance;
                if (pm != null && pm.players != null)
                {
                    foreach (Player p in pm.players)
                    {
                        if (p == null)
                        {
                            continue;
                        }

                        if (GetPlayerId(p) == pickerId)
                        {
                            if (IsLocalPlayer(p))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>Distinct teams with non-dead players remaining.</summary>
        public static int CountAliveTeams(Player excludingVictim)
        {
            // Skips null players, the excluded victim, players without data and players already
            // dead; a player with no team id counts as its own team by player id. Survivors on
            // teams 0 and 0 give 1; on teams 0 and 1 they give 2.
            try
            {
                PlayerManager pm = PlayerManager.instance;
                if (pm == null || pm.players == null)
                {
                    return 0;
                }

                HashSet<int> teams = new HashSet<int>();
                foreach (Player p in pm.players)
                {
                    if (p == null || p == excludingVictim || p.data == null || p.data.dead)
                    {
                        continue;
                    }

                    int teamId = GetTeamId(p);
                    if (teamId < 0)
                    {
                        teamId = GetPlayerId(p);
                    }

                    teams.Add(teamId);
                }

                return teams.Count;
            }
            catch
            {
            }

            // An exception counts as zero teams, which EvaluateRoundAndMatchStakes treats like a
            // single team remaining.
            return 0;
        }

        /// <summary>
        /// Detect critical round/match stakes before Rounds resets the round.
        /// When UnboundLib is present, uses GameModeManager team scores.
        /// </summary>
        public static void EvaluateRoundAndMatchStakes(Player victim, Player killer, out bool isRoundDecider, out bool isMatchDecider)
        {
            // Both flags stay false unless at most one team survives the victim; more than one
            // surviving team means the round continues.
            isRoundDecider = false;
            isMatchDecider = false;
            EnsureInit();

            if (CountAliveTeams(victim) > 1)
            {
                return;
            }

            // The winning team is the killer's team when the killer is not the victim. Self-kills
            // and killer-less deaths take the team of the first living non-victim player instead.
            // It stays -1 when nobody qualifies, and then both scoring paths leave the flags
            // false.
            int winningTeam = -1;
            if (killer != null && killer != victim)
            {
                winningTeam = GetTeamId(killer);
            }
            else
            {
                try
                {
                    PlayerManager pm = PlayerManager.instance;
                    if (pm != null && pm.players != null)
                    {
                        foreach (Player p in pm.players)
                        {
                            if (p != null && p != victim && p.data != null && !p.data.dead)
                            {
                                winningTeam = GetTeamId(p);
                                break;
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // UnboundLib scores take precedence; the ArmsRace fields are read only when that path
            // returns false.
            if (TryEvaluateUnboundStakes(winningTeam, out isRoundDecider, out isMatchDecider))
            {
                return;
            }

            try
            {
                GM_ArmsRace ra = GM_ArmsRace.instance;
                if (ra != null && winningTeam >= 0)
                {
                    // With the defaults, team 1 holding 1 point and 4 rounds gives 1+1 >= 2, so
                    // the kill decides the round, and 4+1 >= 5, so it also decides the match.
                    int p1Rounds = ReadIntField(_armsRaceP1Rounds, ra, 0);
                    int p2Rounds = ReadIntField(_armsRaceP2Rounds, ra, 0);
                    int p1Points = ReadIntField(_armsRaceP1Points, ra, 0);
                    int p2Points = ReadIntField(_armsRaceP2Points, ra, 0);
                    int roundsToWin = Math.Max(1, ReadIntField(_armsRaceRoundsToWin, ra, 5));
                    int pointsToWin = Math.Max(1, ReadIntField(_armsRacePointsToWin, ra, 2));

                    // Team 0 maps to the p1 counters and any other team id maps to p2.
                    int winnerPoints = winningTeam == 0 ? p1Points : p2Points;
                    int winnerRounds = winningTeam == 0 ? p1Rounds : p2Rounds;

                    if (winnerPoints + 1 >= pointsToWin)
                    {
                        isRoundDecider = true;
                        if (winnerRounds + 1 >= roundsToWin)
                        {
                            isMatchDecider = true;
                        }
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads UnboundLib GameModeManager team score via reflection (optional dependency).
        /// </summary>
        private static bool TryEvaluateUnboundStakes(int winningTeam, out bool isRoundDecider, out bool isMatchDecider)
        {
            // Returns true once a handler, GetTeamScore and Settings were all resolved, even if
            // neither flag ends up set; false tells the caller to use the ArmsRace fallback.
            isRoundDecider = false;
            isMatchDecider = false;
            if (winningTeam < 0)
            {
                return false;
            }

            try
            {
                if (_unboundGameModeManagerType == null)
                {
                    // Cached once found; while UnboundLib is absent the cache stays null, so the
                    // type lookup repeats on every call.
                    _unboundGameModeManagerType = AccessTools.TypeByName("UnboundLib.GameModes.GameModeManager");
                }

                if (_unboundGameModeManagerType == null)
                {
                    return false;
                }

                if (_gmmCurrentHandlerProp == null)
                {
                    _gmmCurrentHandlerProp = _unboundGameModeManagerType.GetProperty("CurrentHandler", AnyMember);
                }

                // CurrentHandler is read as a static property; a missing property or no current
                // handler returns false.
                object handler = _gmmCurrentHandlerProp?.GetValue(null, null);
                if (handler == null)
                {
                    return false;
                }

                Type handlerType = handler.GetType();
                // Resolved on the handler's runtime type on every call, not cached.
                MethodInfo getTeamScore = handlerType.GetMethod("GetTeamScore", AnyMember);
                PropertyInfo settingsProp = handlerType.GetProperty("Settings", AnyMember);
                if (getTeamScore == null || settingsProp == null)
                {
                    return false;
                }

                object score = getTeamScore.Invoke(handler, new object[] { winningTeam });
                // Settings must implement IDictionary; missing keys default to 2 points per round
                // and 5 rounds per game, the same values as the ArmsRace fallback.
                IDictionary settings = settingsProp.GetValue(handler, null) as IDictionary;
                if (score == null || settings == null)
                {
                    return false;
                }

                Type scoreType = score.GetType();
                // The score object may expose points and rounds as fields or as properties; values
                // that cannot be read count as zero.
                MemberInfo pointsMember = scoreType.GetField("points", AnyMember)
                    ?? scoreType.GetProperty("points", AnyMember) as MemberInfo;
                MemberInfo roundsMember = scoreType.GetField("rounds", AnyMember)
                    ?? scoreType.GetProperty("rounds", AnyMember) as MemberInfo;

                int winnerPoints = ReadIntMember(pointsMember, score, 0);
                int winnerRounds = ReadIntMember(roundsMember, score, 0);
                int pointsToWin = settings.Contains("pointsToWinRound")
                    ? Convert.ToInt32(settings["pointsToWinRound"])
                    : 2;
                int roundsToWin = settings.Contains("roundsToWinGame")
                    ? Convert.ToInt32(settings["roundsToWinGame"])
                    : 5;

                // Same +1 test as the ArmsRace path, counting the point this kill is about to
                // award.
                if (winnerPoints + 1 >= Math.Max(1, pointsToWin))
                {
                    isRoundDecider = true;
                    if (winnerRounds + 1 >= Math.Max(1, roundsToWin))
                    {
                        isMatchDecider = true;
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Optional soft dependency: register as a client-side mod with UnboundLib when installed.
        /// Uses reflection so the mod still loads without Unbound.
        /// </summary>
        public static void TryIntegrateUnboundLib(string pluginGuid, Action onToggleSettings, Action<string> onLifecycleHook)
        {
            // Only the first call does any work; later calls return at once, even when the first
            // attempt failed.
            if (_unboundChecked)
            {
                return;
            }

            _unboundChecked = true;

            try
            {
                Type unboundType = AccessTools.TypeByName("UnboundLib.Unbound");
                if (unboundType == null)
                {
                    return;
                }

                // Registration, menu and hooks are separate steps, each run only if its method is
                // found; any exception stops the remaining steps and logs a warning.
                MethodInfo registerClient = unboundType.GetMethod(
                    "RegisterClientSideMod",
                    BindingFlags.Public | BindingFlags.Static);
                if (registerClient != null)
                {
                    registerClient.Invoke(null, new object[] { pluginGuid });
                    _unboundRegistered = true;
                    KillCamPlugin.Log?.LogInfo("Registered as client-side mod with UnboundLib.");
                }

                if (onToggleSettings != null)
                {
                    // Register a menu button that toggles KillCam settings.
                    MethodInfo registerMenu = unboundType.GetMethod(
                        "RegisterMenu",
                        BindingFlags.Public | BindingFlags.Static,
                        null,
                        new[]
                        {
                            typeof(string),
                            typeof(UnityEngine.Events.UnityAction),
                            typeof(Action<GameObject>),
                            typeof(GameObject),
                            typeof(bool)
                        },
                        null);

                    // Only the exact five-parameter overload matches; the setup callback does
                    // nothing, and null is passed as the fourth argument.
                    if (registerMenu != null)
                    {
                        // Wraps the Action in a UnityAction so it matches the reflected parameter
                        // type.
                        UnityEngine.Events.UnityAction clickHandler = new UnityEngine.Events.UnityAction(() => onToggleSettings());
                        Action<GameObject> setupMenu = delegate(GameObject _) { };
                        registerMenu.Invoke(null, new object[] { "KillCam", clickHandler, setupMenu, null, true });
                    }
                }

                // Optional hook into game mode lifecycle events.
                _unboundGameModeManagerType = AccessTools.TypeByName("UnboundLib.GameModes.GameModeManager");
                // The type assigned just above is the same cache the stakes evaluation reuses.
                // AddHook is matched by its exact (string, Func<handler, IEnumerator>) signature,
                // which is built at runtime because the handler interface is known only through
                // reflection.
                if (_unboundGameModeManagerType != null && onLifecycleHook != null)
                {
                    Type handlerType = AccessTools.TypeByName("UnboundLib.GameModes.IGameModeHandler");
                    if (handlerType != null)
                    {
                        MethodInfo addHook = _unboundGameModeManagerType.GetMethod(
                            "AddHook",
                            BindingFlags.Public | BindingFlags.Static,
                            null,
                            new[] { typeof(string), typeof(Func<,>).MakeGenericType(handlerType, typeof(IEnumerator)) },
                            null);

                        if (addHook != null)
                        {
                            // Each hook name gets its own bridge bound to that name, so the
                            // callback is told which event fired.
                            string[] hookNames = { "PointStart", "BattleStart", "PointEnd", "RoundEnd", "PickStart", "GameStart", "GameEnd" };
                            foreach (string hookName in hookNames)
                            {
                                UnboundHookBridge bridge = new UnboundHookBridge(hookName, onLifecycleHook);
                                // CreateDelegate binds each bridge instance to Invoke; its object
                                // parameter accepts the reference-typed handler parameter through
                                // delegate contravariance.
                                MethodInfo invokeMethod = typeof(UnboundHookBridge).GetMethod("Invoke", AnyMember);
                                Delegate del = Delegate.CreateDelegate(
                                    typeof(Func<,>).MakeGenericType(handlerType, typeof(IEnumerator)),
                                    bridge,
                                    invokeMethod);
                                addHook.Invoke(null, new object[] { hookName, del });
                            }

                            KillCamPlugin.Log?.LogInfo("Hooked UnboundLib GameModeManager lifecycle events.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                KillCamPlugin.Log?.LogWarning("Optional UnboundLib integration skipped: " + ex.Message);
            }
        }

        /// <summary>
        /// True only after RegisterClientSideMod was invoked without an exception.
        /// </summary>
        public static bool IsUnboundRegistered => _unboundRegistered;

        /// <summary>
        /// Adapts the string callback to the coroutine-returning shape that AddHook expects.
        /// </summary>
        private sealed class UnboundHookBridge
        {
            private readonly string _hookName;
            private readonly Action<string> _callback;

            public UnboundHookBridge(string hookName, Action<string> callback)
            {
                _hookName = hookName;
                _callback = callback;
            }

            /// <summary>
            /// As an iterator, its body runs only when the returned enumerator is first advanced;
            /// it then fires the callback and ends, and any exception from the callback is
            /// swallowed.
            /// </summary>
            public IEnumerator Invoke(object _handler)
            {
                try
                {
                    _callback?.Invoke(_hookName);
                }
                catch
                {
                }

                yield break;
            }
        }

        /// <summary>
        /// Handles all three shapes a cached member can take; methods are invoked only when they
        /// take no parameters. Convert.ToInt32 rounds fractional values half to even, so 2.5 reads
        /// as 2.
        /// </summary>
        private static int ReadIntMember(MemberInfo member, object target, int fallback)
        {
            if (member == null || target == null)
            {
                return fallback;
            }

            try
            {
                PropertyInfo prop = member as PropertyInfo;
                if (prop != null)
                {
                    return Convert.ToInt32(prop.GetValue(target, null));
                }

                FieldInfo field = member as FieldInfo;
                if (field != null)
                {
                    return Convert.ToInt32(field.GetValue(target));
                }

                MethodInfo method = member as MethodInfo;
                if (method != null && method.GetParameters().Length == 0)
                {
                    return Convert.ToInt32(method.Invoke(target, null));
                }
            }
            catch
            {
            }

            return fallback;
        }

        /// <summary>
        /// Field-only variant used for the ArmsRace counters; a null field, a null target or a
        /// failed conversion returns the fallback.
        /// </summary>
        private static int ReadIntField(FieldInfo field, object target, int fallback)
        {
            if (field == null || target == null)
            {
                return fallback;
            }

            try
            {
                return Convert.ToInt32(field.GetValue(target));
            }
            catch
            {
                return fallback;
            }
        }
    }
}
