using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeARM
{
	public partial class ARM
	{
		#region Conversion

		/// <summary>
		/// Converts the value in RegSrc on the FPU (REAL and LREAL, and between them and the
		/// 32-bit integer types); returns the register that holds the result.
		/// </summary>
		public IRegister CodeConvert(IRegister RegSrc, TypeClass tcFrom, TypeClass tcTo, bool bImplicit)
		{
			return CodeFPUConvert(RegSrc, tcFrom, tcTo, bImplicit);
		}

		/// <summary>
		/// Moves one 32-bit word from an FPU register to a core register (VMOV Rt, Sn), whatever
		/// its partner.
		/// </summary>
		private void CodeMoveFPUToGPR(IRegister RegFPU, IRegister RegGPR)
		{
			CodeMoveFPUWord(0xEE100B10, RegFPU, RegGPR);
		}

		/// <summary>Moves one 32-bit word from a core register to an FPU register (VMOV Sn, Rt).</summary>
		private void CodeMoveGPRToFPU(IRegister RegGPR, IRegister RegFPU)
		{
			CodeMoveFPUWord(0xEE000B10, RegFPU, RegGPR);
		}

		private void CodeMoveFPUWord(uint uiInstruction, IRegister RegFPU, IRegister RegGPR)
		{
			Assert(RegFPU.Type == RegisterType.FPU && RegGPR.Type == RegisterType.GPR, "Incompatible register type");
			// An odd single is the upper half of the double Num / 2.
			BitHelper.SetBit(ref uiInstruction, 21, RegFPU.Num % 2 != 0);
			BitHelper.SetBits(ref uiInstruction, 16, 4, RegFPU.Num / 2);
			BitHelper.SetBits(ref uiInstruction, 12, 4, RegGPR.Num);
			AppendInstruction(uiInstruction);
		}

		#endregion

		#region Atomic 64-bit access

		/// <summary>LDREXD of the 64-bit value at the address in RegAddress into a new register pair.</summary>
		public IRegister CodeAtomicLoad64(IRegister RegAddress)
		{
			IRegister RegValue = AllocateRegisterPairForAtomicAccess();
			CodeLoadExclusive(TypeClass.LWord, RegAddress, RegValue);
			return RegValue;
		}

		/// <summary>
		/// Stores the 64-bit value with STREXD from an even/odd pair, after an LDREXD that claims
		/// the address, and starts again until the store reports 0.
		/// </summary>
		public void CodeAtomicStore64(IRegister RegAddress, IRegister RegValue)
		{
			IRegister RegPair = AllocateRegisterPairForAtomicAccess();
			IRegister RegOld = AllocateRegisterPairForAtomicAccess();
			IRegister RegStatus = AllocateRegister(TypeClass.DWord);
			CodeMove(RegValue, RegPair);
			string stRetry = DefineLabel(Adapter.MakeUniqueLabel("__AtomicStoreRetry__"));
			CodeLoadExclusive(TypeClass.LWord, RegAddress, RegOld);
			CodeStoreExclusive(TypeClass.LWord, RegAddress, RegPair, RegStatus);
			CodeJump(RegStatus, stRetry, false);
			FreeRegister(RegStatus);
			FreeRegister(RegOld);
			FreeRegister(RegPair);
		}

		#endregion

		#region Jump table

		public IRiscJumpTable CreateJumpTable(TypeClass tc, long lStart, long lEnd)
		{
			return new JumpTable(tc, lStart, lEnd);
		}

		/// <summary>
		/// Jumps to the table start plus the entry of (selector - start):
		///   SUB Rt, Rsel, #start; ADD R_TEMP, pc, #4; LDR Rt, [R_TEMP, Rt, LSL #2]; ADD pc, R_TEMP, Rt
		/// with the table right after. The host keeps the selector within the table's range.
		/// </summary>
		public void CodeJumpTable(IRegister RegSelector, IRiscJumpTable jumpTable)
		{
			JumpTable jt = (JumpTable)jumpTable;
			IRegister RegEntry = AllocateRegister(TypeClass.DInt);
			CodeOperatorConst(Operator.Add, TypeClass.DInt, RegSelector, -jt.Start, ref RegEntry, false);
			AppendInstruction(MakeDataProcessing(OPC_ADD, R_TEMP, R_PC, 4, true));
			AppendInstruction(MakeEmptyInstruction(SA_COP_AL) | 0x07900100 | (R_TEMP.Num << 16) | (RegEntry.Num << 12) | RegEntry.Num);
			AppendInstruction(MakeDataProcessing(OPC_ADD, R_PC, R_TEMP, RegEntry.Num, false));
			m_code.AppendEntry(jt);
			jt.UseLabels(m_code);
			m_globaldatainfo.Invalidate();
			FreeRegister(RegEntry);
		}

		#endregion
	}
}
