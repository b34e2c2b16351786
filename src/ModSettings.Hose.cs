using BepInEx.Configuration;
using KydlCore.Common;

namespace DrainTarPit
{
    internal static partial class ModSettings
    {
    }
}
