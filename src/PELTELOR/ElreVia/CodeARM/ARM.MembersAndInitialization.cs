/*
 * Holds the back end's shared state and its setup. Initialize copies the host's settings into
 * fields, evaluates the compiler-version flags once and builds the first register manager and the
 * fixed-role registers. It has to run before any code generation, because the other methods of the
 * class read these fields. RegMan is always the last manager in m_regmanList, so adding a manager
 * to that list changes which registers allocation draws from.
 */
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.CodeARM
{
	public partial class ARM
	{
		#region Members

		/// <summary>
		/// Every Append method adds its entries here; Code4 is the same object seen through the
		/// wider interface.
		/// </summary>
		private IRiscCompiledCode m_code;
		/// <summary>
		/// Tracks which area GP currently points at. DefineBreakpoint copies that into each
		/// breakpoint, and CodeJumpTable invalidates it.
		/// </summary>
		private GlobalDataInfo m_globaldatainfo;
		private Options m_options;
		private List<IRegisterManager2> m_regmanList;
		private List<IRegisterManager2> m_regmanListUnused;
		private IScope m_scope;
		private ISignature m_Signature;
		private MultipleInstructionEntry m_PrologPushInstructions;
		private InstructionEntry m_iePrologCreateStack;
		private Stack<MultipleInstructionEntry> m_mieTryCatchStack;
		/// <summary>
		/// Null until the first literal-pool load, when AppendPoolLoad creates it.
		/// </summary>
		private ConstantTable m_ConstantTable;
		private bool m_bInstancePointerUsed;
		private bool m_bCPPCompatible;
		private int m_nCPPCompatibleStack;
		/// <summary>Bytes the code has allocated on the stack and not yet freed.</summary>
		private int m_nStack;
		/// <summary>Bytes of registers the generated code keeps on the stack, and their maximum.</summary>
		private int m_nCodegenStack;
		private int m_nMaxCodegenStack;
		private bool m_bCDECL;
		private int m_nStackAlignment;
		private FPUType _FPUType;
		private bool _bCEStack;
		private bool _bLoadStoreRegisterExclusive;
		private bool Clang;

		private ICodeAdapter4 Adapter;
		private IRiscFrontEnd2 FrontEnd;

		private IRegister R_PRM0;
		private IRegister R_SP;
		private IRegister R_LR;
		private IRegister R_PC;
		private IRegister R_FP;
		private IRegister R_GP;
		private IRegister R_IP;
		private IRegister R_LRSave;
		/// <summary>
		/// R_TEMP is scratch for building addresses, large constants and jump-table entries in
		/// CodeLoadStore, CodeOperatorConst, CodeAdjustStack and CodeJumpTable. It is never
		/// allocated, and any of these calls overwrites it.
		/// </summary>
		private IRegister R_TEMP;

		/// <summary>Register numbers of the fixed roles; none of them is allocated.</summary>
		private const uint NUM_LRSAVE = 8, NUM_GP = 9, NUM_IP = 10, NUM_FP = 11, NUM_TEMP = 12, NUM_SP = 13, NUM_LR = 14, NUM_PC = 15;
		/// <summary>FPU registers s0-s15 pass REAL and LREAL parameters.</summary>
		private const uint FPU_PARAMETER_REGISTERS = 16;

		private bool bVersionGreaterEqualV3300;
		private bool bVersionGreaterEqualV34000;
		private bool bVersionGreaterEqualV34120;
		private bool bVersionGreaterEqualV34570;
		private bool bVersionGreaterEqualV35000;
		private bool bVersionGreaterEqualV35100;
		private bool bVersionGreaterEqualV35120;
		private bool bVersionGreaterEqualV35400;
		private bool bVersionGreaterEqualV35540;
		private bool bVersionGreaterEqualV35600;
		private bool bVersionGreaterEqualV35700;
		private bool bVersionGreaterEqualV35800;
		private bool bVersionGreaterEqualV351300;
		private bool bVersionGreaterEqualV351400;
		private bool bVersionGreaterEqualV351500;
		private bool bVersionGreaterEqualV351600;
		private bool bVersionGreaterEqualV351700;

		private enum FPURegister
		{
			Fd,
			Fn,
			Fm
		}

		#endregion

		#region Initialization

		/// <summary>
		/// Takes what the host hands in and sets up the target: options, the base register level,
		/// the fixed registers and the global data pointer's state.
		/// </summary>
		public void Initialize(IRiscFrontEnd2 frontEnd, ICodeAdapter4 adapter, IScope scope, TargetSettings settings)
		{
			FrontEnd = frontEnd;
			Adapter = adapter;
			m_scope = scope;
			_FPUType = (FPUType)settings.FPUType;
			_bCEStack = settings.CEStack;
			Clang = settings.Clang;
			_bLoadStoreRegisterExclusive = settings.LoadStoreRegisterExclusive;
			m_nStackAlignment = settings.StackAlignment;
			m_bCDECL = settings.CDECL;
			m_options = new Options();
			// The options must be filled in before CreateRegisterManager runs below, because it
			// asks m_options which registers are reserved.
			m_options.MotorolaByteOrder = settings.MotorolaByteOrder;
			m_options.ReservedRegisters = settings.ReservedRegisters;
			m_globaldatainfo = new GlobalDataInfo();

			bVersionGreaterEqualV3300 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 3, 0, 0);
			bVersionGreaterEqualV34000 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 0, 0);
			bVersionGreaterEqualV34120 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 1, 20);
			bVersionGreaterEqualV34570 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 4, 5, 70);
			bVersionGreaterEqualV35000 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 0, 0);
			bVersionGreaterEqualV35100 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 0);
			bVersionGreaterEqualV35120 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 1, 20);
			bVersionGreaterEqualV35400 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 4, 0);
			bVersionGreaterEqualV35540 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 5, 40);
			bVersionGreaterEqualV35600 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 6, 0);
			bVersionGreaterEqualV35700 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 7, 0);
			bVersionGreaterEqualV35800 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 8, 0);
			bVersionGreaterEqualV351300 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 13, 0);
			bVersionGreaterEqualV351400 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 14, 0);
			bVersionGreaterEqualV351500 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 15, 0);
			bVersionGreaterEqualV351600 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 16, 0);
			bVersionGreaterEqualV351700 = CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 17, 0);

			// Starts the manager list with one entry. RegMan reads the last entry and assumes the
			// list is not empty.
			m_regmanList = new List<IRegisterManager2> { CreateRegisterManager() };
			m_regmanListUnused = null;
			// Register 0 comes from the manager because it is allocatable. The fixed roles use
			// numbers 8 to 15, which the manager never hands out, so they are created directly.
			R_PRM0 = RegMan.GetRegister(0, RegisterType.GPR);
			R_LRSave = RegMan.CreateRegister(NUM_LRSAVE, RegisterType.GPR);
			R_GP = RegMan.CreateRegister(NUM_GP, RegisterType.GPR);
			R_IP = RegMan.CreateRegister(NUM_IP, RegisterType.GPR);
			R_FP = RegMan.CreateRegister(NUM_FP, RegisterType.GPR);
			R_TEMP = RegMan.CreateRegister(NUM_TEMP, RegisterType.GPR);
			R_SP = RegMan.CreateRegister(NUM_SP, RegisterType.GPR);
			R_LR = RegMan.CreateRegister(NUM_LR, RegisterType.GPR);
			R_PC = RegMan.CreateRegister(NUM_PC, RegisterType.GPR);
		}

		public IRiscOptions Options
		{
			get { return m_options; }
		}

		public bool MotorolaByteOrder
		{
			get { return m_options.MotorolaByteOrder; }
		}

		#endregion

		#region Registers

		private IRegisterManager2 RegMan
		{
			// Whatever manager was added last decides allocation; with only the one from
			// Initialize, that is the full set.
			get { return m_regmanList[m_regmanList.Count - 1]; }
		}

		/// <summary>
		/// REAL runs on any FPU, LREAL only on a double-precision one; other types never do.
		/// </summary>
		private bool bFPU(TypeClass tc)
		{
			// For example, a single-precision FPU runs REAL on the FPU, while LREAL stays in core
			// register pairs.
			if (tc == TypeClass.Real)
				return _FPUType != FPUType.None;
			if (tc == TypeClass.LReal)
				return _FPUType == FPUType.Double;
			return false;
		}

		/// <summary>r4-r11 and s16-s31 keep their values across a call.</summary>
		private bool IsCalleeSavedRegister(IRegister reg)
		{
			// FPU registers s16 to s31 are callee-saved and s0 to s15 are not.
			if (reg.Type == RegisterType.FPU)
				return reg.Num >= 16;
			return reg.Num >= 4 && reg.Num <= 11;
		}

		/// <summary>
		/// The allocatable registers: r0-r7 (r8-r15 hold the fixed roles) less Options' reserved
		/// ones, and s0-s31 when there is an FPU.
		/// </summary>
		private IRegisterManager2 CreateRegisterManager()
		{
			// Range(0, 8) yields r0 to r7; reserving r7, for example, leaves r0 to r6 for
			// allocation.
			IEnumerable<uint> gprs = Enumerable.Range(0, (int)NUM_LRSAVE).Select(n => (uint)n)
				.Where(n => !m_options.IsReservedRegister(n));
			// Without an FPU the FPU set is empty, so allocating an FPU register has nothing to
			// draw from.
			IEnumerable<uint> fpus = Enumerable.Range(0, _FPUType == FPUType.None ? 0 : 32).Select(n => (uint)n);
			return new RegisterManager(gprs, fpus);
		}

		private IRegisterManager2 CreateFPUParameterRegisterManager()
		{
			// No core registers at all, only s0 to s15, the FPU parameter registers.
			return new RegisterManager(new uint[0], Enumerable.Range(0, (int)FPU_PARAMETER_REGISTERS).Select(n => (uint)n));
		}

		private IRegisterManager2 CreateMinimalRegisterManager(params uint[] gprs)
		{
			// Only the core registers that are passed in, and no FPU registers.
			return new RegisterManager(gprs, new uint[0]);
		}

		#endregion
	}
}
