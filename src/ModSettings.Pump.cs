/*
 * Binds the Drain section of the config and declares the remaining settings as static Tunable
 * fields. BindDrain is called from Bind in the other part of this class, after the Effects entries
 * and before BindPump. Every numeric Drain entry gets an AcceptableValueRange, so BepInEx clamps
 * out-of-range file values to the nearest limit. The Tunable fields are static readonly, so each
 * is created once with the class rather than by Bind; several water settings chain SetFromConfigOf
 * with "WaterAndTarPools".
 */
using System;
using BepInEx.Configuration;
using KydlCore.Common;

namespace DrainTarPit
{
    internal static partial class ModSettings
    {
        // ------------------------------------------------------------------
        // Drain: the pump is the suction, the hoses carry tar or water
        // ------------------------------------------------------------------
        private static void BindDrain(ConfigFile c)
        {
            // DrainOn combines this switch with EnableAll, and an unbound entry counts as on.
            DrainEnable = c.Bind("Drain", "Enable", true,
                "Pumping liquid out of pits and pools. Off = a stroke moves nothing (the pump and the hoses can still be built and used).");
            // Range 5..30 with a default of 6, so 2 in the file is read as 5 and the entry never
            // holds less than five cubic meters.
            VolumePerStroke = c.Bind("Drain", "VolumePerStroke", 6.0f,
                new ConfigDescription("Cubic meters of liquid moved per pump stroke. Use the console command `dtp pits` to see how big the pits are.",
                    new AcceptableValueRange<float>(5f, 30f)));
            // Clamped to 0.25..8 m; for example, 12 in the file is read as 8.
            DrainRadius = c.Bind("Drain", "DrainRadius", 4.0f,
                new ConfigDescription("Meters around the strainer that tar is pulled from. The pull is strongest at the strainer and fades towards the edge, so the pit gets a funnel instead of a flat hole; tar outside the radius flows in.",
                    new AcceptableValueRange<float>(0.25f, 8f)));
            // Zero is inside the range and is the straight-under-the-tip case; 5 in the file
            // becomes 3.
            StrainerSearchRadius = c.Bind("Drain", "StrainerSearchRadius", 1.0f,
                new ConfigDescription("The strainer counts as 'in tar' if there is tar this close (m, sideways) to its tip, and pulls from the deepest tar around it. 0 = only straight under the tip.",
                    new AcceptableValueRange<float>(0f, 3f)));
            // A height above the surface, clamped to 0..2 m.
            StrainerReach = c.Bind("Drain", "StrainerReach", 0.5f,
                new ConfigDescription("How far (m) the strainer tip may hang ABOVE the liquid surface and still pump.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // The lower limit is 0.01 rather than 0, so the entry is never zero; 0 in the file is
            // read as 0.01.
            MinTarDepth = c.Bind("Drain", "MinTarDepth", 0.1f,
                new ConfigDescription("Minimum tar depth (m) under the strainer tip for it to count as 'in tar'.",
                    new AcceptableValueRange<float>(0.01f, 2f)));
            // An integer range, so 1 in the file becomes 2 and 500 becomes 100.
            MaxChainPieces = c.Bind("Drain", "MaxChainPieces", 40,
                new ConfigDescription("Longest hose chain (pieces) that is followed from the pump to a strainer / nozzle.",
                    new AcceptableValueRange<int>(2, 100)));
            // Clamped to 0.05..1 m; for example, 0 in the file is read as 0.05.
            SnapTolerance = c.Bind("Drain", "SnapTolerance", 0.3f,
                new ConfigDescription("Max distance (m) between two snap points for two pieces to count as connected.",
                    new AcceptableValueRange<float>(0.05f, 1f)));
            // Measured in world-time minutes; 200 in the file is clamped to 120 and 5 is raised to
            // 10.
            RefillMinutes = c.Bind("Drain", "RefillMinutes", 60.0f,
                new ConfigDescription("Minutes (world time) for a drained tar pit to seep back to its original volume. Restarts with every pump stroke.",
                    new AcceptableValueRange<float>(10f, 120f)));
        }

        public static readonly Tunable<string> TestOutDir = new Tunable<string>(
            "DebugLog", "TestOutDir", "", "Folder where the console tests (dtp ptest ...) write their report DrainTarPit.PoolTests.txt. Empty = the BepInEx config folder.");
        public static readonly Tunable<string> ShaderName = new Tunable<string>(
            "Visuals", "ShaderName", "Custom/Piece", "Valheim shader the pump / hose materials are swapped to; falls back to Custom/Piece, then Standard.");
        public static readonly Tunable<bool> UseMaskMap = new Tunable<bool>(
            "Visuals", "UseMaskMap", true, "Use the packed mask textures for metallic / smoothness (off = scalar values).");
        /// <summary>
        /// Numeric tunables pass two extra numbers after the default that bracket it, here 0.1 and
        /// 4 around 1.5. Per its description the value is read when the pieces are prepared, so a
        /// change only shows after the next start.
        /// </summary>
        public static readonly Tunable<float> AlbedoBrightness = new Tunable<float>(
            "Visuals", "AlbedoBrightness", 1.5f, 0.1f, 4f, "Brightens the colour textures of all pump / hose pieces (gamma lift). Read when the pieces are prepared (game start).");
        /// <summary>
        /// Per its description the pump gets twice this, so 800 with the default of 400.
        /// </summary>
        public static readonly Tunable<float> PieceHealth = new Tunable<float>(
            "Building", "PieceHealth", 400f, 1f, 100000f, "Health of the hoses, strainer, nozzle and pool sign; the pump has twice this. Structural support is not changed.");
        public static readonly Tunable<float> SoundTailSeconds = new Tunable<float>(
            "Effects", "SoundTailSeconds", 0.3f, 0f, 5f, "The lever sound (pump_up) is faded out this many seconds after its loudest moment.");
        public static readonly Tunable<bool> DrySound = new Tunable<bool>(
            "Effects", "DrySound", true, "Pump sounds go to the game's Effects mixer group (no outdoor reverb), with the game's sound-effects volume.");
        public static readonly Tunable<bool> PumpDroplets = new Tunable<bool>(
            "Effects", "PumpDroplets", false, "Puff of droplets at the pump's outlet on every stroke.");
        /// <summary>
        /// The effects this delays depend on how long the slug takes to arrive, which is set by
        /// LiquidFlowSpeed and the hose length.
        /// </summary>
        public static readonly Tunable<bool> SyncPour = new Tunable<bool>(
            "Effects", "SyncPour", true, "Stream, splashes, puddle, pour sound and deposit happen when the slug of that stroke reaches the nozzle.");
        /// <summary>
        /// At the default LiquidFlowSpeed of 3.5 m/s, a 2 m slug takes about 0.57 s to pass one
        /// point of a hose.
        /// </summary>
        public static readonly Tunable<float> TarSlugLength = new Tunable<float>(
            "Effects", "TarSlugLength", 2f, 0.1f, 10f, "Length (m) of the liquid slug in the hoses.");
        /// <summary>
        /// Paired with PitFlowBoostSeconds: with the defaults, the multiplier of 9 applies for 20 s
        /// after the last stroke. Zero is allowed here, at the low end of the 0..50 limits.
        /// </summary>
        public static readonly Tunable<float> PitFlowBoost = new Tunable<float>(
            "Drain", "PitFlowBoost", 9f, 0f, 50f, "While a pit is pumped its tar flows towards the hole faster: multiplies the pit's viscosity value (9 = about 3x faster).");
        public static readonly Tunable<float> PitFlowBoostSeconds = new Tunable<float>(
            "Drain", "PitFlowBoostSeconds", 20f, 0f, 300f, "How long (s) after the last stroke a pit keeps PitFlowBoost.");
        /// <summary>
        /// SetFromConfigOf is chained onto the constructor and its result is what the field holds;
        /// the water settings below chain the same call with the same name.
        /// </summary>
        public static readonly Tunable<bool> AllowWater = new Tunable<bool>(
            "Pools", "AllowWater", false, "Strainers built in water pump water (sea / lake / a pump pool). On while WaterAndTarPools is installed.").SetFromConfigOf("WaterAndTarPools");
        /// <summary>
        /// The default is 0.3 m against MinTarDepth's 0.1 m, and unlike MinTarDepth this one may be
        /// 0.
        /// </summary>
        public static readonly Tunable<float> MinWaterDepth = new Tunable<float>(
            "Pools", "MinWaterDepth", 0.3f, 0f, 5f, "Minimum water depth (m) at the strainer tip for it to count as 'in water' (WaterAndTarPools config).").SetFromConfigOf("WaterAndTarPools");
        public static readonly Tunable<bool> WaterSplashSound = new Tunable<bool>(
            "Effects", "WaterSplashSound", true, "Water splash where the pumped water comes down (WaterAndTarPools config).").SetFromConfigOf("WaterAndTarPools");
        /// <summary>
        /// The upper limit is 2, above EffectsVolume's maximum of 1.
        /// </summary>
        public static readonly Tunable<float> WaterSplashVolume = new Tunable<float>(
            "Effects", "WaterSplashVolume", 0.6f, 0f, 2f, "Volume of the water splash (WaterAndTarPools config).").SetFromConfigOf("WaterAndTarPools");
        /// <summary>
        /// Defaults to 0.3 s earlier; its ±2 s limits are wider than PourSoundOffset's ±0.5 s.
        /// </summary>
        public static readonly Tunable<float> WaterSplashOffset = new Tunable<float>(
            "Effects", "WaterSplashOffset", -0.3f, -2f, 2f, "Seconds added to the moment the water splash plays (negative = earlier).");
        public static readonly Tunable<bool> WaterSlugFlow = new Tunable<bool>(
            "Effects", "WaterSlugFlow", true, "Slug of water travelling through see-through hoses (WaterAndTarPools config).").SetFromConfigOf("WaterAndTarPools");

        // ------------------------------------------------------------------
        // Pump: the player mounts it and works the lever like the chair
        // ------------------------------------------------------------------
        public static readonly Tunable<float> StaminaPerStroke = new Tunable<float>(
            "Pump", "StaminaPerStroke", 3f, 0f, 50f, "Stamina used per pump stroke.");
        /// <summary>
        /// At the defaults, 0.4 s of holding switches to continuous pumping, a third of one 1.2 s
        /// fallback loop.
        /// </summary>
        public static readonly Tunable<float> HoldToCycleSeconds = new Tunable<float>(
            "Pump", "HoldToCycleSeconds", 0.4f, 0.05f, 3f, "Hold the use button (E) this long to switch from single strokes to continuous pumping. Release to stop.");
        /// <summary>
        /// Per its description this applies only when the Cycle clip is missing; 1.2 s per loop
        /// gives 50 loops a minute.
        /// </summary>
        public static readonly Tunable<float> CycleStrokeSeconds = new Tunable<float>(
            "Pump", "CycleStrokeSeconds", 1.2f, 0.2f, 5f, "Fallback seconds per loop while pumping continuously; the real Cycle clip length is used when the clip is found.");
        public static readonly Tunable<bool> FacePump = new Tunable<bool>(
            "Pump", "FacePump", true, "Turn the player towards the lever when mounting the pump (the stand point is rotated at runtime). Turn off to use the stand_point's own rotation.");
        /// <summary>
        /// The ±180 limits cover every facing; 90 and -90 are quarter turns and 180 a half turn.
        /// </summary>
        public static readonly Tunable<float> StandYawOffset = new Tunable<float>(
            "Pump", "StandYawOffset", 0f, -180f, 180f, "Extra yaw (degrees) added to the facing direction when mounting. Use 90 / -90 / 180 if the player stands sideways or backwards at the pump.");
        /// <summary>
        /// A string naming an animator parameter rather than a number, so it has no limits.
        /// </summary>
        public static readonly Tunable<string> AttachBool = new Tunable<string>(
            "Pump", "AttachBool", "attach_chair", "Vanilla player animator bool used to pin the player in place while pumping. Its clip is replaced by the pump clips.");
        /// <summary>
        /// Ranges over 0.5..20 m, measured from the stand point.
        /// </summary>
        public static readonly Tunable<float> MaxPumpDistance = new Tunable<float>(
            "Pump", "MaxPumpDistance", 3f, 0.5f, 20f, "If the mounted player ends up further than this (m) from the stand point (pushed, teleported, ...) they are released at once.");
        public static readonly Tunable<bool> HandIK = new Tunable<bool>(
            "Pump", "HandIK", true, "Pin the player's hands to the lever handle with IK while pumping (stops the hands clipping through the lever).");
        /// <summary>
        /// Zero lies inside the 0..2 s limits.
        /// </summary>
        public static readonly Tunable<float> HandIKBlendSeconds = new Tunable<float>(
            "Pump", "HandIKBlendSeconds", 0.35f, 0f, 2f, "Seconds to blend the hands onto / off the handle when mounting / stepping away.");
        /// <summary>
        /// This is a half distance, so the default 0.17 puts the two hands 0.34 m apart.
        /// </summary>
        public static readonly Tunable<float> GripSpread = new Tunable<float>(
            "Pump", "GripSpread", 0.17f, 0f, 0.5f, "Half the distance (m) between the two hands on the handle.");
        /// <summary>
        /// An offset from the lever's interact_point within ±0.5 m; the default leaves the grip
        /// point on it.
        /// </summary>
        public static readonly Tunable<float> GripUp = new Tunable<float>(
            "Pump", "GripUp", 0.0f, -0.5f, 0.5f, "Move the grip point up (+) / down (-) from the lever's interact_point (m). Tweak if the hands sit above/below the handle. The arms can only reach so far: to get the whole player higher use StandHeight.");
        /// <summary>
        /// Ranges ±0.5 m along the lever; the default -0.025 is 2.5 cm towards the player.
        /// </summary>
        public static readonly Tunable<float> GripForward = new Tunable<float>(
            "Pump", "GripForward", -0.025f, -0.5f, 0.5f, "Move the grip point along the lever (+ = away from you, towards the pump column, m).");
        public static readonly Tunable<bool> HandRotate = new Tunable<bool>(
            "Pump", "HandRotate", true, "Turn the hands palm-down onto the handle bar (overhand grip) instead of leaving them in the animation's orientation. Turn off to compare / if the hands twist wrongly on a modded player model.");
        /// <summary>
        /// A 0..1 fraction, where 0.79 is about four fifths of a full wrap.
        /// </summary>
        public static readonly Tunable<float> FingerCurl = new Tunable<float>(
            "Pump", "FingerCurl", 0.79f, 0f, 1f, "How far the fingers curl around the handle bar (0 = open hand, 1 = tight wrap). Needs a player rig with finger bones.");
        /// <summary>
        /// A very small default gap of -2 mm, inside ±0.2 m.
        /// </summary>
        public static readonly Tunable<float> GripPalmOffset = new Tunable<float>(
            "Pump", "GripPalmOffset", -0.002f, -0.2f, 0.2f, "Gap (m) between the palm and the top of the handle bar. Lower = hands sink into the bar, higher = hands float above it.");
        /// <summary>
        /// Also a 0..1 fraction; 0.8 is close to FingerCurl's 0.79.
        /// </summary>
        public static readonly Tunable<float> ThumbCurl = new Tunable<float>(
            "Pump", "ThumbCurl", 0.8f, 0f, 1f, "How far the thumb curls down and under the handle bar (0 = thumb keeps the animation pose, 1 = tight wrap). Needs finger bones.");
        /// <summary>
        /// Measured in degrees 0..90, unlike the two curl fractions next to it.
        /// </summary>
        public static readonly Tunable<float> ThumbSpread = new Tunable<float>(
            "Pump", "ThumbSpread", 25f, 0f, 90f, "Degrees the thumb is swung away from the fist (sideways, before it curls under the bar). Raise it if the thumb still sits against the index finger, lower it if it sticks out.");
        /// <summary>
        /// Zero is allowed and, per its description, gives hard cuts.
        /// </summary>
        public static readonly Tunable<float> ClipBlendSeconds = new Tunable<float>(
            "Pump", "ClipBlendSeconds", 0.12f, 0f, 1f, "Seconds to cross-fade between the pump clips (Enter / Idle / Push / Pull / Cycle / Exit). 0 = hard cuts like before. Removes the pose popping at every phase change.");
        /// <summary>
        /// MaxBackBend, MaxKneeBend, HipLock and BendSmooth below tune this bend; per its
        /// description HipLock needs this on.
        /// </summary>
        public static readonly Tunable<bool> BendToReach = new Tunable<bool>(
            "Pump", "BendToReach", true, "When the hands cannot reach the lever handle (typically at the bottom of the stroke), bend the player to get there: first forward from the back (spine), then down at the knees. The bend follows the lever, so it is deepest when the lever is down. Turn off for the plain clips.");
        /// <summary>
        /// A total of up to 90 degrees for the three back bones together, with a default of 45.
        /// </summary>
        public static readonly Tunable<float> MaxBackBend = new Tunable<float>(
            "Pump", "MaxBackBend", 45f, 0f, 90f, "Most (degrees, spread over spine / chest / upper chest) the player may bend forward from the back to reach the handle.");
        /// <summary>
        /// A distance in meters, not an angle like MaxBackBend; the default is 8 cm.
        /// </summary>
        public static readonly Tunable<float> MaxKneeBend = new Tunable<float>(
            "Pump", "MaxKneeBend", 0.08f, 0f, 0.5f, "Most (m) the hips may sink with bent knees (feet stay on the ground) when the back bend alone is not enough.");
        /// <summary>
        /// A 0..1 blend between the clip's hips and a fixed position; 0.85 keeps most of the hip
        /// motion out.
        /// </summary>
        public static readonly Tunable<float> HipLock = new Tunable<float>(
            "Pump", "HipLock", 0.85f, 0f, 1f, "How much the hips are held still while pumping (0 = they follow the clips like before, 1 = fixed at their calm position; the feet stay planted by leg IK). The stroke then comes from the upper body: the back bends towards the lever and the arms push. Needs BendToReach.");
        /// <summary>
        /// A rate in 1/s within 0.5..30.
        /// </summary>
        public static readonly Tunable<float> BendSmooth = new Tunable<float>(
            "Pump", "BendSmooth", 8f, 0.5f, 30f, "How fast (1/s) the back bend follows the lever. Lower = softer, more rounded movement; higher = snappier.");
        public static readonly Tunable<bool> FreezeIdle = new Tunable<bool>(
            "Pump", "FreezeIdle", true, "Hold the Idle pose still instead of looping the Idle clip. The Idle clip makes the left leg twitch every loop; with this on the legs stay calm (the arms follow the lever IK anyway).");
        /// <summary>
        /// Per the AutoReach description, StandHeight and StandForward alone place the player when
        /// AutoReach is off.
        /// </summary>
        public static readonly Tunable<float> StandHeight = new Tunable<float>(
            "Pump", "StandHeight", 0f, -1f, 1f, "Lifts (+) or lowers (-) the player at the pump (m). Raise it if the hands cannot reach the handle (arms stretched, hands below the lever). Applied when you step onto the pump.");
        /// <summary>
        /// The default of -0.28 m places the player 28 cm back from the lever.
        /// </summary>
        public static readonly Tunable<float> StandForward = new Tunable<float>(
            "Pump", "StandForward", -.28f, -1f, 1f, "Moves the player towards (+) or away from (-) the lever (m).");
        public static readonly Tunable<float> StandSide = new Tunable<float>(
            "Pump", "StandSide", 0f, -1f, 1f, "Moves the player sideways (m). + = to the player's right when facing the lever.");
        /// <summary>
        /// With the defaults, AutoReach may move the player at most 0.25 m forward and then at most
        /// 0.15 m up.
        /// </summary>
        public static readonly Tunable<float> MaxAutoStep = new Tunable<float>(
            "Pump", "MaxAutoStep", 0.25f, 0f, 1f, "Most (m) AutoReach may step the player towards the lever.");
        public static readonly Tunable<float> MaxAutoRaise = new Tunable<float>(
            "Pump", "MaxAutoRaise", 0.15f, 0f, 1f, "Most (m) AutoReach may then lift the player (a standing player should barely float).");
    }
}
