/*
 * Generates ARM machine words for subroutine calls, register-to-register moves and single-bit
 * reads and writes, and prints a disassembly listing of an emitted code buffer. PrepareCall and
 * FinishCall bracket a call: PrepareCall pushes the caller-saved registers that are in use and
 * returns a CallInfo, which FinishCall takes back to pop them in reverse order. CodeCall emits the
 * branch itself, and for external calls it does its own save and restore around the branch and
 * loads R_PRM0 from the stack pointer. Every word goes through AppendInstruction, and every GPR
 * push or pop is matched by a RecordCodegenStack byte count. Bit access on registers uses branches
 * around conditional code, while bit access on memory repeats an exclusive load, modify and store
 * until the store goes through.
 */
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Core.Components;
using System.IO;
using System.Collections;
using System.Text;
using System;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeARM
{
	public partial class ARM :
		IRiscBackEnd13,
		IRiscBackEnd12,
		IRiscBackEnd11,
		IRiscBackEnd10,
		IRiscBackEnd9,
		IRiscBackEnd8,
		IRiscBackEnd7,
		IRiscBackEnd6,
		IRiscBackEnd5,
		IRiscBackEnd4,
		IRiscBackEnd3,
		IRiscBackEnd2,
		IRiscBackEnd,
		IRiscBackEndDirectCall,
		IRiscBackEndDisassembler,
		IRiscBackEndExceptionInfo,
		ICPPCompatibleBackEnd,
		IRiscBackEndMisalignedAccess,
		ITryCatchBackEnd,
		IAtomicLoadStore64BackEnd
	{
		//----------------------------------------------------------------
		public object PrepareCall(bool bExternal)
		{
			// External calls return null here, so FinishCall does nothing for them, and CodeCall
			// does its own saving on that path.
			if (bExternal) {
				return null;
			}

			// Bit n of this mask stands for GPR n. The mask becomes the low half of the push word,
			// and FinishCall reuses it unchanged for the pop.
			ushort usGPRRegList = 0;

			UInt32 codegenStackSlots = 0;

			UInt32 uiGPRSlots = 0;

			// Only registers that are in use (Usage > 0) and not callee-saved are saved, because
			// the callee keeps callee-saved registers intact and free registers hold nothing.
			ArrayList gprList = RegMan.GetRegisterList(RegisterType.GPR);
			foreach (IRegister registerGPR in gprList) {
				if (registerGPR.Usage > 0 && !IsCalleeSavedRegister(registerGPR)) {
					SetRegister(ref usGPRRegList, registerGPR);
					codegenStackSlots++;
					uiGPRSlots++;
				}
			}

			// UInt32.MaxValue marks that no FPU register needs saving. FinishCall and the push
			// below test for this marker.
			UInt32 uiFirstFPUReg = UInt32.MaxValue;
			UInt32 uiLastFPUReg = UInt32.MaxValue;
			UInt32 uiFPURegCount = 0;

			if (bFPU(TypeClass.Real) || bFPU(TypeClass.LReal)) {
				ArrayList fpuList = RegMan.GetRegisterList(RegisterType.FPU);
				foreach (IRegister registerFPU in fpuList) {
					if (registerFPU.Usage > 0 && !IsCalleeSavedRegister(registerFPU)) {
						if (uiFirstFPUReg == UInt32.MaxValue) {
							uiFirstFPUReg = registerFPU.Num;
						}
						uiLastFPUReg = registerFPU.Num;
					}
				}

				// The FPU save covers one contiguous range: in-use registers 2 and 5 give first 2,
				// last 5 and count 4, so registers 3 and 4 are also saved.
				if (uiFirstFPUReg != UInt32.MaxValue) {
					uiFPURegCount = uiLastFPUReg - uiFirstFPUReg + 1;
				}
				if (uiFirstFPUReg > uiLastFPUReg) {
					// Unreasonable register range found (can be happen with unordered
					// allocation). We don't want to figure out which FP registers
					// are in that range, thus pushing/popping all floating point
					// registers to be on the safe side.
					uiFirstFPUReg = 0;
					uiLastFPUReg = 31;
					uiFPURegCount = 32;
				}

				codegenStackSlots += uiFPURegCount;
			}

			// On 8-byte stack alignment the slot count must be even, so an odd count adds R_GP as
			// padding. For example, 3 GPRs and no FPU registers give 3 slots, so R_GP is added for
			// 4 slots (16 bytes). Only the GPR bytes are passed to RecordCodegenStack.
			if (m_nStackAlignment > 4) {
				if ((codegenStackSlots % 2) != 0) {
					SetRegister(ref usGPRRegList, R_GP);
					codegenStackSlots++;
					uiGPRSlots++;
				}
			}

			CallInfo callinfo = null;

			// The fixed upper halfword combined with the register mask forms the GPR push. The
			// recorded size is 4 bytes per GPR slot, including the padding register.
			if (usGPRRegList != 0) {
				UInt32 instruction = BitHelper.MakeLong(usGPRRegList, 0xe92d);
				AppendInstruction(instruction);
				RecordCodegenStack((int)uiGPRSlots * 4);

				callinfo = new CallInfo();
				callinfo.usGPRRegList = usGPRRegList;
			}

			// The FPU range is pushed after the GPRs, so FinishCall must pop it first.
			if (uiFirstFPUReg != UInt32.MaxValue) {
				AppendInstruction(GetPushPopFPURegs(true, R_SP, uiFirstFPUReg, uiFPURegCount));

				if (callinfo == null) {
					callinfo = new CallInfo();
				}
				callinfo._uiFirstFPUReg = uiFirstFPUReg;
				callinfo._uiFPURegCount = uiFPURegCount;
			}

			return callinfo;
		}

		//----------------------------------------------------------------
		public void FinishCall(bool bExternal, object o)
		{
			// A null object means PrepareCall saved nothing, so nothing needs to be restored.
			if (bExternal || o == null) {
				return;
			}

			CallInfo callinfo = o as CallInfo;

			// The pops run in reverse push order: the FPU range first, then the GPR list.
			if (callinfo._uiFirstFPUReg != UInt32.MaxValue) {
				AppendInstruction(GetPushPopFPURegs(false, R_SP, callinfo._uiFirstFPUReg, callinfo._uiFPURegCount));
			}

			ushort usGPRRegList = callinfo.usGPRRegList;

			// The GPR slot count is recounted from the mask rather than stored: mask 0x0013 has
			// three set bits, which gives -12 bytes for RecordCodegenStack.
			uint tmp = usGPRRegList;
			uint uiGPRSlots = 0;
			for (; tmp != 0; tmp >>= 1) {
				if ((tmp & 1) == 1) {
					uiGPRSlots++;
				}
			}

			if (usGPRRegList != 0) {
				UInt32 instruction = BitHelper.MakeLong(usGPRRegList, 0xe8bd);
				AppendInstruction(instruction);
				RecordCodegenStack(-((int)uiGPRSlots * 4));
			}
		}

		//----------------------------------------------------------------
		public void CodeCall(IRegister RegAddressParam, bool bExternal)
		{
			CodeCall(RegAddressParam, bExternal, false);
		}

		//----------------------------------------------------------------
		public void CodeCall(IRegister RegAddressParam, bool bExternal, bool bGenerateExceptionInfo)
		{
			// For non-external calls all of these stay empty or unset, so only the return-address
			// setup and the branch are emitted.
			ushort usGPRRegList = 0;
			UInt32 uiFirstFPUReg = UInt32.MaxValue;
			UInt32 uiLastFPUReg = UInt32.MaxValue;
			UInt32 uiFPURegCount = 0;
			UInt32 codegenStackSlots = 0;

			IRegister regAddress = RegAddressParam;

			IRegister regPRM0ExternalBackup = null;
			IRegister regPRM0PartnerBackup = null;
			// On the external path the callee gets the caller's stack pointer in R_PRM0 as the
			// base of its parameter list. Anything live in R_PRM0 must therefore be moved aside
			// first.
			if (bExternal) {
				if (bVersionGreaterEqualV35100) {
					// It may be necessary to preserve the Register R_PRM0 (GPR[0] according
					// to Configuration), which must be used as a parameter list base pointer.
					// Furthermore the RegAddressParam has to be copied to another register
					// for the same reason.
					if (R_PRM0.Usage > 0) {
						// The old R_PRM0 value goes to a fresh DWord register. If it was also the
						// call target, regAddress is redirected to the copy, so the branch still
						// uses the original address after R_PRM0 is overwritten.
						regPRM0ExternalBackup = AllocateRegister(TypeClass.DWord);
						if (R_PRM0.PartnerReg != null && bVersionGreaterEqualV35540) {
							// For LREAL parameters on 32 bit targets, the R_PRM0 with usage > 0 is
							// a double register. In this case, the partner register also needs to
							// be restored later.
							regPRM0PartnerBackup = R_PRM0.PartnerReg;
							R_PRM0.PartnerReg = null;
						}
						CodeMove(R_PRM0, regPRM0ExternalBackup);
						R_PRM0.Free();
						if (RegAddressParam == R_PRM0) {
							regAddress = regPRM0ExternalBackup;
						}
					}
				}

				// move stack pointer to parameter list base pointer
				if (bVersionGreaterEqualV35600) {
					R_PRM0.Use();
				}
				// Depending on the version flag, R_PRM0 is marked in use only around this move, so
				// it is not counted as live when the caller-saved registers are gathered below.
				CodeMove(R_SP, R_PRM0);
				if (bVersionGreaterEqualV35600) {
					R_PRM0.Free();
				}

				// save GPR which will be modified in the called function
				ArrayList gprList = RegMan.GetRegisterList(RegisterType.GPR);
				foreach (IRegister registerGPR in gprList) {
					if (registerGPR.Usage > 0 && !IsCalleeSavedRegister(registerGPR)) {
						SetRegister(ref usGPRRegList, registerGPR);
						codegenStackSlots++;
					}
				}

				// save FPU registers?
				if (bFPU(TypeClass.Real) || bFPU(TypeClass.LReal)) {
					ArrayList fpuList = RegMan.GetRegisterList(RegisterType.FPU);
					foreach (IRegister registerFPU in fpuList) {
						if (registerFPU.Usage > 0 && !IsCalleeSavedRegister(registerFPU)) {
							if (uiFirstFPUReg == UInt32.MaxValue) {
								uiFirstFPUReg = registerFPU.Num;
							}
							uiLastFPUReg = registerFPU.Num;
						}
					}

					if (bVersionGreaterEqualV35120) {
						if (uiFirstFPUReg != UInt32.MaxValue) {
							uiFPURegCount = uiLastFPUReg - uiFirstFPUReg + 1;
						}
					}
					else {
						uiFPURegCount = uiLastFPUReg - uiFirstFPUReg + 1;
					}

					if (bVersionGreaterEqualV34000 && (uiFirstFPUReg > uiLastFPUReg)) {
						// Unreasonable register range found (can be happen with unordered
						// allocation). We don't want to figure out which FP registers
						// are in that range, thus pushing/popping all floating point
						// registers to be on the safe side.
						uiFirstFPUReg = 0;
						uiLastFPUReg = 31;
						uiFPURegCount = 32;
					}
				}

				if (m_nStackAlignment > 4) {
					// Same 8-byte alignment padding as in PrepareCall. Here the FP count is added
					// during the check rather than stored in codegenStackSlots.
					if (((codegenStackSlots + uiFPURegCount) % 2) != 0) {
						if (bVersionGreaterEqualV35100) {
							usGPRRegList |= (ushort)(1 << (int)R_GP.Num);
						}
						else {
							usGPRRegList |= (ushort)(1 << (int)R_PRM0.Num);
						}
						codegenStackSlots++;
					}
				}

				// Only GPR slots are recorded here. Unlike PrepareCall, codegenStackSlots never
				// holds the FPU count on this path.
				if (usGPRRegList != 0) {
					UInt32 instruction = BitHelper.MakeLong(usGPRRegList, 0xe92d);
					AppendInstruction(instruction);
					RecordCodegenStack((int)codegenStackSlots * 4);
				}
				// The FPU range is pushed after the GPRs. Further below, its pop depends on an
				// extra version flag that its push does not check.
				if (uiFirstFPUReg != UInt32.MaxValue) {
					AppendInstruction(GetPushPopFPURegs(true, R_SP, uiFirstFPUReg, uiFPURegCount));
				}

				// With exception info, R_FP and a STACKMARKER32 word are pushed, and then a
				// scratch register is zeroed. The register used for the marker and the zero
				// depends on the version flag. The restore block after the call pops these two
				// words in reverse order.
				if (bGenerateExceptionInfo) {
					if (bVersionGreaterEqualV351400) {
						CodePush(R_FP);
						CodeLoadConstant((long)CodegeneratorConstants.STACKMARKER32, TypeClass.DWord, R_GP);
						CodePush(R_GP);
						CodeLoadConstant(0, TypeClass.DWord, R_GP);
					}
					else {
						CodePush(R_FP);
						CodeLoadConstant((long)CodegeneratorConstants.STACKMARKER32, TypeClass.DWord, R_FP);
						CodePush(R_FP);
						CodeLoadConstant(0, TypeClass.DWord, R_FP);
					}
				}
			}

			// Depending on a version flag, four NOPs go in before the return-address setup.
			if (bVersionGreaterEqualV351300) {
				CodeNops(4);
			}

			// push return address
			{
				// This is a register move whose destination field at bit 12 is the link register
				// (or R_LRSave when _bCEStack is set) and whose source is R_PC. It must come right
				// before the branch so that the captured PC value points to the code after the
				// call.
				UInt32 instruction = 0;
				if (_bCEStack && bVersionGreaterEqualV35700) {
					instruction = 0xE1A00000 | R_LRSave.Num << 12 | R_PC.Num;
				}
				else {
					instruction = 0xE1A00000 | R_LR.Num << 12 | R_PC.Num;
				}

				// In this case an add and a push of R_LRSave come between the capture and the
				// branch. Adding 8 keeps the saved address pointing past those extra instructions.
				if (bExternal & bGenerateExceptionInfo && _bCEStack && bVersionGreaterEqualV35700) {
					// add 8 to the saved return address
					AppendInstruction(instruction, 16);
					AppendInstruction(MakeEmptyInstruction(SA_COP_AL) | R_LRSave.Num << 12 | R_LRSave.Num << 16 | 8 | (0x28 << 20));
					CodePushRegister(new IRegister[] {R_LRSave});
				}
				else {
					AppendInstruction(instruction, 8);
				}
			}

			// call
			CodeMove(regAddress, R_PC);

			// invalidate global data info
			m_globaldatainfo.Invalidate();

			// Older version flags with _bCEStack copy R_LRSave back into R_LR after the call.
			// Newer ones pop it instead when the exception-info case below pushed it.
			if (_bCEStack && !bVersionGreaterEqualV35700) {
				CodeMove(R_LRSave, R_LR);
			}

			if (bExternal && bGenerateExceptionInfo && _bCEStack && bVersionGreaterEqualV35700) {
				PopGPRRegisters(new IRegister[] {R_LRSave});
			}

			// The restore runs in reverse save order: exception-info words, FPU range, GPR list,
			// and then R_PRM0.
			if (bExternal) {
				// restore all saved registers
				if (bGenerateExceptionInfo) {
					// The exception-info words are popped in reverse of their pushes. On the newer
					// path a store of R_FP to the stack top comes first, depending on the version
					// flag.
					if (bVersionGreaterEqualV351400) {
						if (bVersionGreaterEqualV351600) {
							CodeStore(TypeClass.DWord, R_SP, null, 0, R_FP, -1);
						}
						CodePop(R_GP);
					}
					else {
						CodePop(R_FP);
					}
					CodePop(R_FP);
				}

				// The FPU range is popped only when an extra version flag is set, unlike its push.
				if (uiFirstFPUReg != UInt32.MaxValue && bVersionGreaterEqualV34000) {
					AppendInstruction(GetPushPopFPURegs(false, R_SP, uiFirstFPUReg, uiFPURegCount));
				}
				if (usGPRRegList != 0) {
					UInt32 instruction = BitHelper.MakeLong(usGPRRegList, 0xe8bd);
					AppendInstruction(instruction);
					RecordCodegenStack(-((int)codegenStackSlots * 4));
				}

				// R_PRM0 is marked in use again. Its old value is copied back unless R_PRM0 was
				// itself the call target, whose content was only kept in the copy.
				if (regPRM0ExternalBackup != null) {
					// restore R_PRM0 and RegAddressParam
					R_PRM0.Use();
					// The partner link cleared before the call is restored here, so a
					// double-register LREAL parameter is complete again for the code that follows.
					if (RegAddressParam != R_PRM0) {
						CodeMove(regPRM0ExternalBackup, R_PRM0);
					}

					// restore partner register if necessary
					if (regPRM0PartnerBackup != null) {
						R_PRM0.PartnerReg = regPRM0PartnerBackup;
					}

					FreeRegister(regPRM0ExternalBackup);
				}
			}
		}

		public void DisassembleCodeBuffer(Stream stream, IBreakpointList bpTable, ICompiledPOU cpou, TextWriter tw)
		{
			// The disassembly always starts at offset 0, whatever the stream position was, and the
			// reader is left open along with the caller's stream.
			stream.Position = 0;
			uint instruction;
			BinaryReader binaryReader = new BinaryReader(stream);

			try {
				uint codePosition = 0;
				// The loop runs until ReadUInt32 throws EndOfStreamException, which the empty
				// catch ends quietly. A trailing partial word of 1 to 3 bytes also ends it and is
				// not printed.
				for (; ; ) {
					instruction = binaryReader.ReadUInt32();
					// With Motorola byte order, each word is swapped before decoding, so the
					// disassembler always sees the same bit layout.
					if (MotorolaByteOrder)
						instruction = BitHelper.Swap(instruction);
					// codePosition is a byte offset that grows by 4 per word. A breakpoint at that
					// offset adds the source expression found for it on its own line above the
					// instruction.
					IBreakpoint bp = bpTable.GetByCodePosition((int)codePosition);
					if (cpou != null && bp != null) {
						ISourcePosition position = cpou.GetSourcePositionOfBreakpoint(bp);

						WhatToFind flags = WhatToFind.expression;
						ILMPreCompileSet precompileset;

						IExpression e = LMServiceProvider.PreCompileSmartCodingService.FindExpressionAtSourcePosition(position, flags, out precompileset);
						if (e != null) {
							tw.WriteLine("{0}", e.ToString());
						}
					}

					InstructionEntry iEntry = new InstructionEntry(instruction, codePosition);
					StringBuilder sb = new StringBuilder();

					iEntry.Breakpoint = bp;

					bool bRes = iEntry.Disassemble(codePosition, sb, this);
					if (bRes) {
						// Some disassembled entries already end with CRLF, so WriteLine is used
						// only when they do not, which keeps blank lines out of the listing.
						if (sb.ToString().EndsWith("\r\n")) {
							tw.Write("{0}", sb.ToString());
						}
						else {
							tw.WriteLine("{0}", sb.ToString());
						}
					}
					else {
						tw.WriteLine("{0}", sb.ToString());
						tw.WriteLine("{0}", "INVALID INSTRUCTION!");
					}

					codePosition += 4;
				}
			}
			catch (EndOfStreamException) {
			}
		}

		public void CodeMove(byte byCondition, IRegister RegSource, IRegister RegDest)
		{
			// do not generate source = source
			if (RegDest == RegSource) {
				return;
			}

			// Register pairs are detected by PartnerReg. A source with a partner is moved as one
			// LREAL (double precision) FPU move, and the destination must also have a partner.
			if (RegSource.Type == RegisterType.FPU && RegDest.Type == RegisterType.FPU) {

				UInt32 instruction = 0;

				instruction = MakeEmptyInstruction(byCondition);

				BitHelper.SetBits(ref instruction, 24, 4, 0xE);

				SetPQRS(ref instruction, 15);

				BitHelper.SetBit(ref instruction, 7, false);

				BitHelper.SetBits(ref instruction, 16, 4, 0);

				if (RegSource.PartnerReg != null) {
					Assert(RegDest.PartnerReg != null, "Incompatible register type");

					SetPrecision(ref instruction, TypeClass.LReal);

					SetFPUReg(ref instruction, RegDest, TypeClass.LReal, FPURegister.Fd);

					SetFPUReg(ref instruction, RegSource, TypeClass.LReal, FPURegister.Fm);
				}
				else {
					SetPrecision(ref instruction, TypeClass.Real);

					SetFPUReg(ref instruction, RegDest, TypeClass.Real, FPURegister.Fd);

					SetFPUReg(ref instruction, RegSource, TypeClass.Real, FPURegister.Fm);
				}

				AppendInstruction(instruction);

				return;
			}

			// A GPR move copies only the main registers. For a 64-bit value held in a pair, the
			// recursive call then moves the partner halves with the same condition.
			if (RegSource.Type == RegisterType.GPR && RegDest.Type == RegisterType.GPR) {
				UInt32 instruction = 0;

				// mov(byCondition, no S, no wide, RegDest, RegSource);
				instruction = MakeEmptyInstruction(byCondition);
				// The ARM MOV data-processing opcode at bit 21, with the register
				// operand taken from the low 4 bits.
				instruction = InsertBits(instruction, OPC_MOV, 21, 4);
				// The source register goes in the low 4 bits and the destination in bits 12 to 15
				// of the move word.
				instruction = InsertBits(instruction, RegSource.Num, 0, 4);
				instruction = InsertBits(instruction, RegDest.Num, 12, 4);

				AppendInstruction(instruction);

				if (RegSource.PartnerReg != null) {
					Assert(RegDest.PartnerReg != null, "Incompatible register type");

					CodeMove(byCondition, RegSource.PartnerReg, RegDest.PartnerReg);
				}
			}
			else {
				// Moves between a GPR and an FPU register are not handled here. They need
				// CodeMoveFPR_to_GPR or CodeMoveGPR_to_FPR.
				Assert(false, "Incompatible register type");
			}
		}

		public void CodeMove(IRegister RegSource, IRegister RegDest)
		{
			CodeMove(SA_COP_AL, RegSource, RegDest);
		}

		/// <summary>
		/// Copies one FPU register into a GPR, and then its partner into the GPR's partner when a
		/// pair is given.
		/// </summary>
		private void CodeMoveFPR_to_GPR(IRegister RegFPU, IRegister RegGPR)
		{
			Assert(RegFPU.Type == RegisterType.FPU && RegGPR.Type == RegisterType.GPR, "Incompatible register type");

			// FPU numbers are split by parity: each pair of registers shares one field value (Num
			// / 2 in bits 16 to 19), and the base word picks the even or odd half. For example,
			// register 5 uses the odd form with field value 2.
			if ((RegFPU.Num % 2) == 0) {
				UInt32 instruction = 0xEE100B10;

				BitHelper.SetBits(ref instruction, 16, 4, RegFPU.Num / 2);

				BitHelper.SetBits(ref instruction, 12, 4, RegGPR.Num);

				AppendInstruction(instruction);
			}
			else {
				UInt32 instruction = 0xEE300B10;

				BitHelper.SetBits(ref instruction, 16, 4, RegFPU.Num / 2);

				BitHelper.SetBits(ref instruction, 12, 4, RegGPR.Num);

				AppendInstruction(instruction);
			}

			if (RegFPU.PartnerReg != null) {
				Assert(RegGPR.PartnerReg != null, "Invalid register usage");
				CodeMoveFPR_to_GPR(RegFPU.PartnerReg, RegGPR.PartnerReg);
			}
		}

		/// <summary>
		/// The mirror of CodeMoveFPR_to_GPR, with the same parity split and field layout, and the
		/// same recursion over partner registers.
		/// </summary>
		private void CodeMoveGPR_to_FPR(IRegister RegGPR, IRegister RegFPU)
		{
			Assert(RegFPU.Type == RegisterType.FPU && RegGPR.Type == RegisterType.GPR, "Incompatible register type");

			if ((RegFPU.Num % 2) == 0) {
				UInt32 instruction = 0xEE000B10;

				BitHelper.SetBits(ref instruction, 16, 4, RegFPU.Num / 2);

				BitHelper.SetBits(ref instruction, 12, 4, RegGPR.Num);

				AppendInstruction(instruction);
			}
			else {
				UInt32 instruction = 0xEE200B10;

				BitHelper.SetBits(ref instruction, 16, 4, RegFPU.Num / 2);

				BitHelper.SetBits(ref instruction, 12, 4, RegGPR.Num);

				AppendInstruction(instruction);
			}

			if (RegFPU.PartnerReg != null) {
				Assert(RegGPR.PartnerReg != null, "Invalid register usage");
				CodeMoveGPR_to_FPR(RegGPR.PartnerReg, RegFPU.PartnerReg);
			}
		}

		public void CodeIncrement(IRegister Reg, Byte	byCount)
		{
			Assert(Reg.Type == RegisterType.GPR, "Invalid register type");

			uint instruction = MakeEmptyInstruction(SA_COP_AL);
			// Reg is placed in both the operand field (bit 16) and the destination field (bit 12),
			// so the register is updated in place. byCount fills the low 12-bit immediate field.
			instruction = InsertBits(instruction, 40, 20, 8);
			instruction = InsertBits(instruction, Reg.Num, 16, 4);
			instruction = InsertBits(instruction, Reg.Num, 12, 4);
			instruction = InsertBits(instruction, byCount, 0, 12);

			AppendInstruction(instruction);
		}

		//-----------------------------------------------------------------
		//	copy a zero-terminated sting from pSrc to pDest
		//	adds \0
		public void CodeStringCopy(IRegister RegSrc, IRegister RegDest, uint uiSize, TypeClass tc)
		{
			// The string copy is emitted by the front end's generic code, not by ARM-specific
			// instructions.
			FrontEnd.CodeStringCopy(RegSrc, RegDest, uiSize, tc);
		}

		//-----------------------------------------------------------------
		public void CodeMemcopy(IRegister RegSrc, IRegister RegDest, uint count)
		{
			// The memory copy is also left to the front end.
			FrontEnd.CodeMemcopy(RegSrc, RegDest, count);
		}

		//-----------------------------------------------------------------
		public bool HasDirectAccess(TypeClass tc, Access access)
		{
			// Direct access depends only on whether exclusive load and store is available,
			// whatever tc and access are. CodeMemoryBitAccess asserts the same flag.
			if (_bLoadStoreRegisterExclusive) {
				return true;
			}
			else {
				return false;
			}
		}

		//-----------------------------------------------------------------
		//	bitaccess (get/set/reset) on destreg with srcreg as mask
		//	dest = dest | BIT(srcreg) or dest &= ~BIT(srcreg)
		//	(source is always LSB)
		public void CodeRegisterBitAccess(IRegister RegSrc, IRegister RegDest, Access access, int nBitNr)
		{
			// Bits 0 to 63 are accepted, and bits above 31 need the upper register of a 64-bit
			// pair.
			Assert(nBitNr < 64 && nBitNr >= 0, "Bit number > 64");
			Assert(RegSrc.Type == RegisterType.GPR && RegDest.Type == RegisterType.GPR, "Invalid register type");

			// For GET the bit is read from the source pair, otherwise it is written into the
			// destination pair. Bit 40, for example, becomes bit 8 of the partner register.
			if (nBitNr > 31) {
				if (access == Access.GET) {
					Assert(RegSrc.PartnerReg != null, "Register not allocated");
					RegSrc = RegSrc.PartnerReg;
				}
				else {
					Assert(RegDest.PartnerReg != null, "Register not allocated");
					RegDest = RegDest.PartnerReg;
				}
				nBitNr -= 32;
			}

			// The mask for the chosen bit is built once in the 12-bit immediate format and is
			// shared by every case below.
			ushort shifteroperand = GetShifterOperand(nBitNr);

			uint instruction = 0;

			switch (access) {
				case Access.GET:
					instruction = MakeEmptyInstruction(SA_COP_AL); // cond always
					instruction = InsertBits(instruction, 1, 25, 1); // op: AND immediate
					instruction = InsertBits(instruction, RegSrc.Num, 16, 4); // src
					instruction = InsertBits(instruction, RegDest.Num, 12, 4); // dst
					instruction = InsertBits(instruction, shifteroperand, 0, 12); // shifteroperand
					AppendInstruction(instruction);

					// GET masks the bit out and then shifts it right by nBitNr, so the result is 0
					// or 1. Bit 5, for example, leaves 0 or 32 after the mask and 0 or 1 after the
					// shift. Bit 0 needs no shift.
					if (nBitNr != 0) {
						instruction = MakeEmptyInstruction(SA_COP_AL); // cond always
						instruction = InsertBits(instruction, 26, 20, 8); // mov, lsr
						instruction = InsertBits(instruction, RegDest.Num, 12, 4);
						instruction = InsertBits(instruction, 1, 5, 1);
						instruction = InsertBits(instruction, RegDest.Num, 0, 4);
						instruction = InsertBits(instruction, (uint)nBitNr, 7, 5);
						AppendInstruction(instruction);
					}

					return;

				case Access.SET:
				case Access.RESET:
				case Access.TOGGLE:
				{
					// Each call gets a unique label, so more than one bit access can appear in one
					// function.
					string sLabel = Adapter.MakeUniqueLabel("__SetResetLabel__");

					// Whether the write happens depends on RegSrc. The TOGGLE layout shows that
					// taking this branch leads to the clearing form, matching the memory version,
					// where a nonzero source sets the bit and zero clears it.
					CodeJump(RegSrc, sLabel, true);

					switch (access) {
						case Access.SET:
							instruction = MakeEmptyInstruction(SA_COP_AL);
							instruction = InsertBits(instruction, 56, 20, 8);
							instruction = InsertBits(instruction, RegDest.Num, 16, 4);
							instruction = InsertBits(instruction, RegDest.Num, 12, 4);
							instruction = InsertBits(instruction, shifteroperand, 0, 12);

							AppendInstruction(instruction);
							DefineLabel(sLabel);
							return;

						case Access.RESET:
							instruction = MakeEmptyInstruction(SA_COP_AL);
							instruction = InsertBits(instruction, 60, 20, 8);
							instruction = InsertBits(instruction, RegDest.Num, 16, 4);
							instruction = InsertBits(instruction, RegDest.Num, 12, 4);
							instruction = InsertBits(instruction, shifteroperand, 0, 12);

							AppendInstruction(instruction);
							DefineLabel(sLabel);
							return;

						case Access.TOGGLE:
							// TOGGLE falls through to the SET form and then jumps over the RESET
							// form, which is reached only by the branch above. So RegSrc's truth
							// value is written into the bit rather than inverting it.
							instruction = MakeEmptyInstruction(SA_COP_AL);
							instruction = InsertBits(instruction, 56, 20, 8);
							instruction = InsertBits(instruction, RegDest.Num, 16, 4);
							instruction = InsertBits(instruction, RegDest.Num, 12, 4);
							instruction = InsertBits(instruction, shifteroperand, 0, 12);
							AppendInstruction(instruction);

							string sLabel2 = Adapter.MakeUniqueLabel("__SRBackendLabel2__");
							CodeJump(sLabel2);

							DefineLabel(sLabel);
							instruction = MakeEmptyInstruction(SA_COP_AL);
							instruction = InsertBits(instruction, 60, 20, 8);
							instruction = InsertBits(instruction, RegDest.Num, 16, 4);
							instruction = InsertBits(instruction, RegDest.Num, 12, 4);
							instruction = InsertBits(instruction, shifteroperand, 0, 12);
							AppendInstruction(instruction);

							DefineLabel(sLabel2);
							return;
					}
				}
					return;
			}
		}

		//-----------------------------------------------------------------
		public void CodeMemoryBitAccess(IRegister RegSrc, IRegister RegDest, Access access, int nBitNr)
		{
				// This overload only raises a debug assertion and emits no code.
				System.Diagnostics.Debug.Assert(false,"Use of obsolete function CodeMemoryBitAccess");
		}

		//-----------------------------------------------------------------
		//	bitaccess (get/set/reset) on memreg dereferenced reg with srcreg as mask
		//	*memreg |= BIT(srcreg) / *memreg &= ~BIT(srcreg)
		public void CodeMemoryBitAccess(IRegister RegSrc, IRegister RegDest, Access access, int nBitNr, TypeClass tc)
		{
			// This works only with exclusive load and store, as HasDirectAccess reports.
			Assert(_bLoadStoreRegisterExclusive, "No direct memory access possible");

			// iDataTypeOffset is the byte offset from the address in RegDest to the 32-bit word
			// that is actually accessed.
			int iDataTypeOffset = 0;
			int typesize = Adapter.GetTypeSize(tc);
			// The checks make sure the bit fits the type: bits 8 to 15 need at least 2 bytes, bits
			// 16 to 31 need 4 bytes and bits 32 to 63 need 8 bytes.
			if (nBitNr > 63) {
				Assert(false, "Unexpected bit number!");
			}
			else if (nBitNr > 31) {
				// only 64 Bit types are valid
				Assert(typesize == 8, "Unexpected type for bit access!");
				nBitNr -= 32;
				// Access lower 4 bytes
				tc = TypeClass.DWord;
				// In little-endian layout, bits 32 to 63 of an 8-byte value are in the word at
				// offset 4, and in Motorola layout they are at offset 0.
				iDataTypeOffset = (MotorolaByteOrder) ? (0) : (4);        // OFFSET to lower 4 bytes
			}
			else if (nBitNr > 15) {
				Assert(typesize >= 4, "Unexpected type for bit access!");
			}
			else if (nBitNr > 7) {
				Assert(typesize >= 2, "Unexpected type for bit access!");
			}

			// RISC supports only 32 bit integer and float loads/store
			if (Adapter.IsLInteger(tc) && bVersionGreaterEqualV351500) {
				// 64-bit integers whose bit is below 32 read the low word instead: offset 0 in
				// little-endian layout and 4 in Motorola layout. Types replaced by DWord above are
				// not changed again here.
				tc = TypeClass.DWord;                  // Access lower part of 64 bit
				iDataTypeOffset = (MotorolaByteOrder) ? (4) : (0);	// the lower part is the second word for Motorola
			}

			ushort shifteroperand = GetShifterOperand(nBitNr);

			uint instruction = 0;

			switch (access) {
				case Access.GET:
				{
					// direct memory access only
					CodeLoad(tc, RegDest, null, iDataTypeOffset, RegDest, 0);

					// RegDest held the address and now holds the loaded word. The same
					// mask-and-shift as in CodeRegisterBitAccess turns it into 0 or 1.
					instruction = MakeEmptyInstruction(SA_COP_AL); // cond always
					instruction = InsertBits(instruction, 1, 25, 1); // op: AND immediate
					instruction = InsertBits(instruction, RegDest.Num, 16, 4); // src: the loaded word
					instruction = InsertBits(instruction, RegDest.Num, 12, 4); // dst
					instruction = InsertBits(instruction, shifteroperand, 0, 12); // shifteroperand
					AppendInstruction(instruction);

					if (nBitNr != 0) {
						instruction = MakeEmptyInstruction(SA_COP_AL); // cond always
						instruction = InsertBits(instruction, 26, 20, 8); // mov, lsr
						instruction = InsertBits(instruction, RegDest.Num, 12, 4);
						instruction = InsertBits(instruction, 1, 5, 1);
						instruction = InsertBits(instruction, RegDest.Num, 0, 4);
						instruction = InsertBits(instruction, (uint)nBitNr, 7, 5);
						AppendInstruction(instruction);
					}

					return;
				}

				case Access.SET:
				case Access.RESET:
				case Access.TOGGLE:
				{
					// The offset is added to the address register first, because the exclusive
					// load and store below take no displacement.
					if (iDataTypeOffset != 0) {
						CodeOperatorConst(Operator.Add, TypeClass.DInt, RegDest, iDataTypeOffset, ref RegDest, false);
					}

					// newvalue holds the loaded word while it is changed, and it is freed at the
					// end of the case.
					IRegister newvalue = AllocateRegister(TypeClass.DWord);

					switch (access) {
						case Access.SET:
						case Access.RESET:
						{
							string sLabel = Adapter.MakeUniqueLabel("__SetResetLabel__");

							// The source test happens once, before the retry loop, so a failed
							// exclusive store retries only the load, modify and store.
							CodeJump(RegSrc, sLabel, true);

							string sLabel2 = Adapter.MakeUniqueLabel("__BitaccessRetryLabel__");
							DefineLabel(sLabel2);

							// The exclusive load, change and exclusive store form a
							// read-modify-write. The jump on store_status sends control back to
							// the retry label, so the sequence repeats when the exclusive store
							// does not complete.
							CodeLoadExclusive(tc, RegDest, newvalue);

							instruction = 0;
							if (access == Access.SET) {
								instruction = MakeEmptyInstruction(SA_COP_AL);
								instruction = InsertBits(instruction, 56, 20, 8);
								instruction = InsertBits(instruction, newvalue.Num, 16, 4);
								instruction = InsertBits(instruction, newvalue.Num, 12, 4);
								instruction = InsertBits(instruction, shifteroperand, 0, 12);

								AppendInstruction(instruction);
							}
							else if (access == Access.RESET) {
								instruction = MakeEmptyInstruction(SA_COP_AL);
								instruction = InsertBits(instruction, 60, 20, 8);
								instruction = InsertBits(instruction, newvalue.Num, 16, 4);
								instruction = InsertBits(instruction, newvalue.Num, 12, 4);
								instruction = InsertBits(instruction, shifteroperand, 0, 12);

								AppendInstruction(instruction);
							}
							else {
								Assert(false, "Invalid bit access");
							}
							IRegister store_status = AllocateRegister(TypeClass.DWord);
							CodeStoreExclusive(tc, RegDest, newvalue, store_status);

							CodeJump(store_status, sLabel2, false);
							FreeRegister(store_status);

							DefineLabel(sLabel);
							break;
						}

						case Access.TOGGLE:
						{
							// TOGGLE keeps the source test inside the loop and uses conditional
							// forms instead of branches, so each retry re-reads memory before
							// choosing whether to set or clear.
							string sLabel = Adapter.MakeUniqueLabel("__bitaccessRetryLabel__");
							DefineLabel(sLabel);

							CodeLoadExclusive(tc, RegDest, newvalue);

							// This compares RegSrc with zero. The next two words run only under NE
							// (set the bit) and EQ (clear the bit), so exactly one of them takes
							// effect.
							instruction = MakeEmptyInstruction(SA_COP_AL);
							instruction = InsertBits(instruction, RegSrc.Num, 16, 4);
							instruction = InsertBits(instruction, 53, 20, 8); // cmp src, #0
							AppendInstruction(instruction);

							instruction = MakeEmptyInstruction(SA_COP_NE);
							instruction = InsertBits(instruction, 56, 20, 8);
							instruction = InsertBits(instruction, newvalue.Num, 16, 4);
							instruction = InsertBits(instruction, newvalue.Num, 12, 4);
							instruction = InsertBits(instruction, shifteroperand, 0, 12);
							AppendInstruction(instruction);

							instruction = MakeEmptyInstruction(SA_COP_EQ);
							instruction = InsertBits(instruction, 60, 20, 8);
							instruction = InsertBits(instruction, newvalue.Num, 16, 4);
							instruction = InsertBits(instruction, newvalue.Num, 12, 4);
							instruction = InsertBits(instruction, shifteroperand, 0, 12);
							AppendInstruction(instruction);
							// store_status is allocated only for the exclusive store and its retry
							// test, and it is freed right after the jump.
							IRegister store_status = AllocateRegister(TypeClass.DWord);
							CodeStoreExclusive(tc, RegDest, newvalue, store_status);

							CodeJump(store_status, sLabel, false);
							FreeRegister(store_status);
							break;
						}
					}

					FreeRegister(newvalue);
					return;
				}
				default:
					return;
			}
		}

	}
}
