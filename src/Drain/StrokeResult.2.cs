using UnityEngine;

namespace DrainTarPit.Drain
{
    internal sealed class StrokeResult
    {
        public bool Valid;          // the stroke can run (nothing refusable left to check)
        public bool Dry;            // valid, but the pit is empty: nothing leaves the spout
        public bool SlugStarted;    // the slug is on its way
        public float Volume;
        public string Message;
        public Vector3 NozzleTip;
        public PumpLiquid Liquid;   // what the slug carries
    }
}
