using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeARM
{
	public partial class ARM
	{
		#region Arithmetic and compare

		/// <summary>RegResult = Reg1 + Reg2; a null RegResult gets a new register.</summary>
		public void CodeOperator(Operator op, TypeClass tc, IRegister Reg1, IRegister Reg2, ref IRegister RegResult)
		{
			if (RegResult == null)
				RegResult = AllocateRegister(tc);
			if (Adapter.IsReal(tc) && bFPU(tc))
			{
				CodeFPUOperator(op, tc, Reg1, Reg2, RegResult);
				return;
			}
			Assert(op == Operator.Add, "Unsupported operator");
			if (Adapter.IsLType(tc))
			{
				// ADDS on the low words, ADC on the high words
				AppendInstruction(MakeDataProcessing(OPC_ADD, RegResult, Reg1, Reg2.Num, false) | 0x00100000);
				AppendInstruction(MakeDataProcessing(OPC_ADC, RegResult.PartnerReg, Reg1.PartnerReg, Reg2.PartnerReg.Num, false));
			}
			else
			{
				AppendInstruction(MakeDataProcessing(OPC_ADD, RegResult, Reg1, Reg2.Num, false));
			}
		}

		/// <summary>
		/// RegResult = Reg + lConstant: ADD or SUB of an immediate where one encodes, else of the
		/// constant loaded into R_TEMP.
		/// </summary>
		public void CodeOperatorConst(Operator op, TypeClass tc, IRegister Reg, long lConstant, ref IRegister RegResult, bool bConstantLeft)
		{
			if (RegResult == null)
				RegResult = AllocateRegister(tc);
			Assert(op == Operator.Add && !Adapter.IsLType(tc) && !Adapter.IsReal(tc), "Unsupported operator");
			uint uiOperand;
			if (EncodeImmediate((uint)lConstant, out uiOperand))
			{
				AppendInstruction(MakeDataProcessing(OPC_ADD, RegResult, Reg, uiOperand, true));
			}
			else if (EncodeImmediate((uint)-lConstant, out uiOperand))
			{
				AppendInstruction(MakeDataProcessing(OPC_SUB, RegResult, Reg, uiOperand, true));
			}
			else
			{
				CodeLoadConstant((uint)lConstant, R_TEMP, false, -1);
				AppendInstruction(MakeDataProcessing(OPC_ADD, RegResult, Reg, R_TEMP.Num, false));
			}
		}

		/// <summary>
		/// FPU addition, or a compare: with a null RegResult the flags are left for a branch,
		/// otherwise RegResult gets 1 when the comparison holds and 0 when not.
		/// </summary>
		private void CodeFPUOperator(Operator op, TypeClass tc, IRegister Reg1, IRegister Reg2, IRegister RegResult)
		{
			uint ui = MakeEmptyInstruction(SA_COP_AL);
			BitHelper.SetBits(ref ui, 24, 4, 14);
			SetPrecision(ref ui, tc);
			SetFPUReg(ref ui, Reg2, tc, FPURegister.Fm);
			if (op == Operator.Add)
			{
				// VADD Fd, Fn, Fm
				SetPQRS(ref ui, 0x6);
				SetFPUReg(ref ui, Reg1, tc, FPURegister.Fn);
				SetFPUReg(ref ui, RegResult, tc, FPURegister.Fd);
				AppendInstruction(ui);
				return;
			}
			// VCMP Fd, Fm
			SetPQRS(ref ui, 0xf);
			BitHelper.SetBits(ref ui, 16, 4, 4);
			SetFPUReg(ref ui, Reg1, tc, FPURegister.Fd);
			AppendInstruction(ui);
			CodeFPUFlagsToResult(op, tc, RegResult);
		}

		/// <summary>
		/// Compares with the constant 0.0 (VCMP Fd, #0.0); false, with no code, for any other
		/// constant or operator.
		/// </summary>
		private bool CodeFPUOperatorConst(Operator op, TypeClass tc, IRegister Reg, Int64Union uConstant, IRegister RegResult, bool bConstantLeft)
		{
			if (uConstant.m_long != 0 || op < Operator.EQ || op > Operator.GE)
				return false;
			uint ui = MakeEmptyInstruction(SA_COP_AL);
			BitHelper.SetBits(ref ui, 24, 4, 14);
			SetPQRS(ref ui, 0xf);
			BitHelper.SetBits(ref ui, 16, 4, 5);
			SetPrecision(ref ui, tc);
			SetFPUReg(ref ui, Reg, tc, FPURegister.Fd);
			AppendInstruction(ui);
			CodeFPUFlagsToResult(op, tc, RegResult);
			return true;
		}

		/// <summary>VMRS APSR_nzcv, FPSCR; then, with a result register, MOV Rd, #0 and MOVcc Rd, #1.</summary>
		private void CodeFPUFlagsToResult(Operator op, TypeClass tc, IRegister RegResult)
		{
			AppendInstruction(MakeEmptyInstruction(SA_COP_AL) | 0x0EF1FA10);
			if (RegResult == null)
				return;
			AppendInstruction(MakeDataProcessing(OPC_MOV, RegResult, null, 0, true));
			AppendInstruction(MakeDataProcessing(OPC_MOV, RegResult, null, 1, true) & 0x0FFFFFFF | MakeEmptyInstruction(GetConditionCode(op, tc)));
		}

		/// <summary>
		/// The condition of a comparison: signed (and real) operands use GE/LT/GT/LE, unsigned ones
		/// HS/LO/HI/LS.
		/// </summary>
		private byte GetConditionCode(Operator op, TypeClass tc)
		{
			bool bSigned = Adapter.IsSigned(tc) || Adapter.IsReal(tc);
			switch (op)
			{
				case Operator.EQ: return SA_COP_EQ;
				case Operator.NE: return SA_COP_NE;
				case Operator.LT: return bSigned ? SA_COP_LT : SA_COP_LO;
				case Operator.LE: return bSigned ? SA_COP_LE : SA_COP_LS;
				case Operator.GT: return bSigned ? SA_COP_GT : SA_COP_HI;
				case Operator.GE: return bSigned ? SA_COP_GE : SA_COP_HS;
			}
			Assert(false, "Comparison expected");
			return SA_COP_AL;
		}

		/// <summary>The branch to stLabel taken when the compare before it gave op.</summary>
		private void CodeJump(Operator op, TypeClass tc, string stLabel)
		{
			AppendBranchInstruction(MakeEmptyInstruction(GetConditionCode(op, tc)) | 0x0A000000, true);
			m_code.UseLabel(stLabel);
			if (!bVersionGreaterEqualV3300)
				AppendInstruction(NopCode);
		}

		#endregion

		#region Stack

		/// <summary>SUB sp, sp, #nSize (through R_TEMP where the size does not encode).</summary>
		private void CodeAllocateStack(int nSize)
		{
			CodeAdjustStack(OPC_SUB, nSize);
			m_nStack += nSize;
		}

		private void CodeFreeStack(int nSize)
		{
			CodeAdjustStack(OPC_ADD, nSize);
			m_nStack -= nSize;
		}

		private void CodeAdjustStack(uint uiOpcode, int nSize)
		{
			uint uiOperand;
			if (EncodeImmediate((uint)nSize, out uiOperand))
				AppendInstruction(MakeDataProcessing(uiOpcode, R_SP, R_SP, uiOperand, true));
			else
				CodeAdjustStack(uiOpcode, nSize, R_TEMP);
		}

		/// <summary>
		/// Loads nSize pc-relatively into regTemp, then SUB sp, sp, regTemp; returns that load.
		/// bRecord: the size counts as allocated by the code (m_nStack).
		/// </summary>
		private InstructionEntry CodeAllocateStack(int nSize, IRegister regTemp, bool bRecord)
		{
			if (bRecord)
				m_nStack += nSize;
			return CodeAdjustStack(OPC_SUB, nSize, regTemp);
		}

		private void CodeFreeStack(int nSize, IRegister regTemp, bool bRecord)
		{
			if (bRecord)
				m_nStack -= nSize;
			CodeAdjustStack(OPC_ADD, nSize, regTemp);
		}

		private InstructionEntry CodeAdjustStack(uint uiOpcode, int nSize, IRegister regTemp)
		{
			InstructionEntry ieLoad = CodeLoadConstantFromPool((uint)nSize, regTemp, false, -1);
			AppendInstruction(MakeDataProcessing(uiOpcode, R_SP, R_SP, regTemp.Num, false));
			return ieLoad;
		}

		/// <summary>STR Reg, [sp, #-4]!</summary>
		private void CodePush(IRegister Reg)
		{
			AppendInstruction(MakeEmptyInstruction(SA_COP_AL) | 0x052D0004 | (Reg.Num << 12));
			RecordCodegenStack(4);
		}

		/// <summary>LDR Reg, [sp], #4</summary>
		private void CodePop(IRegister Reg)
		{
			AppendInstruction(MakeEmptyInstruction(SA_COP_AL) | 0x049D0004 | (Reg.Num << 12));
			RecordCodegenStack(-4);
		}

		private void PopGPRRegisters(params IRegister[] registers)
		{
			ushort us = 0;
			foreach (IRegister reg in registers)
				SetRegister(ref us, reg);
			CodeLoadMultiple(us);
		}

		/// <summary>
		/// VPUSH (VSTMDB RegBase!) or VPOP (VLDMIA RegBase!) of uiCount single registers from
		/// uiFirst on.
		/// </summary>
		private uint GetPushPopFPURegs(bool bPush, IRegister RegBase, uint uiFirst, uint uiCount)
		{
			uint ui = MakeEmptyInstruction(SA_COP_AL) | (bPush ? 0x0D200A00u : 0x0CB00A00u) | (RegBase.Num << 16) | uiCount;
			SetFPUReg(ref ui, uiFirst, TypeClass.Real, FPURegister.Fd);
			return ui;
		}

		#endregion
	}
}
