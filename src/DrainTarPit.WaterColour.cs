/*
 * Describes the colour of a pumped water stream by a name, a body colour and a glow colour, with a
 * fixed fallback named Game.
 */
using UnityEngine;

namespace DrainTarPit
{
    // The colour of a water stream: the game's fixed blue (Game), or a colour looked up from
    // WaterAndTarPools when it is installed.
    internal struct WaterColour
    {
        public string Key;
        public Color Body;
        public Color Glow;
        public static readonly Color GameBody = new Color(0.30f, 0.55f, 0.72f, 1f);
        /// <summary>
        /// Builds a new value on each read.
        /// </summary>
        public static WaterColour Game => new WaterColour { Key = "Game", Body = GameBody, Glow = Color.black };
        public override string ToString() => Key + " (body " + Body + ", glow " + Glow + ")";
    }
}
