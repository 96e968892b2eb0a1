/*
 * Remembers the latest hit on each player and each player's last killer, and turns a knockout into
 * replay metadata with up to three badges. RecordDamage is fed every hit, BuildKillMetadata runs
 * at the knockout, and the reset methods clear state between points and matches. Both methods key
 * players by GetPlayerId and fall back to the instance ID when it is negative, so their keys
 * match.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KillCam
{
    public sealed class CombatTracker
    {
        private sealed class DamageRecord
        {
            public Player Attacker;
            public float DamageAmount;
            public Vector2 HitPosition;
            public Vector2 AttackerPosition;
            public float Time;
        }

        /// <summary>
        /// Only the latest hit per victim is kept, because each new hit overwrites the earlier
        /// record.
        /// </summary>
        private readonly Dictionary<int, DamageRecord> _lastDamageByVictimId = new Dictionary<int, DamageRecord>();
        /// <summary>
        /// Maps each victim id to the id of whoever last knocked them out, for the revenge badge.
        /// </summary>
        private readonly Dictionary<int, int> _lastKillerOfVictimId = new Dictionary<int, int>();

        public void ResetMatch()
        {
            _lastDamageByVictimId.Clear();
            _lastKillerOfVictimId.Clear();
        }

        /// <summary>
        /// The killer history is kept so that revenge can span points within a match.
        /// </summary>
        public void ResetPoint()
        {
            _lastDamageByVictimId.Clear();
        }

        public void RecordDamage(HealthHandler target, Vector2 damage, Vector2 hitPosition, Player damagingPlayer)
        {
            if (target == null) return;
            Player victim = RoundsCompat.GetPlayerFromHealthHandler(target);
            if (victim == null) return;
            int victimId = RoundsCompat.GetPlayerId(victim);
            if (victimId < 0) victimId = victim.GetInstanceID();

            float mag = damage.magnitude;
            // A hit with magnitude 0.01 or less is ignored and does not replace an earlier real
            // hit.
            if (mag <= 0.01f) return;

            // With no attacker, the hit position stands in for the attacker position.
            Vector2 attackerPos = damagingPlayer != null ? (Vector2)damagingPlayer.transform.position : hitPosition;
            _lastDamageByVictimId[victimId] = new DamageRecord
            {
                Attacker = damagingPlayer,
                DamageAmount = mag,
                HitPosition = hitPosition,
                AttackerPosition = attackerPos,
                Time = UnityEngine.Time.unscaledTime
            };
        }

        public KillEventMetadata BuildKillMetadata(HealthHandler victimHandler)
        {
            var meta = new KillEventMetadata();
            meta.ImpactRealtime = Time.unscaledTime;
            meta.CapturedUtc = DateTime.UtcNow;

            if (victimHandler == null) return meta;
            Player victim = RoundsCompat.GetPlayerFromHealthHandler(victimHandler);
            var data = RoundsCompat.GetDataFromHealthHandler(victimHandler);
            if (victim == null) return meta;

            int victimId = RoundsCompat.GetPlayerId(victim);
            if (victimId < 0) victimId = victim.GetInstanceID();
            meta.VictimName = RoundsCompat.GetPlayerDisplayName(victim);
            meta.VictimColor = RoundsCompat.GetPlayerAccentColor(victim);
            meta.IsLocalVictim = RoundsCompat.IsLocalPlayer(victim);

            DamageRecord record;
            _lastDamageByVictimId.TryGetValue(victimId, out record);
            // A hit older than 4 s of unscaled time no longer counts, and the game's last damage
            // source is asked instead.
            bool hasFreshDamage = record != null && (Time.unscaledTime - record.Time) <= 4f;

            Player killer = hasFreshDamage ? record.Attacker : null;
            if (killer == null && data != null) killer = RoundsCompat.GetLastDamageSource(data);

            Vector2 victimPos = victim.transform.position;

            // A knockout with no attributable attacker is treated as a ring-out or hazard.
            if (killer == null)
            {
                meta.IsHazardOrRingOut = true;
                meta.KillerName = "RING-OUT";
                meta.KillerColor = new Color(0.95f, 0.30f, 0.32f, 1f);
                meta.Badges.Add("RING-OUT");
            }
            else if (killer == victim)
            {
                meta.IsSelfKill = true;
                meta.KillerName = meta.VictimName;
                meta.KillerColor = meta.VictimColor;
                meta.IsLocalKiller = meta.IsLocalVictim;
                if (hasFreshDamage) meta.LethalDamage = record.DamageAmount;
                meta.Badges.Add("SELF-KO");
            }
            else
            {
                meta.KillerName = RoundsCompat.GetPlayerDisplayName(killer);
                meta.KillerColor = RoundsCompat.GetPlayerAccentColor(killer);
                meta.IsLocalKiller = RoundsCompat.IsLocalPlayer(killer);
                meta.KillerLatestCard = RoundsCompat.GetLatestCardName(killer);

                // The killer's position when the lethal hit landed is preferred, because they may
                // have moved since.
                Vector2 killerPos = hasFreshDamage && record.Attacker == killer
                    ? record.AttackerPosition
                    : (Vector2)killer.transform.position;
                meta.DistanceMeters = Vector2.Distance(killerPos, victimPos);

                if (hasFreshDamage) meta.LethalDamage = record.DamageAmount;

                if (killer.data != null)
                {
                    float maxHp = Mathf.Max(1f, RoundsCompat.GetMaxHealth(killer.data));
                    meta.KillerHealthFraction = Mathf.Clamp01(killer.data.health / maxHp);
                }

                int killerId = RoundsCompat.GetPlayerId(killer);
                if (killerId < 0) killerId = killer.GetInstanceID();
                int revengeVictim;
                // For example, A knocks out B, which stores B→A. When B later knocks out A, the
                // lookup for B finds A, the victim, so it counts as revenge, and A→B is then
                // stored.
                if (_lastKillerOfVictimId.TryGetValue(killerId, out revengeVictim) && revengeVictim == victimId)
                    meta.IsRevenge = true;
                _lastKillerOfVictimId[victimId] = killerId;

                float maxHealth = data != null ? Mathf.Max(1f, RoundsCompat.GetMaxHealth(data)) : 100f;
                // With max health 100, the overkill threshold is max(120, 135) = 135 damage.
                // Without victim data, max health is taken as 100.
                if (meta.LethalDamage >= Mathf.Max(120f, maxHealth * 1.35f)) meta.Badges.Add("OVERKILL");
                // A distance of 18 or more is a long shot and 0.1 to 3.5 is point blank. A
                // distance of 0 or less gets neither badge.
                if (meta.DistanceMeters >= 18f) meta.Badges.Add("LONGSHOT");
                else if (meta.DistanceMeters > 0.1f && meta.DistanceMeters <= 3.5f) meta.Badges.Add("POINT BLANK");
                // Clutch means the killer kept more than 0.1% and at most 25% of their max health.
                if (meta.KillerHealthFraction > 0.001f && meta.KillerHealthFraction <= 0.25f) meta.Badges.Add("CLUTCH");
                if (meta.IsRevenge) meta.Badges.Add("REVENGE");
            }

            bool roundDecider;
            bool matchDecider;
            RoundsCompat.EvaluateRoundAndMatchStakes(victim, killer, out roundDecider, out matchDecider);
            meta.IsRoundDecider = roundDecider;
            meta.IsMatchDecider = matchDecider;
            // Decider badges go first so that the trim to three badges below never drops them.
            if (matchDecider) meta.Badges.Insert(0, "FINAL KILL");
            else if (roundDecider) meta.Badges.Insert(0, "ROUND DECIDER");

            if (meta.Badges.Count > 3) meta.Badges.RemoveRange(3, meta.Badges.Count - 3);
            return meta;
        }
    }
}
