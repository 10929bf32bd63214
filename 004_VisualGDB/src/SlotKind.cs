/*
 * Sixteen consecutive slot values, Slot0 through Slot15, mapped to 0 through 15 and tagged with a
 * fixed Guid attribute.
 */
using System.Runtime.InteropServices;

[Guid("F3D9443B-7093-44FD-8D18-9B4864493DCF")]
public enum SlotKind
{
	Slot0 = 0,
	Slot1 = 1,
	Slot2 = 2,
	Slot3 = 3,
	Slot4 = 4,
	Slot5 = 5,
	Slot6 = 6,
	Slot7 = 7,
	Slot8 = 8,
	Slot9 = 9,
	Slot10 = 10,
	Slot11 = 11,
	Slot12 = 12,
	Slot13 = 13,
	Slot14 = 14,
	Slot15 = 15
}
