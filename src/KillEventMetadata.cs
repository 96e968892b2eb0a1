/*
 * Describes one captured kill or manual clip. Its defaults give an arena killer, a generic victim,
 * fixed colours and zeroed numbers until a caller overwrites them. Two derived properties turn the
 * flags into a banner title and a file-name tag, each checked in a fixed priority order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KillCam
{
    public sealed class KillEventMetadata
    {
        public string KillerName = "ARENA";
        public string VictimName = "PLAYER";
        public Color KillerColor = new Color(1f, 0.58f, 0.18f, 1f);
        public Color VictimColor = new Color(0.24f, 0.67f, 1f, 1f);
        public float LethalDamage = 0f;
        public float DistanceMeters = 0f;
        public bool IsSelfKill;
        public bool IsHazardOrRingOut;
        public bool IsLocalVictim;
        public bool IsLocalKiller;
        public bool IsRoundDecider;
        public bool IsMatchDecider;
        public bool IsManualClip;
        public bool IsRevenge;
        public float ImpactRealtime;
        public float KillerHealthFraction = 1f;
        public string KillerLatestCard = string.Empty;
        public List<string> Badges = new List<string>();
        /// <summary>
        /// The capture time is stamped in UTC when the instance is created.
        /// </summary>
        public DateTime CapturedUtc = DateTime.UtcNow;

        public string PrimaryBannerTitle
        {
            get
            {
                // The order sets priority, so a kill flagged as both match and round decider shows
                // FINAL KILLCAM, and a manual clip overrides both.
                if (IsManualClip) return "INSTANT CLIP";
                if (IsMatchDecider) return "FINAL KILLCAM";
                if (IsRoundDecider) return "ROUND KILLCAM";
                return "KILLCAM";
            }
        }

        public string FileTag
        {
            get
            {
                if (IsManualClip) return "clip";
                if (IsMatchDecider) return "final_kill";
                if (IsRoundDecider) return "round_ko";
                // Self-kill changes only the file tag, never the banner, and only when none of the
                // three higher flags are set.
                if (IsSelfKill) return "self_ko";
                return "killcam";
            }
        }
    }
}
