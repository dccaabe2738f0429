using System;
using System.Collections;
using System.Collections.Generic;

using PELTELOR.ElreVia.Core.LanguageModel;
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
		#region Register Management

		/// <summary>
		/// Returns a register pair with the specified registers suitable for an expression of
		/// the specified type.
		/// </summary>
		/// <param name="Reg1">First register</param>
		/// <param name="Reg2">Second register</param>
		/// <param name="tc">Type of assembler expression</param>
		/// <returns>The register pair</returns>
		/// <remarks>
		/// For Intel byte order: if Reg1.Num &lt; Reg2.Num then Reg1 will be returned with Reg2 as its partner.
		/// Otherwise, Reg2 will be returned with Reg1 as its partner.
		/// For Motorola byte order the register with the higher number is returned.
		/// </remarks>
		private IRegister MakeRegisterPair(IRegister Reg1, IRegister Reg2, TypeClass tc)
		{
			// Callers must pass two non-null registers and a 64-bit (L) type.
			Assert(Adapter.IsLType(tc) && Reg1 != null && Reg2 != null, "Invalid register usage");

			// An FPU double always uses Reg1 as the primary register with Reg2 as its partner,
			// whatever the numbering.
			if (tc == TypeClass.LReal && (bFPU(tc)))
			{
				Reg1.PartnerReg = Reg2;
				Reg2.PartnerReg = null;
				return Reg1;
			}
			else if (MotorolaByteOrder)
			{
				// For Motorola order the primary register is the higher-numbered one; only the
				// returned register keeps a partner link.
				if (Reg1.Num > Reg2.Num)
				{
					Reg1.PartnerReg = Reg2;
					Reg2.PartnerReg = null;
					return Reg1;
				}
				else
				{
					Reg2.PartnerReg = Reg1;
					Reg1.PartnerReg = null;
					return Reg2;
				}
			}
			else
			{
				// For Intel order the lower-numbered register is primary.
				if (Reg1.Num > Reg2.Num)
				{
					Reg2.PartnerReg = Reg1;
					Reg1.PartnerReg = null;
					return Reg2;
				}
				else
				{
					Reg1.PartnerReg = Reg2;
					Reg2.PartnerReg = null;
					return Reg1;
				}
			}
		}

		/// <summary>
		/// Allocates and returns a register pair for atomic 64-bit access via ldrex / strex.
		/// Requires that the first register is even-numbered and
		/// the second register is directly after the first one.
		/// </summary>
		/// <returns></returns>
		private IRegister AllocateRegisterPairForAtomicAccess()
		{
			ArrayList values = new ArrayList();
			values.AddRange(RegMan.GetRegisterList(RegisterType.GPR));
			// The registers are sorted by number so that adjacent entries can form the even/odd
			// consecutive pair that LDREXD/STREXD require.
			values.Sort(new RegisterAscendingComparer());
			for (int i = 0; i < values.Count; i++)
			{
				IRegister2 register1 = values[i] as IRegister2;
				if (register1.Usage == RegisterUsage.Idle && i < values.Count - 1 && register1.Num % 2 == 0)
				{
					IRegister2 register2 = values[i + 1] as IRegister2;
					if (register2.Usage == RegisterUsage.Idle && register1.Num+1 == register2.Num )
					{
						register1.Use();
						register2.Use();
						// The primary holds the low word: the even register, but the odd one under
						// Motorola byte order, where LDREXD/STREXD put the high word in the even one.
						return MakeRegisterPair(register1, register2, TypeClass.LWord);
					}
				}
			}
			// Fails when no free even register is followed directly by a free register.
			Assert(false, "Expression too complex: Use temporary results!");
			return null;
		}

		/// <summary>
		/// Frees the partner register too, when there is one.
		/// </summary>
		private void FreeRegisterOrPair(IRegister reg)
		{
			reg.Free();
			if (reg.PartnerReg != null)
			{
				reg.PartnerReg.Free();
			}
		}

		private void UseRegisterOrPair(IRegister reg)
		{
			reg.Use();
			if (reg.PartnerReg != null)
			{
				reg.PartnerReg.Use();
			}
		}

		/// <summary>
		/// Register pairs are always rejected, so a preferred NextRegister is never used for 64-bit
		/// values.
		/// </summary>
		private bool IsSuitableRegister(IRegister Reg, TypeClass tc)
		{
			// Does not work for register pairs (don't know wether
			// the register with lower or higher number has to be used!)
			if (Adapter.IsLType(tc))
			{
				return false;
			}
			RegisterType rt = RegisterType.GPR;
			if (Adapter.IsReal(tc) && (bFPU(tc)))
			{
				rt = RegisterType.FPU;
			}

			if (rt != Reg.Type)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Allocate a register according to the type class of an assembler expression.
		/// </summary>
		/// <param name="tc">Type of assempler expression</param>
		public IRegister AllocateRegister(TypeClass tc)
		{
			// A preferred register is taken only if it is free and fits the type; otherwise one is
			// allocated from the manager.
			IRegister r = NextRegister;
			if (r != null && IsSuitableRegister(r, tc) && r.Usage == RegisterUsage.Idle)
			{
				r.Use();
				// don't know about register pair!!!
				Assert(r.PartnerReg == null, "Invalid register usage");
				return r;
			}

			if (tc == TypeClass.Real && (bFPU(tc)))
			{
				return RegMan.AllocateRegister(RegisterType.FPU);
			}
			else if (tc == TypeClass.LReal && (bFPU(tc)))
			{
				return RegMan.AllocateRegisterPair(RegisterType.FPU, true);
			}
			else
			{
				if (Adapter.IsLType(tc))
				{
					// From V3.5, the two halves of a 64-bit value are allocated as any two GPRs
					// and ordered by MakeRegisterPair. Older versions ask the manager for a fixed
					// pair.
					if (bVersionGreaterEqualV35000)
					{
						IRegister rLo = RegMan.AllocateRegister(RegisterType.GPR);
						IRegister rHi = RegMan.AllocateRegister(RegisterType.GPR);
						return MakeRegisterPair(rLo, rHi, tc);
					}
					else
					{
						return RegMan.AllocateRegisterPair(false);
					}
				}
				else
				{
					return RegMan.AllocateRegister(RegisterType.GPR);
				}
			}
		}

		/// <summary>
		/// Return a register to the back end register manager.
		/// </summary>
		/// <param name="Reg">Regiter to return</param>
		public void FreeRegister(IRegister Reg)
		{
			RegMan.FreeRegister(Reg);
		}

		/// <summary>
		/// Checks the internal state of the register manager.
		/// </summary>
		/// <returns>True, if there is no "off-by-one" in usage count.</returns>
		public bool CheckRegisterManager()
		{
			if (!RegMan.CheckState())
			{
				Assert(false, "Register not freed");
				return false;
			}

			return true;
		}
		#endregion

		#region Memory Management
		public IRegister InstancePointer
		{
			get
			{
				// Reading this property marks the instance pointer as used, so the epilog saves
				// and restores it.
				m_bInstancePointerUsed = true;
				return R_IP;
			}
		}

		public IRegister StackPointer
		{
			get { return R_SP; }
		}

		public IRegister FramePointer
		{
			get { return R_FP; }
		}

		public IRegister GetGlobalDataPointer(int nAddress, int iArea, out int nOffset)
		{
			// The loaded GP value is reused when the area matches and the offset fits in the
			// instruction immediate. Otherwise GP is reloaded and the offset becomes 0.
			if ( m_globaldatainfo.IsAreaValid(iArea) )
            {
                int offset = nAddress - m_globaldatainfo.CurrentLoadedAddress;
                if (FitsInImmediate(offset))
                {
                    nOffset = offset;
                    return R_GP;
                }
            }
			// A breakpoint still pending must not refer to a GP-relative location, because GP is
			// about to be reloaded.
			if ( Code4.PendingBreakpoint is IBreakpoint2 bp )
			{
				bp.AreaGPRegister = -1;
				bp.OffsetGPRegister = 0;
			}
			nOffset = 0;
			CodeLoadConstant((uint)nAddress, R_GP, true, iArea);
			Assert(Code4.PendingBreakpoint == null, "Invalid breakpoint data");
			m_globaldatainfo.SetCurrent(nAddress, iArea);
			return R_GP;
		}

		public IRegister GetGlobalDataPointer(TypeClass tc, int nAddress, int iArea, out int nOffset)
		{
			if (Adapter.IsReal(tc) && (bFPU(tc)))
			{
				if (m_globaldatainfo.IsAreaValid(iArea))
				{
					int offset = nAddress - m_globaldatainfo.CurrentLoadedAddress;
					// FPU loads need a word-aligned offset that fits the smaller FPU offset field.
					if (offset % 4 == 0 && (FitsInFPUOffset(offset)))
					{
						nOffset = offset;
						return R_GP; 
					}
				}
				if (Code4.PendingBreakpoint is IBreakpoint2 bp)
				{
					bp.AreaGPRegister = -1;
					bp.OffsetGPRegister = 0;
				}
				nOffset = 0;
				CodeLoadConstant((uint)nAddress, R_GP, true, iArea);
				Assert(Code4.PendingBreakpoint == null, "Invalid breakpoint data");
				m_globaldatainfo.SetCurrent(nAddress, iArea);
				return R_GP;
			}
			return GetGlobalDataPointer(nAddress, iArea, out nOffset);
		}

		public IRegister GetGlobalDataPointer(TypeClass tc, int nAddress, int iArea, out int nOffset, out bool bMisaligned)
		{
			bMisaligned = false;
			if (bVersionGreaterEqualV35400 || (bVersionGreaterEqualV34570 && !bVersionGreaterEqualV35000))
			{
				switch (Adapter.GetTypeSize(tc))
				{
					case 1:			
						bMisaligned = false;
						break;
					case 2:
						bMisaligned = (nAddress % 2 != 0);
						break;
					case 4:
						bMisaligned = (nAddress % 4 != 0);
						break;
					case 8:
						if ((tc == TypeClass.LReal) && (bFPU(tc)))
						{
							bMisaligned = (nAddress % 8 != 0);
						}
						else
						{
							// A 64-bit integer counts as aligned on a 4-byte boundary; only an FPU
							// double needs 8.
							bMisaligned = (nAddress % 4 != 0);
						}
						break;
				}
			}			
			return GetGlobalDataPointer(tc, nAddress, iArea, out nOffset);
		}
		#endregion

		#region Code Generation
		public void GeneratePOUProlog(bool bSystemEntry, int nStackSize, int iArea, ICompiledPOU cpou)
		{
			m_code  = FrontEnd.CreateDefaultCompiledCode();
			m_globaldatainfo.Invalidate();

			Assert(m_regmanList.Count == 1, "Invalid register manager");
			// Per-POU state is cleared before any code is emitted, so values cannot leak in from
			// the previous POU.
			RegMan.Reset();
			m_bInstancePointerUsed = false;
			m_iePrologCreateStack = null;
			m_nStack = 0;
			m_nCodegenStack = 0;
			m_nMaxCodegenStack = 0;
			m_nCPPCompatibleStack = 0;
			m_bCPPCompatible = false;
			m_Signature = null;

			m_Signature = m_scope[cpou.SignatureId];
			if (m_Signature != null && CPPCompatible(m_Signature) == true)
			{
				AppendComment("cpp compatible prolog");
				m_nCPPCompatibleStack = GenerateCPPCompatibleProlog(m_Signature);
				m_nStack += m_nCPPCompatibleStack;
				RecordCodegenStack(m_nCPPCompatibleStack);
				m_bCPPCompatible = true;
			}

			AppendComment("pou prolog");
			if (_bCEStack && bVersionGreaterEqualV35700)
			{
				// In CE-stack mode from V3.5.7, LR and its save register are pushed first and FP
				// separately. The epilog must pop them in the reverse order.
				CodePushRegister(new IRegister[] { R_LR, R_LRSave });
				CodePushRegister(new IRegister[] { R_FP });
			}
			else
			{
				CodePushRegister(new IRegister[] { R_FP, R_LR });
			}
			// In older CE-stack mode, LR is restored from its save register after the push.
			if (_bCEStack && bVersionGreaterEqualV35700 == false)
			{
				// Move the back chain back to the stack
				CodeMove(R_LRSave, R_LR);
			}
			// The frame pointer is set to the stack pointer after the pushes, so FP-relative
			// offsets exclude the saved registers.
			CodeMove(R_SP, R_FP);
			if (nStackSize > 0)
			{
				m_iePrologCreateStack = CodeAllocateStack(nStackSize, R_TEMP, false);
			}
			// reserve room for push instruction
			m_PrologPushInstructions = new MultipleInstructionEntry();
			// Placeholder NOPs hold the register push instructions. They are patched in
			// GeneratePOUEpilog once the set of used registers is known; slot 0 is for GPRs and
			// slot 1 for FPU registers.
			m_PrologPushInstructions.AddInstruction(NopCode);
			if (_FPUType != FPUType.None)
			{
				// reserve room for push instruction
				m_PrologPushInstructions.AddInstruction(NopCode);
			}
			m_code.AppendEntry(m_PrologPushInstructions);
			AppendComment("end of pou prolog");
		}

		public void GenerateTryProlog()
		{
			if (_bCEStack && bVersionGreaterEqualV35700)
			{
				CodePushRegister(new IRegister[] { R_LR, R_LRSave });
				CodePushRegister(new IRegister[] { R_FP });
			}
			else
			{
				CodePushRegister(new IRegister[] { R_FP, R_LR });
			}

            // A pointer to the exception parameter (i.e. a struct of 8 bytes containing
            // 'error context id' and an error code) is stored on the stack and transported to 
            // the system's C++ layer.
            // no word alignment here because we know directly what we are reading.
            // 16 is the size of the four registers pushed on the stack.
            CodeLoad(TypeClass.LWord, StackPointer, null, StackDisplacement, FramePointer, -1);

            if (_bCEStack && bVersionGreaterEqualV35700 == false)
			{
				// Move the back chain back to the stack
				CodeMove(R_LRSave, R_LR);
			}

			// Try blocks can nest, so each one keeps its own push placeholder on a stack.
			// GenerateTryEpilog pops it in LIFO order.
			if (null == m_mieTryCatchStack)
				m_mieTryCatchStack = new Stack<MultipleInstructionEntry>();
			// reserve room for push instruction
			var pushInstructionEntry = new MultipleInstructionEntry();
			m_mieTryCatchStack.Push(pushInstructionEntry);
			pushInstructionEntry.AddInstruction(NopCode);
			if (_FPUType != FPUType.None)
			{
				// reserve room for push instruction
				pushInstructionEntry.AddInstruction(NopCode);
			}

			m_code.AppendEntry(pushInstructionEntry);
			// The code inside the try block can be entered from elsewhere, so the cached global
			// data pointer cannot be trusted.
			m_globaldatainfo.Invalidate();
		}

		public void GeneratePOUEpilog(bool bSystemExit, int nStackSize)
		{
			AppendComment("pou epilog");
			uint uStackSize = 0;
			if (_bCEStack && bVersionGreaterEqualV35700)
				uStackSize = 1; // for saving the lr

			bool bExtraFreeNops = false;
			// now check what to push
			if (_FPUType != FPUType.None)
			{
				ArrayList fpu_list = RegMan.GetRegisterList(RegisterType.FPU);
				// 0xFFFFFFFF marks that no FPU register has been found yet.
				uint lowest_num = 0xFFFFFFFF;
				uint highest_num = 0xFFFFFFFF;
				foreach (IRegister2 csreg in fpu_list)
				{
					// In older versions a system exit saves only callee-saved registers. Scratch
					// registers are skipped in both the FPU and the GPR scans.
					if (bSystemExit && !bVersionGreaterEqualV34120)
					{
						if (!IsCalleeSavedRegister(csreg)) continue;
					}
					if (csreg.EverUsed)
					{
						if (lowest_num == 0xFFFFFFFF)
							lowest_num = csreg.Num;
						highest_num = csreg.Num;
					}
				}
				if (lowest_num != 0xFFFFFFFF)
				{
					// The saved range is contiguous from the lowest to the highest ever-used FPU
					// register, gaps included. For example, s4 and s7 give 7 - 4 + 1 = 4
					// registers.
					uint cregs = highest_num - lowest_num + 1;
					// When the ever-used FPU numbers run backwards, the whole bank of 32 registers
					// is saved instead of an inverted range.
					if (bVersionGreaterEqualV34000 && lowest_num > highest_num)
					{ // IEC memory layout: lowest register is highest num
						lowest_num = 0;
						highest_num = 31;
						cregs = 32;
					}
					// Slot 1 of the prolog placeholder is the FPU push slot. It exists only when
					// an FPU is configured, so this index is valid only inside this branch.
					InstructionEntry iePushInstruction = m_PrologPushInstructions[1] as InstructionEntry;
					iePushInstruction.Instruction = GetPushPopFPURegs(true, R_SP, lowest_num, cregs);
					AppendInstruction(GetPushPopFPURegs(false, R_SP, lowest_num, cregs));
					uStackSize += cregs;
				}
				else
				{
					// No FPU register was ever used, so the reserved FPU push slot is dropped from
					// the prolog.
					m_PrologPushInstructions.Remove(1);
					if (m_iePrologCreateStack != null)
					{
						bExtraFreeNops = true;
					}
				}
			}
			ArrayList list = RegMan.GetRegisterList(RegisterType.GPR);
			ushort register_mask = 0;
			uint cRegisters = 0;
			foreach (IRegister reg in list)
			{
				if (bSystemExit && !bVersionGreaterEqualV34120)
				{
					if (!IsCalleeSavedRegister(reg))
						continue;
				}
				if (reg.EverUsed)
				{
					register_mask |= (ushort)(1 << (int)reg.Num);
					uStackSize++;
					cRegisters++;
				}
			}
			// The instance pointer is saved only when the InstancePointer getter was read, which
			// sets this flag.
			if (m_bInstancePointerUsed)
			{
				register_mask |= (ushort)(1 << (int)R_IP.Num);
				uStackSize++;
				cRegisters++;
			}
			// A system exit also saves and restores the global data pointer, because it is
			// reloaded on demand inside the POU.
			if (bSystemExit)
			{
				register_mask |= (ushort)(1 << (int)R_GP.Num);
				uStackSize++;
				cRegisters++;
			}
			// add Link space to ensure stack alignment, if needed
			if (m_nStackAlignment > 4 && uStackSize % 2 != 0)
			{
				register_mask |= (ushort)(1 << (int)R_LR.Num);
				cRegisters++;
			}
			if (register_mask != 0)
			{
				// build push instruction
				InstructionEntry iePushInstruction = m_PrologPushInstructions[0] as InstructionEntry;
				// The prolog reserved this slot as a NOP; the epilog patches it with a
				// store-multiple of every saved GPR. This works only because the used registers
				// are known once the whole POU body has been generated.
				iePushInstruction.Instruction = BitHelper.MakeLong(register_mask, 0xe92d);
				RecordCodegenStack((int)cRegisters * 4);
				// Epilog
				uint uPopInstr = BitHelper.MakeLong(register_mask, 0xe8bd);
				// write instruction
				AppendInstruction(uPopInstr);
				// remove from model
				RecordCodegenStack(-((int)cRegisters * 4));
			}
			if (m_bCPPCompatible == true)
			{
				GenerateCPPCompatibleEpilog(m_Signature);
			}
			if (nStackSize > 0)
			{
				CodeFreeStack(nStackSize, R_TEMP, false);
			}
			if (m_bCPPCompatible == true)
			{
				PopGPRRegisters(new IRegister[] { R_FP, R_LR });
			}
			else if (_bCEStack && bVersionGreaterEqualV35700)
			{
				PopGPRRegisters(new IRegister[] { R_FP });
				PopGPRRegisters(new IRegister[] { R_PC, R_LRSave });
			}
			else
			{ // make room for jump instruction for saved self test breakpoint
			  // no register should have been allocated so far!!!
				if (Code4.PendingBreakpoint != null)
					CodeNops(4);
				PopGPRRegisters(new IRegister[] { R_FP, R_PC });
			}
			// This stack still holds the LR popped earlier, so it is freed only after the frame
			// pop.
			if (m_nCPPCompatibleStack > 0)
			{ // Note that this includes the lr, which has been popped with pc, but the stack isn't free until here!
				AppendComment("free cpp compatible stack");
				CodeFreeStack(m_nCPPCompatibleStack);
				RecordCodegenStack(-m_nCPPCompatibleStack);
			}
			// Save lr for cpp compatible function into pc, which will now actually perform the return
			if (m_bCPPCompatible == true)
			{
				// For a C++-compatible POU the return happens here: the LR popped from the
				// compatible frame is moved into PC.
				CodeMove(R_LR, R_PC);
			}
			// copy resolved constants, if any available
			if (m_ConstantTable != null)
			{
				// The literal pool goes right after the return code. References are resolved
				// against this offset before the pool is appended, and the table is then cleared
				// for the next POU.
				Assert(m_ConstantTable.ResolveReferences(m_code.CurrentOffset), "Unable to resolve constant references");
				m_code.AppendEntry(m_ConstantTable);
				m_ConstantTable = null; // next POU
			}
			if (bExtraFreeNops)
			{ // may removed unused pragma instructions again
				// Removing the FPU NOP shortened the prolog by 4 bytes. The stack-allocation
				// instruction emitted before it is adjusted by the same 4 bytes.
				m_iePrologCreateStack.Instruction -= 4;
			}
			// The register state is reset so the next POU starts with no registers in use. Both
			// stack models must be back at zero here, or pushes and pops were unbalanced.
			RegMan.Reset();
			m_bInstancePointerUsed = false;
			Assert(m_nCodegenStack == 0, "Stack not clear");
			Assert(m_nStack == 0, "Stack not clear");
			ICompiledPOU5 cmpPou = Adapter.CurrentPOU as ICompiledPOU5;
			cmpPou.CodeGeneratorStackSize = m_nMaxCodegenStack;
		}

		public void GenerateTryEpilog()
		{
			int nStackSize = 0;
			if (_bCEStack && bVersionGreaterEqualV35700)
				nStackSize = 1; // for saving the lr

			// This takes the placeholder that the innermost GenerateTryProlog pushed.
			var pushInstructionEntry = m_mieTryCatchStack.Pop();

			// now check what to push
			if (_FPUType != FPUType.None)
			{
				uint nFirst = 0, nLast = 0;
				int iCount = 0;
				if (CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 7, 30))
					iCount = GetEverUsedFPURegister(out nFirst, out nLast);
                else
					iCount = GetUsedFPURegister(out nFirst, out nLast);

				if (iCount > 0)
				{
					InstructionEntry iePushInstruction = pushInstructionEntry[1] as InstructionEntry;
					iePushInstruction.Instruction = GetPushPopFPURegs(true, R_SP, nFirst, (uint)iCount);
					AppendInstruction(GetPushPopFPURegs(false, R_SP, nFirst, (uint)iCount));
					nStackSize += iCount;
				}
			}
			ushort wRegMask = 0;
			int iCregs = GetEverUsedGPRegisterMask(out wRegMask, ref nStackSize);
			if (wRegMask != 0)
			{
				// build push instruction
				InstructionEntry ieInstruction = pushInstructionEntry[0] as InstructionEntry;
				ieInstruction.Instruction = BitHelper.MakeLong(wRegMask, 0xe92d);
				RecordCodegenStack(iCregs * 4);
				// Epilog
				uint uPopInstr = BitHelper.MakeLong(wRegMask, 0xe8bd);
				// write instruction
				AppendInstruction(uPopInstr);
				// remove from model
				RecordCodegenStack(-(iCregs * 4));
			}

			if (_bCEStack && bVersionGreaterEqualV35700)
			{
				PopGPRRegisters(new IRegister[] { R_FP });
				PopGPRRegisters(new IRegister[] { R_PC, R_LRSave });
			}
			else
			{
				PopGPRRegisters(new IRegister[] { R_FP, R_PC });
			}

			// Only from V3.5.13 does a try epilog flush constants and reset the register state the
			// way the POU epilog does.
			if (bVersionGreaterEqualV351300)
			{
				// copy resolved constants, if any available
				if (m_ConstantTable != null)
				{
					Assert(m_ConstantTable.ResolveReferences(m_code.CurrentOffset), "Unable to resolve constant references");
					m_code.AppendEntry(m_ConstantTable);
					m_ConstantTable = null; // next POU
				}

				RegMan.Reset();
				m_bInstancePointerUsed = false;
				Assert(m_nCodegenStack == 0, "Stack not clear");
				Assert(m_nStack == 0, "Stack not clear");
				ICompiledPOU5 cmpPou = Adapter.CurrentPOU as ICompiledPOU5;
				cmpPou.CodeGeneratorStackSize = m_nMaxCodegenStack;
			}
		}

		public ICompiledCode GenerateCode(ICompiledPOU cpou)
		{
			m_code.Generate(cpou);
			return m_code;
		}
		#endregion

		#region Low level instruction generation
		public void CodeJump(IRegister RegCond, string stLabel, bool bJumpIfFalse)
		{
			// Any branch leaves GP contents undefined at the target, so the cached GP address is
			// invalidated.
			m_globaldatainfo.Invalidate();
			uint uCode;
			// CMP Rreg, #0
			uCode = MakeEmptyInstruction(SA_COP_AL);
			uint uReg = RegCond.Num << 16;
			// Compares the register with 0. The branch that follows is taken on EQ when jumping if
			// false, and on NE otherwise.
			uint uImm = 0x03500000; // CMP with S and I, constant 0
			AppendInstruction(uCode | uReg | uImm);

			if (bJumpIfFalse)
				uCode = MakeEmptyInstruction(SA_COP_EQ);
			else
				uCode = MakeEmptyInstruction(SA_COP_NE);
			uCode |= 0x0A000000; // B
			AppendBranchInstruction(uCode, true);
			m_code.UseLabel(stLabel);

			// Versions before V3.3 add a NOP after each branch.
			if (!bVersionGreaterEqualV3300)
				AppendInstruction(NopCode);
		}

		public void CodeJump(string stLabel)
		{
			m_globaldatainfo.Invalidate();
			uint uCode = MakeEmptyInstruction(SA_COP_AL);
			uCode |= 0x0A000000; // B
			AppendBranchInstruction(uCode, false);
			m_code.UseLabel(stLabel);
			if (!bVersionGreaterEqualV3300)
				AppendInstruction(NopCode);
		}

		public bool CodeJump(Operator op, TypeClass tcOperands, IRegister Reg1, IRegister Reg2, string stLabel)
		{
			// 64-bit integers and strings get no inline compare-and-branch. Returning false lets
			// the caller generate generic code.
			if ((Adapter.IsLType(tcOperands) && !Adapter.IsReal(tcOperands)) || Adapter.IsString(tcOperands))
				return false; // no inline code
			if (Adapter.IsReal(tcOperands) && !(bFPU(tcOperands)))
				return false;

			m_globaldatainfo.Invalidate();
			if (Adapter.IsReal(tcOperands))
			{
				CodeFPUOperator(Operator.GT, tcOperands, Reg1, Reg2, null);
			}
			else
			{
				// cmp reg1, reg2
				uint uCode = MakeEmptyInstruction(SA_COP_AL);
				uint uReg1 = Reg1.Num << 16;
				uint uReg2 = Reg2.Num;
				uint uCommon = 0x01500000; // CMP
				AppendInstruction(uCode | uReg1 | uReg2 | uCommon);
			}
			CodeJump(op, tcOperands, stLabel);
			return true;
		}

		public bool CodeJump(Operator op, TypeClass tcOperands, IRegister Reg, long l, string stLabel)
		{
			if ((Adapter.IsLType(tcOperands) && !Adapter.IsReal(tcOperands)) || Adapter.IsString(tcOperands))
				return false; // no inline code
			if (Adapter.IsReal(tcOperands) && !(bFPU(tcOperands)))
				return false;

			Int64Union uConstant;
			uConstant = new Int64Union();
			uConstant.m_long = l;
			if (Adapter.IsReal(tcOperands))
			{
				if (!CodeFPUOperatorConst(op, tcOperands, Reg, uConstant, null, false))
					return false;
			}
			else
			{
				// check for valid constant
				// currently only integers without denominator
				if (uConstant.m_ulong > (0xff >> 1))
					return false;

				// cmp Reg1, imm
				uint uCode = MakeEmptyInstruction(SA_COP_AL);
				uint uReg1 = Reg.Num << 16;
				uint uCommon = 0x03500000; // CMP with I
				uint uImm = uConstant.m_byte0;
				AppendInstruction(uCode | uReg1 | uCommon | uImm);
			}

			m_globaldatainfo.Invalidate();

			CodeJump(op, tcOperands, stLabel);
			return true;
		}

		public string DefineLabel(string stLabel)
		{
			m_globaldatainfo.Invalidate();
			return m_code.DefineLabel(stLabel);
		}
		#endregion

		private void CodeCall(IExpression expCallTarget)
		{
			// call address in register
			IRegister reg = FrontEnd.Generate(expCallTarget);

			// move lr,pc
			uint inst = 0;
			if (_bCEStack && bVersionGreaterEqualV35700)
			{
				// MOV LRSave, PC. Reading PC yields the current address plus 8, which is the
				// return point after the following MOV PC, reg.
				inst = 0xE1A00000 // always, 'MOV' operation
				  | (R_LRSave.Num << 12) // destination register
				  | R_PC.Num; // operand register
			}
			else
			{
				inst = 0xE1A00000 // always, 'MOV' operation
				  | (R_LR.Num << 12) // destination register
				  | R_PC.Num; // operand register
			}
			
			AppendInstruction(inst, 8); // relative at currentposition + 8
			CodeMove(reg, R_PC);
			m_globaldatainfo.Invalidate();
			FreeRegister(reg);

			// In older CE-stack mode, LR is restored from LRSave after the call returns.
			if (_bCEStack && bVersionGreaterEqualV35700 == false)
			{
				// move lr back
				CodeMove(R_LRSave, R_LR);
			}
		}
	}
}
