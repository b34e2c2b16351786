/*
 * Holds one pump stroke's outcome in plain public fields, with no logic of its own.
 */
using UnityEngine;

namespace DrainTarPit.Drain
{
    internal sealed class StrokeResult
    {
        public bool Valid;
        public bool Dry;
        public bool SlugStarted;
        public float Volume;
        public string Message;
        public Vector3 NozzleTip;
        public PumpLiquid Liquid;
    }
}
