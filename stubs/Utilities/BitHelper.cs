// Stand-in for the host's bit utilities.
using System.Runtime.InteropServices;

namespace PELTELOR.ElreVia.Utilities
{
	public static class BitHelper
	{
		public static uint MakeLong(ushort usLow, ushort usHigh)
		{
			return ((uint)usHigh << 16) | usLow;
		}

		public static void SetBit(ref uint ui, int nBit, bool bSet)
		{
			if (bSet)
				ui |= 1u << nBit;
			else
				ui &= ~(1u << nBit);
		}

		public static void SetBits(ref uint ui, int nPos, int nLength, uint uiValue)
		{
			uint uiMask = (nLength >= 32 ? 0xFFFFFFFF : (1u << nLength) - 1) << nPos;
			ui = (ui & ~uiMask) | ((uiValue << nPos) & uiMask);
		}

		public static uint Swap(uint ui)
		{
			return (ui >> 24) | ((ui >> 8) & 0xFF00) | ((ui << 8) & 0xFF0000) | (ui << 24);
		}

		public static int Swap(int n)
		{
			return (int)Swap((uint)n);
		}
	}

	/// <summary>One 64-bit value seen as signed, unsigned and its lowest byte.</summary>
	[StructLayout(LayoutKind.Explicit)]
	public struct Int64Union
	{
		[FieldOffset(0)] public long m_long;
		[FieldOffset(0)] public ulong m_ulong;
		[FieldOffset(0)] public byte m_byte0;

		public static Int64Union Empty()
		{
			return new Int64Union();
		}
	}
}
