namespace DrainTarPit {
  // Config enums for the hose and water visuals.
  internal enum HoseStyleOption { Transparent, Solid }
  internal enum WaterStyleOption : int { Game = 0, Tropical = 1, Lake = 2, Ashlands = 3 }
  /// WorldHoseStyle: how EVERY hose in the world is drawn.
  internal enum WorldHoseStyleOption { Default, Transparent, Solid }
}
