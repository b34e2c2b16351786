/*
 * Stand-ins for the two plug-ins the maker ships beside the mod, as the loader sees them: the core
 * library's plug-in (GUID com.velvemex.KydlCore, which the mod names as a dependency, version
 * 1.2.0) and the console plug-in KydlTools (GUID com.velvemex.KydlTools, whose presence in the
 * chainloader's plug-in list makes the mod add its console command). Both are plain: loading them
 * is all they are for.
 */
using BepInEx;

namespace KydlCore
{
    [BepInPlugin("com.velvemex.KydlCore", "KydlCore", "1.2.0")]
    public class KydlCorePlugin : BaseUnityPlugin
    {
    }
}

namespace KydlTools
{
    [BepInPlugin("com.velvemex.KydlTools", "KydlTools", "1.0.0")]
    public class KydlToolsPlugin : BaseUnityPlugin
    {
    }
}
