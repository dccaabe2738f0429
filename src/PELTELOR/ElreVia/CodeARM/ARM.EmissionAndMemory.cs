using System;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeARM
{
	public partial class ARM
	{
		#region Emission

		private IRiscCompiledCode4 Code4
		{
			get { return m_code as IRiscCompiledCode4; }
		}

		private uint NopCode
		{
			get { return OC_SA_NOP; }
		}

		/// <summary>
		/// Where a try block finds the pointer to its exception parameter: above the four registers
		/// that GenerateTryProlog pushes.
		/// </summary>
		private int StackDisplacement
		{
			get { return 16; }
		}

		private InstructionEntry AppendInstruction(uint uiInstruction)
		{
			InstructionEntry ie = new InstructionEntry(uiInstruction, (uint)m_code.CurrentOffset);
			m_code.AppendEntry(ie);
			return ie;
		}

		/// <summary>
		/// Appends an instruction whose breakpoint successor lies uiSuccessorDistance bytes ahead.
		/// </summary>
		private void AppendInstruction(uint uiInstruction, uint uiSuccessorDistance)
		{
			m_code.AppendEntry(new SuccessorInstructionEntry(uiInstruction, (uint)m_code.CurrentOffset, uiSuccessorDistance));
		}

		private void AppendBranchInstruction(uint uiInstruction, bool bConditional)
		{
			m_code.AppendEntry(new BranchInstructionEntry(uiInstruction, (uint)m_code.CurrentOffset, bConditional));
		}

		private void AppendComment(string stComment)
		{
			m_code.AppendEntry(new CommentEntry(stComment, false));
		}

		private void AppendError(string stError)
		{
			m_code.AppendEntry(new CommentEntry(stError, true));
		}

		/// <summary>
		/// Reports an internal error when bCondition is false; the caller goes on either way.
		/// </summary>
		private void Assert(bool bCondition, string stMessage)
		{
			if (!bCondition)
				AppendError("Internal error: " + stMessage);
		}

		/// <summary>
		/// The next instruction takes a breakpoint for the expression; it records what GP holds there.
		/// </summary>
		private void DefineBreakpoint(IExpression expression)
		{
			Breakpoint bp = new Breakpoint(expression);
			if (m_globaldatainfo.CurrentLoadedArea != -1)
			{
				bp.AreaGPRegister = m_globaldatainfo.CurrentLoadedArea;
				bp.OffsetGPRegister = m_globaldatainfo.CurrentLoadedAddress;
			}
			Code4.PendingBreakpoint = bp;
		}

		private uint MakeEmptyInstruction(byte byCondition)
		{
			return (uint)byCondition << 28;
		}

		private uint InsertBits(uint uiInstruction, uint uiValue, int nPos, int nLength)
		{
			BitHelper.SetBits(ref uiInstruction, nPos, nLength, uiValue);
			return uiInstruction;
		}

		/// <summary>
		/// The 12-bit rotated immediate of 1 &lt;&lt; nBit: an 8-bit value rotated right by twice the
		/// upper 4 bits.
		/// </summary>
		private ushort GetShifterOperand(int nBit)
		{
			uint uiOperand;
			EncodeImmediate(1u << nBit, out uiOperand);
			return (ushort)uiOperand;
		}

		/// <summary>
		/// Finds the rotated-immediate form (rotation in bits 8-11, value in bits 0-7) of uiValue.
		/// </summary>
		private static bool EncodeImmediate(uint uiValue, out uint uiOperand)
		{
			for (int nRotate = 0; nRotate < 16; nRotate++)
			{
				uint uiImm = (uiValue << (2 * nRotate)) | (uiValue >> ((32 - 2 * nRotate) & 31));
				if (uiImm <= 0xFF)
				{
					uiOperand = ((uint)nRotate << 8) | uiImm;
					return true;
				}
			}
			uiOperand = 0;
			return false;
		}

		/// <summary>A data-processing instruction, always executed: opcode Rd, Rn, operand.</summary>
		private uint MakeDataProcessing(uint uiOpcode, IRegister RegDest, IRegister RegN, uint uiOperand, bool bImmediate)
		{
			uint ui = MakeEmptyInstruction(SA_COP_AL) | (uiOpcode << 21) | (RegN == null ? 0 : RegN.Num << 16) | (RegDest.Num << 12) | uiOperand;
			return bImmediate ? ui | 0x02000000 : ui;
		}

		/// <summary>SUB sp, sp, #nSize, for a size below 256.</summary>
		private uint MakeAllocateSmallStackInstruction(int nSize)
		{
			return MakeDataProcessing(OPC_SUB, R_SP, R_SP, (uint)nSize, true);
		}

		private void CodeNops(int nCount)
		{
			for (int i = 0; i < nCount; i++)
				AppendInstruction(NopCode);
		}

		private void RecordCodegenStack(int nDelta)
		{
			m_nCodegenStack += nDelta;
			m_nMaxCodegenStack = Math.Max(m_nMaxCodegenStack, m_nCodegenStack);
		}

		private bool FitsInImmediate(int nOffset)
		{
			return Math.Abs(nOffset) <= SA_MAXOFF;
		}

		private bool FitsInFPUOffset(int nOffset)
		{
			return Math.Abs(nOffset) <= SA_MAXFPUOFF;
		}

		private const uint OPC_AND = 0, OPC_SUB = 2, OPC_ADD = 4, OPC_ADC = 5, OPC_CMP = 10, OPC_MOV = 13, OPC_MVN = 15;

		#endregion

		#region Memory and constants

		public void CodeLoad(TypeClass tc, IRegister RegBase, IRegister RegIndex, int nOffset, IRegister RegDest, int iArea = -1)
		{
			CodeLoadStore(true, tc, RegBase, RegIndex, nOffset, RegDest);
		}

		public void CodeStore(TypeClass tc, IRegister RegBase, IRegister RegIndex, int nOffset, IRegister RegSource, int iArea = -1)
		{
			CodeLoadStore(false, tc, RegBase, RegIndex, nOffset, RegSource);
		}

		/// <summary>
		/// One load or store of a 1, 2, 4 or 8-byte value at RegBase + RegIndex + nOffset. An 8-byte
		/// value in core registers is two words, the primary holding the low word (a register without
		/// partner takes only that); an address that no instruction encodes is first computed into
		/// R_TEMP.
		/// </summary>
		private void CodeLoadStore(bool bLoad, TypeClass tc, IRegister RegBase, IRegister RegIndex, int nOffset, IRegister Reg)
		{
			int nSize = Adapter.GetTypeSize(tc);
			bool bFPURegister = Reg.Type == RegisterType.FPU;
			if (nSize == 8 && !bFPURegister)
			{
				int nLowOffset = MotorolaByteOrder ? 4 : 0;
				CodeLoadStore(bLoad, TypeClass.DWord, RegBase, RegIndex, nOffset + nLowOffset, Reg);
				if (Reg.PartnerReg != null)
					CodeLoadStore(bLoad, TypeClass.DWord, RegBase, RegIndex, nOffset + 4 - nLowOffset, Reg.PartnerReg);
				return;
			}
			bool bSigned = bLoad && Adapter.IsSigned(tc) && nSize < 4;
			bool bHalfwordForm = nSize == 2 || bSigned;
			int nMaxOffset = bFPURegister ? 1020 : (bHalfwordForm ? 255 : 4095);
			if (RegIndex != null || Math.Abs(nOffset) > nMaxOffset || (bFPURegister && nOffset % 4 != 0))
			{
				CodeLoadConstant((uint)nOffset, R_TEMP, false, -1);
				AppendInstruction(MakeDataProcessing(OPC_ADD, R_TEMP, R_TEMP, RegBase.Num, false));
				if (RegIndex != null)
					AppendInstruction(MakeDataProcessing(OPC_ADD, R_TEMP, R_TEMP, RegIndex.Num, false));
				RegBase = R_TEMP;
				nOffset = 0;
			}
			uint uiOffset = (uint)Math.Abs(nOffset);
			uint ui = MakeEmptyInstruction(SA_COP_AL) | (RegBase.Num << 16) | (nOffset >= 0 ? 0x00800000u : 0) | (bLoad ? 0x00100000u : 0);
			if (bFPURegister)
			{
				// VLDR / VSTR
				ui |= 0x0D000A00 | (uiOffset / 4);
				SetPrecision(ref ui, nSize == 8 ? TypeClass.LReal : TypeClass.Real);
				SetFPUReg(ref ui, Reg, nSize == 8 ? TypeClass.LReal : TypeClass.Real, FPURegister.Fd);
			}
			else if (bHalfwordForm)
			{
				// LDRH / STRH / LDRSB / LDRSH
				ui |= 0x01400090 | (Reg.Num << 12) | ((uiOffset >> 4) << 8) | (uiOffset & 0xF);
				ui |= bSigned ? (nSize == 2 ? 0x60u : 0x40u) : 0x20u;
			}
			else
			{
				// LDR / STR / LDRB / STRB
				ui |= 0x05000000 | (Reg.Num << 12) | uiOffset | (nSize == 1 ? 0x00400000u : 0);
			}
			AppendInstruction(ui);
		}

		/// <summary>
		/// Loads a constant: an FPU register's bits from the literal pool, a register pair's two
		/// halves, or one word.
		/// </summary>
		public void CodeLoadConstant(long lConstant, TypeClass tc, IRegister RegDest)
		{
			if (RegDest.Type == RegisterType.FPU)
			{
				TypeClass tcConstant = RegDest.PartnerReg != null ? TypeClass.LReal : TypeClass.Real;
				uint ui = MakeEmptyInstruction(SA_COP_AL) | 0x0D1F0A00;
				SetPrecision(ref ui, tcConstant);
				SetFPUReg(ref ui, RegDest, tcConstant, FPURegister.Fd);
				AppendPoolLoad(ui, new ConstantTableEntry(tcConstant, tcConstant == TypeClass.Real ? (uint)lConstant : lConstant, false, -1, -1));
			}
			else if (Adapter.IsLType(tc))
			{
				Assert(RegDest.PartnerReg != null, "Register pair expected");
				CodeLoadConstant((uint)lConstant, RegDest, false, -1);
				CodeLoadConstant((uint)(lConstant >> 32), RegDest.PartnerReg, false, -1);
			}
			else
			{
				CodeLoadConstant((uint)lConstant, RegDest, false, -1);
			}
		}

		/// <summary>
		/// MOV or MVN of an immediate where one encodes; else (and always when the loader relocates
		/// the word) a pc-relative load from the literal pool.
		/// </summary>
		private void CodeLoadConstant(uint uiConstant, IRegister RegDest, bool bRelocate, int iArea)
		{
			uint uiOperand;
			if (!bRelocate && EncodeImmediate(uiConstant, out uiOperand))
				AppendInstruction(MakeDataProcessing(OPC_MOV, RegDest, null, uiOperand, true));
			else if (!bRelocate && EncodeImmediate(~uiConstant, out uiOperand))
				AppendInstruction(MakeDataProcessing(OPC_MVN, RegDest, null, uiOperand, true));
			else
				CodeLoadConstantFromPool(uiConstant, RegDest, bRelocate, iArea);
		}

		/// <summary>LDR Rd, [pc, #offset to the constant]; the offset is patched when the pool is placed.</summary>
		private InstructionEntry CodeLoadConstantFromPool(uint uiConstant, IRegister RegDest, bool bRelocate, int iArea)
		{
			return AppendPoolLoad(MakeEmptyInstruction(SA_COP_AL) | 0x051F0000 | (RegDest.Num << 12), new ConstantTableEntry(TypeClass.DWord, uiConstant, bRelocate, iArea, -1));
		}

		private InstructionEntry AppendPoolLoad(uint uiInstruction, ConstantTableEntry entry)
		{
			if (m_ConstantTable == null)
				m_ConstantTable = new ConstantTable();
			int nOffset = m_code.CurrentOffset;
			InstructionEntry ie = AppendInstruction(uiInstruction);
			m_ConstantTable.AddReference(entry, ie, nOffset);
			return ie;
		}

		/// <summary>LDREXB / LDREXH / LDREX / LDREXD by the type's size.</summary>
		private void CodeLoadExclusive(TypeClass tc, IRegister RegAddress, IRegister RegDest)
		{
			AppendInstruction(ExclusiveInstruction(tc, 0x01900F9F, RegAddress) | (ExclusiveRegister(RegDest) << 12));
		}

		/// <summary>STREXB / STREXH / STREX / STREXD; RegStatus gets 0 when the store succeeded.</summary>
		private void CodeStoreExclusive(TypeClass tc, IRegister RegAddress, IRegister RegSource, IRegister RegStatus)
		{
			AppendInstruction(ExclusiveInstruction(tc, 0x01800F90, RegAddress) | (RegStatus.Num << 12) | ExclusiveRegister(RegSource));
		}

		private uint ExclusiveInstruction(TypeClass tc, uint uiWord, IRegister RegAddress)
		{
			uint uiSize;
			switch (Adapter.GetTypeSize(tc))
			{
				case 1: uiSize = 2; break;
				case 2: uiSize = 3; break;
				case 8: uiSize = 1; break;
				default: uiSize = 0; break;
			}
			return MakeEmptyInstruction(SA_COP_AL) | uiWord | (uiSize << 21) | (RegAddress.Num << 16);
		}

		/// <summary>A doubleword exclusive names the even register of its pair.</summary>
		private static uint ExclusiveRegister(IRegister Reg)
		{
			return Reg.PartnerReg == null ? Reg.Num : Math.Min(Reg.Num, Reg.PartnerReg.Num);
		}

		/// <summary>Sign-extends the low byte or halfword: shift left, then arithmetic shift right.</summary>
		private void CodeSignExtend(IRegister Reg, TypeClass tc)
		{
			int nShift = 32 - 8 * Adapter.GetTypeSize(tc);
			if (nShift > 0 && nShift < 32)
			{
				AppendInstruction(MakeShift(Reg, 0, nShift));
				AppendInstruction(MakeShift(Reg, 2, nShift));
			}
		}

		/// <summary>Clears all but the low byte or halfword.</summary>
		private void CodeZeroExtend(IRegister Reg, TypeClass tc)
		{
			int nSize = Adapter.GetTypeSize(tc);
			if (nSize == 1)
			{
				AppendInstruction(MakeDataProcessing(OPC_AND, Reg, Reg, 0xFF, true));
			}
			else if (nSize == 2)
			{
				AppendInstruction(MakeShift(Reg, 0, 16));
				AppendInstruction(MakeShift(Reg, 1, 16));
			}
		}

		/// <summary>MOV Reg, Reg, shift #n; shift type 0 LSL, 1 LSR, 2 ASR.</summary>
		private uint MakeShift(IRegister Reg, uint uiShiftType, int nShift)
		{
			return MakeDataProcessing(OPC_MOV, Reg, null, ((uint)nShift << 7) | (uiShiftType << 5) | Reg.Num, false);
		}

		#endregion
	}
}
