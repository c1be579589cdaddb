/*
 * Defines the plain data types that a drone snapshot carries as JSON, and the rules applied to
 * them. DroneProtocol.Valid checks a received snapshot against range, size and consistency limits.
 * DroneRules holds tuning constants and the clamping helpers used for distance, noise, anchor
 * strength, cable and reel lengths, drain and damping. It also manages the Pairs token store:
 * "__next" holds a counter, "pendingA/" and "pendingB/" keys hold waiting serials, and native item
 * names map to assigned tokens.
 */
using System;
using System.Collections.Generic;

namespace Lorrato.RepoUtilityDrones {
    public sealed class DroneState {
        public int Drone, Target, Token, State, Mode;
        public DroneKind Kind;
        public bool Attached, Powered;
        public DroneTargetType TargetType;
        public float X, Y, Z, Battery;
        /// <summary>
        /// Valid requires -1 here for an attached drone with a player target, and an index of 0 or
        /// more for any other attached drone.
        /// </summary>
        public int Collider = -1;
    }
    public sealed class LinkAnchorState {
        public int Token, TargetA, TargetB;
        public float Ax, Ay, Az, Bx, By, Bz, Length;
    }
    public sealed class DroneSnapshot {
        public int Sequence;
        public double Time;
        public float MaxDistance, Noise;
        /// <summary>
        /// Valid accepts Epoch only as a 32-digit GUID in "N" form, so it must be set before the
        /// snapshot is sent.
        /// </summary>
        public string Epoch = "", Scene = "";
        public float Anchor = 1f;
        public List<DroneState> Drones = new List<DroneState>();
        /// <summary>
        /// Keys are "__next", a native link name ending in "/number", or "pendingA/" or "pendingB/"
        /// followed by a serial, and every value must be positive.
        /// </summary>
        public Dictionary<string, int> Pairs = new Dictionary<string, int>();
        public List<LinkAnchorState> Links = new List<LinkAnchorState>();
    }

    public static class DroneProtocol {
        /// <summary>
        /// These bounds match the clamps in DroneRules.Distance, Noise and AnchorStrength.
        /// </summary>
        const float MinimumDistance = 1f, MaximumDistance = 12f;
        const float MinimumNoise = .01f, MaximumNoise = .35f, MinimumAnchor = .25f, MaximumAnchor = 2.5f;
        public static bool Valid(DroneSnapshot snapshot, double now) {
            // Header checks come first: a positive Sequence, a Time inside the SnapshotTime
            // window, bounded scalar settings, and caps of 256 drones, 512 pairs and 128 links.
            if (snapshot == null || snapshot.Epoch == null || snapshot.Epoch.Length != 32 || !Guid.TryParseExact(snapshot.Epoch, "N", out _) ||
                snapshot.Scene == null || snapshot.Scene.Length > 80 ||
                snapshot.Sequence <= 0 || !DroneRules.SnapshotTime(snapshot.Time, now) ||
                !DroneRules.Finite(snapshot.MaxDistance) || snapshot.MaxDistance < MinimumDistance ||
                snapshot.MaxDistance > MaximumDistance || !DroneRules.Finite(snapshot.Noise) ||
                snapshot.Noise < MinimumNoise || snapshot.Noise > MaximumNoise ||
                !DroneRules.Finite(snapshot.Anchor) || snapshot.Anchor < MinimumAnchor ||
                snapshot.Anchor > MaximumAnchor || snapshot.Drones == null || snapshot.Drones.Count > 256 ||
                snapshot.Pairs == null || snapshot.Pairs.Count > 512 || snapshot.Links == null || snapshot.Links.Count > 128) {
                return false;
            }
            // HashSet.Add returns false on a repeated drone id, which rejects the whole snapshot.
            var ids = new HashSet<int>();
            foreach (var drone in snapshot.Drones) {
                // An attached drone needs a target, power, battery above 0 and State 2 or 3. Only
                // Silencer and GhostValue may target players, and only link drones may carry a
                // nonzero Token. The Kind and TargetType checks treat LinkA to Escort and Enemy to
                // Player as the allowed enum spans.
                if (drone == null || drone.Drone <= 0 || drone.Target < 0 || !ids.Add(drone.Drone) || drone.Token < 0 ||
                    drone.Kind < DroneKind.LinkA || drone.Kind > DroneKind.Escort ||
                    drone.TargetType < DroneTargetType.Enemy || drone.TargetType > DroneTargetType.Player ||
                    drone.TargetType == DroneTargetType.Player && !DroneRules.PlayerTarget(drone.Kind) ||
                    !DroneRules.ValidAnchorMode(drone.Kind, drone.Attached, drone.Mode) ||
                    drone.Attached && (drone.Target == 0 || !drone.Powered || drone.TargetType == DroneTargetType.Player && drone.Collider != -1 ||
                        drone.TargetType != DroneTargetType.Player && drone.Collider < 0 || drone.Battery <= 0f || drone.State != 2 && drone.State != 3) ||
                    !DroneRules.Link(drone.Kind) && drone.Token != 0 ||
                    drone.State < 0 || drone.State > 4 || drone.Collider < -1 ||
                    !Coordinate(drone.X) || !Coordinate(drone.Y) || !Coordinate(drone.Z) ||
                    !DroneRules.Finite(drone.Battery) || drone.Battery < 0f || drone.Battery > 100f) return false;
            }
            foreach (var entry in snapshot.Pairs) {
                // "__next" passes with only this check, as long as it has a positive value.
                if (entry.Value <= 0 || entry.Key == null || entry.Key.Length > 100) return false;
                if (entry.Key == "__next") continue;
                // A native name needs a positive integer after its last slash, so "Item Utility
                // Link A/3" yields ordinal 3.
                if (DroneRules.NativeName(entry.Key)) {
                    if (!int.TryParse(entry.Key.Substring(entry.Key.LastIndexOf('/') + 1), out var ordinal) || ordinal <= 0) return false;
                } else if (entry.Key.StartsWith("pendingA/", StringComparison.Ordinal) ||
                    entry.Key.StartsWith("pendingB/", StringComparison.Ordinal)) {
                    // Substring(9) skips the 9-character prefix, so "pendingB/12" yields 12. Any
                    // key matching none of these forms fails the snapshot.
                    if (!int.TryParse(entry.Key.Substring(9), out var serial) || serial <= 0) return false;
                } else return false;
            }
            var linkIds = new HashSet<int>();
            foreach (var link in snapshot.Links) {
                // Link tokens must be nonzero and unique, and the two targets must be distinct and
                // positive. Length must lie between MinimumCable and this snapshot's MaxDistance.
                if (link == null || link.Token == 0 || !linkIds.Add(link.Token) || link.TargetA <= 0 || link.TargetB <= 0 ||
                    link.TargetA == link.TargetB || !Coordinate(link.Ax) || !Coordinate(link.Ay) || !Coordinate(link.Az) ||
                    !Coordinate(link.Bx) || !Coordinate(link.By) || !Coordinate(link.Bz) || !DroneRules.Finite(link.Length) ||
                    link.Length < DroneRules.MinimumCable || link.Length > snapshot.MaxDistance) return false;
            }
            return true;
        }
        /// <summary>
        /// Each axis must be finite and strictly within ±1000.
        /// </summary>
        static bool Coordinate(float value) { return DroneRules.Finite(value) && Math.Abs(value) < 1000f; }
    }

    public static class DroneRules {
        public const string LinkAName = "Item Utility Link A", LinkBName = "Item Utility Link B", AnchorName = "Item Utility Anchor", EscortName = "Item Utility Escort";

        public const float MinimumCable = .65f, CableSlack = .2f;
        public const float ReelSpeed = 1.5f, ReelMinimum = .9f, ReelSwingDamp = 4f;
        public const float GhostPlayerDrain = 1f, AnchorEnemySpeed = .5f, LinkAutoRadius = 4f;
        public const float EscortSpeed = 1.6f, EscortReturnSpeed = 3f, EscortHover = .7f;
        public const float EscortCornerReach = .6f, EscortArrive = .9f, EscortOwnerReach = 2.5f;
        public const float EscortStuckTime = 3f, EscortGiveUpTime = 12f, EscortReturnTimeout = 40f;
        public const float EscortDoorReach = 1.3f, EscortDoorSpin = 2.2f, EscortDoorOpenAngle = 70f;
        public const float EscortDoorFlipTime = 1f, EscortDoorGiveUpTime = 4f, EscortDoorBackOff = .7f;
        public const float EscortClimbMax = 1.2f, EscortClimbRate = .8f;
        public static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        public static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }
        /// <summary>
        /// Clamps to the range 1 to 12 and uses 6 for NaN or infinity, so 20 becomes 12.
        /// </summary>
        public static float Distance(float maximum) { return Finite(maximum) ? Math.Max(1f, Math.Min(12f, maximum)) : 6f; }
        public static int ShopValue(DroneKind kind) {
            if (Link(kind)) return 3000; // shared by LinkA and LinkB.
            switch (kind) {
                case DroneKind.Anchor: return 3200;
                case DroneKind.Escort: return 6000;
                case DroneKind.GhostValue: return 2000;
                default: return 2500;
            }
        }
        // The automatic link radius, capped by the cable distance rule.
        public static float LinkSearchRadius(float maximum) { return Math.Min(LinkAutoRadius, Distance(maximum)); }
        // Lower is better: a cart always wins, then the nearer partner.
        public static float PartnerScore(float distance, bool cart) { return (Finite(distance) ? distance : float.MaxValue) - (cart ? 100f : 0f); }
        // Vertical speed toward the owner's chest height, clamped to the reel speed.
        public static float EscortLift(float heightError) { return Finite(heightError) ? Math.Max(-ReelSpeed, Math.Min(ReelSpeed, heightError * 2.5f)) : 0f; }
        public static bool PlayerTarget(DroneKind kind) { return kind == DroneKind.Silencer || kind == DroneKind.GhostValue; }
        /// <summary>
        /// Strength is clamped to 0.25–2.5, then the multiplier 1 − 0.5·strength is kept within
        /// .25–.85. Strength 1 halves a speed of 4 to 2. Strength 0.25 gives .875, which is capped
        /// at .85. A non-positive or non-finite speed comes back unchanged.
        /// </summary>
        public static float EnemySpeed(float speed, float strength) {
            return Finite(speed) && speed > 0f ? speed * Math.Max(.25f, Math.Min(.85f, 1f - .5f * AnchorStrength(strength))) : speed;
        }
        /// <summary>
        /// Separation plus slack, kept between MinimumCable and Distance(maximum). Separation 3
        /// with maximum 6 gives 3.2, and separation 0 gives .65.
        /// </summary>
        public static float CableLength(float separation, float maximum) { return Math.Max(MinimumCable, Math.Min(Distance(maximum), (Finite(separation) ? Math.Max(0f, separation) : Distance(maximum)) + CableSlack)); }
        /// <summary>
        /// Shortens only while one end is held, the target is not an enemy, the inputs are finite,
        /// dt is positive and separation is at most .08 over the current length. Each call removes
        /// at most 1.5 × .05 = .075, so current 2 with dt .1 gives 1.925. A cable already under .9
        /// is never shortened.
        /// </summary>
        public static float ReelLength(float current, float separation, float dt, bool oneHeld, bool enemy) {
            return !oneHeld || enemy || !Finite(current) || !Finite(separation) || !Finite(dt) || dt <= 0f || separation > current + .08f ? current : Math.Max(Math.Min(current, ReelMinimum), current - ReelSpeed * Math.Min(dt, .05f));
        }
        /// <summary>
        /// Mass is scaled by .5, .85 or 1 depending on difficulty, then clamped to 1–2. Mass 3 at
        /// difficulty 1 gives 2.55, which is capped to 2, and a non-finite mass counts as 2.
        /// </summary>
        public static float EnemyDrain(float mass, int difficulty) { return Math.Max(1f, Math.Min(2f, (Finite(mass) ? Math.Max(0f, mass) : 2f) * (difficulty <= 0 ? .5f : difficulty == 1 ? .85f : 1f))); }
        public static float Noise(float value) { return Finite(value) ? Math.Max(.01f, Math.Min(.35f, value)) : 0.08f; }
        public static float AnchorStrength(float value) {
            return Finite(value) ? Math.Max(.25f, Math.Min(2.5f, value)) : 1f;
        }
        /// <summary>
        /// Gives the fraction 1 − e^(−rate·dt), with rate capped at 60 and dt capped at .1. Rate 4
        /// with dt .05 gives about .181, and bad input gives 0.
        /// </summary>
        public static float DampFactor(float rate, float dt) {
            return Finite(rate) && Finite(dt) && rate > 0f && dt > 0f ? 1f - (float)Math.Exp(-Math.Min(rate, 60f) * Math.Min(dt, .1f)) : 0f;
        }
        /// <summary>
        /// Modes 1–3 are allowed only for an attached Anchor drone, and every other case must use
        /// mode 0.
        /// </summary>
        public static bool ValidAnchorMode(DroneKind kind, bool attached, int mode) {
            return mode >= 0 && mode <= 3 && (kind == DroneKind.Anchor && attached || mode == 0); }

        public static bool Link(DroneKind k) { return k == DroneKind.LinkA || k == DroneKind.LinkB; }
        /// <summary>
        /// Accepts times up to 1 second ahead of now and less than 3 seconds old.
        /// </summary>
        public static bool SnapshotTime(double time, double now) { return Finite(time) && Finite(now) && time <= now + 1d && now - time < 3d; }
        public static bool NativeName(string name) { return name != null && name.Length < 100 && (name.StartsWith(LinkAName + "/", StringComparison.Ordinal) || name.StartsWith(LinkBName + "/", StringComparison.Ordinal)); }
        /// <summary>
        /// The first call on an empty store returns 1. A negative or maxed counter throws rather
        /// than wrapping.
        /// </summary>
        public static int NextToken(Dictionary<string, int> store) {
            int current = store.TryGetValue("__next", out var value) ? value : 0;
            if (current < 0 || current == int.MaxValue) throw new InvalidOperationException("Invalid pair sequence");
            store["__next"] = ++current; return current; }
        /// <summary>
        /// Returns an existing positive mapping for the name. Otherwise it takes the lowest pending
        /// serial for that side, removes that key and stores it under the name. With "pendingA/4"
        /// and "pendingA/2" present, the name gets 2. It returns 0 for a non-native name or when
        /// nothing is pending.
        /// </summary>
        public static int AssignPending(Dictionary<string, int> store, string name, bool a) {
            if (!NativeName(name)) return 0;
            if (store.TryGetValue(name, out var existing) && existing > 0) return existing;
            string prefix = a ? "pendingA/" : "pendingB/"; int chosen = int.MaxValue; string token = null;
            foreach (var entry in store) if (entry.Key.StartsWith(prefix, StringComparison.Ordinal)
                && int.TryParse(entry.Key.Substring(prefix.Length), out int serial) && serial > 0 && serial < chosen) {
                chosen = serial; token = entry.Key; }
            if (token == null) return 0; store.Remove(token); store[name] = chosen; return chosen; } }
}
