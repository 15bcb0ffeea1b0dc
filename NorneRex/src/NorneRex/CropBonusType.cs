/*
 * Bit flags for crop bonuses, where YieldAndSpeed combines the yield and speed bits.
 */
using System;

namespace NorneRex;

[Flags]
public enum CropBonusType {
	None = 0,
	Yield = 1 << 0,
	Speed = 1 << 1,
	YieldAndSpeed = Yield | Speed,
}
