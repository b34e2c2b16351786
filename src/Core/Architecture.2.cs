/*
 * Holds one constant tag string and nothing else.
 */
using System;

namespace DrainTarPit.Core {
  internal static class Architecture {
    internal static readonly String Tag = "DrainTarPit-KYDL-SPEC-V1";
  }
}
