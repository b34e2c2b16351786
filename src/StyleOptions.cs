/*
 * Plain option sets for hose and water appearance choices.
 */
namespace DrainTarPit
{
    internal enum HoseStyleOption { Transparent, Solid }

    internal enum WaterStyleOption { Game, Tropical, Lake, Ashlands }

    internal enum WorldHoseStyleOption { Default, Transparent, Solid }
}
