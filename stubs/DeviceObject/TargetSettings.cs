// Stand-in for the target settings that the host reads from the device description and hands to
// the back end when it initialises it.
namespace PELTELOR.ElreVia.DeviceObject
{
	public class TargetSettings
	{
		/// <summary>0: no FPU (emulation), 1: single precision, 2: double precision.</summary>
		public int FPUType { get; set; }
		public bool CEStack { get; set; }
		public bool Clang { get; set; }
		public bool LoadStoreRegisterExclusive { get; set; }
		public int StackAlignment { get; set; } = 4;
		public bool CDECL { get; set; }
		public bool MotorolaByteOrder { get; set; }
		public uint[] ReservedRegisters { get; set; }
	}
}
