/*
 * Emits ARM floating-point conversion instructions and the register save and restore sequences
 * around calls, as part of the ARM code generator. CodeFPUConvert builds one 32-bit coprocessor
 * word through SetPQRS, SetPrecision and SetFPUReg. It adds core-to-FPU moves and extra
 * normalization words when a conversion crosses register files. The save code turns
 * register-manager lists into 16-bit register masks or FPU register ranges and appends store- or
 * load-multiple words; CodePushAllUsedRegisters and CodePopAllUsedRegisters recompute the same
 * masks, so register usage must not change between them. SetupNewRegisterLevel and
 * RestoreRegisterLevel share m_regmanList and a pool of spare managers, and each restore removes
 * the level the latest setup added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeARM
{
    public partial class ARM 
        : IRiscBackEnd13
        , IRiscBackEnd12
        , IRiscBackEnd11
        , IRiscBackEnd10
        , IRiscBackEnd9
        , IRiscBackEnd8
        , IRiscBackEnd7
        , IRiscBackEnd6
        , IRiscBackEnd5
        , IRiscBackEnd4
        , IRiscBackEnd3
        , IRiscBackEnd2
        , IRiscBackEnd
        , IRiscBackEndDirectCall
        , IRiscBackEndDisassembler
        , IRiscBackEndExceptionInfo
        , ICPPCompatibleBackEnd
        , IRiscBackEndMisalignedAccess
        , ITryCatchBackEnd
        , IAtomicLoadStore64BackEnd
    {
        /// <summary>
        /// uses FPU functions for converting
        /// </summary>
        private IRegister CodeFPUConvert(IRegister RegSrc, TypeClass tcFrom, TypeClass tcTo, bool bImplicit)
        {
            // Both asserts are preconditions: at least one side must be REAL or LREAL, and neither
            // side may be an LInteger class, since this path emits only single FPU instructions.
            Assert(Adapter.IsReal(tcFrom) || Adapter.IsReal(tcTo), "Real conversion expected");
            Assert(!Adapter.IsLInteger(tcFrom) && !Adapter.IsLInteger(tcTo), "Needs external function call");
            // Identical classes need no instruction, so the source register is returned unchanged
            // and still belongs to the caller.
            if (tcFrom == tcTo)
            {
                return RegSrc;
            }
            // The word starts from the MakeEmptyInstruction(SA_COP_AL) template with bits 24-27
            // set to 14, and SetPQRS with 0xf sets all four of bits 23, 21, 20 and 6. Every FPU
            // branch below adds its precision, operation and register fields to this same word.
            uint ui = this.MakeEmptyInstruction(SA_COP_AL);
            BitHelper.SetBits(ref ui, 24, 4, 14);			//coprocessor data processing
            SetPQRS(ref ui, 0xf);
            // Widening encodes Fm from the source before freeing it, and only then allocates the
            // LREAL destination pair, so a reused register number cannot disturb the operand field
            // already written.
            if (tcFrom == TypeClass.Real && tcTo == TypeClass.LReal)
            {
                SetPrecision(ref ui, tcFrom);			//source precision
                BitHelper.SetBit(ref ui, 7, true);
                BitHelper.SetBits(ref ui, 16, 4, 7);					//FPU operation (convert)
                SetFPUReg(ref ui, RegSrc, TypeClass.Real, FPURegister.Fm);
                FreeRegister(RegSrc);
                RegSrc = AllocateRegister(TypeClass.LReal);
                SetFPUReg(ref ui, RegSrc, TypeClass.LReal, FPURegister.Fd);
                AppendInstruction(ui);
                return RegSrc;
            }
            else if (tcFrom == TypeClass.LReal && tcTo == TypeClass.Real)
            {
                SetPrecision(ref ui, tcFrom);			//source precision
                BitHelper.SetBit(ref ui, 7, true);
                BitHelper.SetBits(ref ui, 16, 4, 7);					//FPU operation (convert)
                SetFPUReg(ref ui, RegSrc, TypeClass.LReal, FPURegister.Fm);
                FreeRegister(RegSrc);
                RegSrc = AllocateRegister(TypeClass.Real);
                SetFPUReg(ref ui, RegSrc, TypeClass.Real, FPURegister.Fd);
                AppendInstruction(ui);
                return RegSrc;
            }

            //int-to-float conversions:
            switch (tcTo)
            {
                case TypeClass.Real:
                case TypeClass.LReal:
                    switch (tcFrom)
                    {
                        case TypeClass.Bool:
                        case TypeClass.Bit:
                        case TypeClass.Byte:
                        case TypeClass.Word:
                        case TypeClass.DWord:
                        case TypeClass.SInt:
                        case TypeClass.Int:
                        case TypeClass.DInt:
                        case TypeClass.USInt:
                        case TypeClass.UInt:
                        case TypeClass.UDInt:
                        case TypeClass.Time:
                        case TypeClass.Date:
                        case TypeClass.DateAndTime:
                        case TypeClass.TimeOfDay:
                        case TypeClass.Reference:
                        case TypeClass.Enum:
                            //1: move int from core-register into fpu:
                            IRegister RegFPU = AllocateRegister(tcTo);
                            CodeMoveGPRToFPU(RegSrc, RegFPU);
                            FreeRegister(RegSrc);
                            RegSrc = RegFPU;
                            //2: convert int to float:
                            SetPrecision(ref ui, tcTo);					//destination precision
                            BitHelper.SetBits(ref ui, 16, 4, 8);						//FPU operation (int to float conv.)
                            // Bit 7 chooses how the integer bits are read, as decided by
                            // Adapter.IsSigned: for example, a class it reports as signed sets the
                            // bit and one it reports as unsigned clears it.
                            if(Adapter.IsSigned(tcFrom))
                            {
                                BitHelper.SetBit(ref ui, 7, true);
                            }
                            else
                            {
                                BitHelper.SetBit(ref ui, 7, false);
                            }
                            // For an LREAL target the register has a partner, which SetFPUReg
                            // rejects for a REAL operand. Clearing the partner briefly lets the
                            // lower register of the pair be encoded as the single-precision
                            // integer source Fm. Restoring it before Fd is encoded keeps the pair
                            // valid for the LREAL destination.
                            IRegister PartnerTemp = RegSrc.PartnerReg;
                            RegSrc.PartnerReg = null;
                            SetFPUReg(ref ui, RegSrc, TypeClass.Real, FPURegister.Fm);
                            RegSrc.PartnerReg = PartnerTemp;
                            SetFPUReg(ref ui, RegSrc, tcTo, FPURegister.Fd);
                            AppendInstruction(ui);

                            break;

                        default:
                            Assert(false, "Unsupported conversion!");
                            break;
                    }
                    break;

                //float-to-int conversions:
                case TypeClass.Bool:
                case TypeClass.Bit:
                case TypeClass.Byte:
                case TypeClass.Word:
                case TypeClass.DWord:
                case TypeClass.SInt:
                case TypeClass.Int:
                case TypeClass.DInt:
                case TypeClass.USInt:
                case TypeClass.UInt:
                case TypeClass.UDInt:
                case TypeClass.Time:
                case TypeClass.Date:
                case TypeClass.DateAndTime:
                case TypeClass.TimeOfDay:
                case TypeClass.Reference:
                case TypeClass.Enum:
                    if (tcFrom == TypeClass.Real || tcFrom == TypeClass.LReal)
                    {
                        // With the newer version, the result comes from a not-equal comparison
                        // against the constant from Int64Union.Empty(), which gives the BOOL
                        // directly. The break leaves the outer switch and skips the conversion and
                        // normalization below.
                        if ((tcTo == TypeClass.Bool || tcTo == TypeClass.Bit) && bVersionGreaterEqualV35700)
                        {
                            // since V3.5 SP7 the conversion 'REAL/LREAL -> BOOL/BIT' is done by an FPU operation with a constant
                            IRegister RegResult = AllocateRegister(tcTo);
                            CodeFPUOperatorConst(Operator.NE, tcFrom, RegSrc, Int64Union.Empty(), RegResult, false);
                            FreeRegister(RegSrc);
                            RegSrc = RegResult;
                            break;
                        }

                        //1: convert float to int:
                        SetPrecision(ref ui, tcFrom);					//source precision
                        BitHelper.SetBit(ref ui, 7, false);
                        if (Adapter.IsSigned(tcTo))
                        {
                            BitHelper.SetBits(ref ui, 16, 4, 13);						//FPU operation (float to signed int conv.)
                        }
                        else
                        {
                            BitHelper.SetBits(ref ui, 16, 4, 12);						//FPU operation (float to unsigned int conv.)
                        }
                        // Fm is encoded first; then the source is freed and its number is reused
                        // as Fd, so the integer lands in the lower single register of the source.
                        // Clearing PartnerReg lets that register pass SetFPUReg's REAL check even
                        // when the source was an LREAL pair.
                        SetFPUReg(ref ui, RegSrc, tcFrom, FPURegister.Fm);
                        FreeRegister(RegSrc);
                        RegSrc.PartnerReg = null;
                        SetFPUReg(ref ui, RegSrc, TypeClass.Real, FPURegister.Fd);
                        AppendInstruction(ui);

                        //2: move int from fpu into core-register:
                        IRegister RegDest = AllocateRegister(tcTo);
                        CodeMoveFPUToGPR(RegSrc, RegDest);
                        RegSrc = RegDest;

                        if (tcTo == TypeClass.Bool || tcTo == TypeClass.Bit)
                        {
                            // The result is normalized to 0 or 1 with the following instructions:
                            // MOVS    Rd, Rd
                            // MOVNE   Rd, #1
                            ui = this.MakeEmptyInstruction(SA_COP_AL);
                            ui = InsertBits(ui, 0x1B, 20, 5);
                            ui = InsertBits(ui, RegSrc.Num, 0, 4);
                            ui = InsertBits(ui, RegSrc.Num, 12, 4);
                            AppendInstruction(ui);

                            // The second word carries the NE condition, so it only acts when the
                            // preceding flag-setting move saw a non-zero value. The fixed constant
                            // is OR'd with the destination number shifted into bits 12-15.
                            ui = this.MakeEmptyInstruction(SA_COP_NE);
                            uint RegSrcNum = RegSrc.Num << 12;
                            uint Fix = 0x03A00001;
                            AppendInstruction(ui | RegSrcNum | Fix);
                        }
                    }
                    else
                    {
                        Assert(false, "Unsupported conversion!");
                    }
                    break;

                default:
                    Assert(false, "Unsupported conversion");
                    break;
            }
            // Every path returns the register holding the result. On an unsupported combination
            // the assert fires, and RegSrc comes back as it was with no word appended.
            return RegSrc;
        }

        /// <summary>
        /// Each of the four low bits of byPQRS drives one scattered instruction bit: bit 3 goes to
        /// bit 23, bit 2 to bit 21, bit 1 to bit 20, and bit 0 to bit 6. For example, 0xf sets all
        /// four, while 0x8 sets only bit 23.
        /// </summary>
        private void SetPQRS(ref uint uiInstruction, byte byPQRS)
        {
            BitHelper.SetBit(ref uiInstruction, 23, (byPQRS & (1 << 3)) != 0);          //P bit
            BitHelper.SetBit(ref uiInstruction, 21, (byPQRS & (1 << 2)) != 0);          //Q bit
            BitHelper.SetBit(ref uiInstruction, 20, (byPQRS & (1 << 1)) != 0);          //R bit
            BitHelper.SetBit(ref uiInstruction, 6, (byPQRS & (1 << 0)) != 0);           //S bit
        }

        /// <summary>
        ///sets the fpu operation precision (single/double)
        /// </summary>
        private void SetPrecision(ref uint uiInstruction, TypeClass tc)
        {
            // Classes that bFPU rejects leave bits 8-11 untouched; otherwise REAL writes 10 and
            // every other class writes 11.
            if (!bFPU(tc))
                return;
            if (tc == TypeClass.Real)
            {
                BitHelper.SetBits(ref uiInstruction, 8, 4, 10);			//single precision
            }
            else
            {
                BitHelper.SetBits(ref uiInstruction, 8, 4, 11);			//double precision
            }
        }

        private void SetFPUReg(ref uint uiInstruction, uint uiRegNum, TypeClass tc, FPURegister RegPos)
        {
            // LREAL numbers count single registers, so an even number 2n maps to double register
            // n; for example, 6 becomes 3.
            if (tc == TypeClass.LReal)
            {
                uiRegNum /= 2;
            }
            int index_4 = 0;
            int index_1 = 0;
            // Fd uses bits 12-15 plus bit 22, Fn uses bits 16-19 plus bit 7, and Fm uses bits 0-3
            // plus bit 5. For example, REAL register 5 as Fd writes 2 into bits 12-15 and sets bit
            // 22, while LREAL register 6 as Fm writes 3 into bits 0-3 and clears bit 5.
            switch (RegPos)
            {
                case FPURegister.Fd: index_4 = 12; index_1 = 22; break;
                case FPURegister.Fn: index_4 = 16; index_1 = 7; break;
                case FPURegister.Fm: index_4 = 0; index_1 = 5; break;
                // An unknown position asserts and returns before any bit of the word is changed.
                default: Assert(false, "Invalid FPU register"); return;
            }
            if (tc == TypeClass.LReal)
            {
                //LREAL: use 4 bits and doubleword identifier bit
                BitHelper.SetBits(ref uiInstruction, index_4, 4, uiRegNum);
                BitHelper.SetBit(ref uiInstruction, index_1, false);
            }
            else
            {
                //REAL: use 5 bits, the upper 4 bits as reg.num, the extra bit as last bit of reg.num
                BitHelper.SetBits(ref uiInstruction, index_4, 4, uiRegNum >> 1);
                BitHelper.SetBit(ref uiInstruction, index_1, (uiRegNum & 1) != 0);
            }
        }

        /// <summary>
        /// Checks the register against the class before delegating. It must be an FPU register. An
        /// LREAL needs an even number whose partner has the next number, such as 4 with partner 5.
        /// A REAL must have no partner, and bFPU must accept the class. On failure the word is left
        /// unchanged after the assert.
        /// </summary>
        private void SetFPUReg(ref uint uiInstruction, IRegister Reg, TypeClass tc, FPURegister RegPos)
        {
            uint uiRegNum = Reg.Num;
            if (Reg.Type != RegisterType.FPU
                || (tc == TypeClass.LReal && uiRegNum % 2 != 0)
                || (tc == TypeClass.LReal && (Reg.PartnerReg == null || Reg.PartnerReg.Num != uiRegNum + 1))
                || (tc == TypeClass.Real && Reg.PartnerReg != null)
                || !bFPU(tc))
            {
                Assert(false, "Invalid FPU operation");
                return;
            }
            SetFPUReg(ref uiInstruction, Reg.Num, tc, RegPos);
        }

        public void CodeLoadStringByteArray(string st, byte[] bytes, TypeClass tc, IRegister RegDest)
        {
            // LR is copied to a temporary first because the branch-with-link below overwrites it;
            // it is moved back at the end.
            IRegister RegTemp = AllocateRegister(TypeClass.DWord);
            CodeMove(R_LR, RegTemp);
            StringConstantEntry ce = new StringConstantEntry(st, bytes, tc);
            // The constant is placed inline as whole words, so its size must be a multiple of 4,
            // matching StringConstantAlignment.
            Assert(ce.CodeSize % 4 == 0, "Alignment of string constant");
            uint uiWordlength = ce.CodeSize / 4;
            //branch with link over the string constant, LR then holds its address
            uint ui = this.MakeEmptyInstruction(SA_COP_AL);
            ui = InsertBits(ui, 0xB, 24, 4);
            // ARM reads the PC 8 bytes ahead, so an offset of wordlength-1 words lands just past
            // the constant. For a 12-byte constant, wordlength is 3 and the offset is 2: a branch
            // at A goes to A+8+8 = A+16, while the constant occupies A+4 to A+15.
            ui = InsertBits(ui, uiWordlength - 1, 0, 24);
            AppendInstruction(ui, (uiWordlength + 3) * 4);
            // The entry must follow the branch directly, so that the return address the branch
            // leaves in LR is the constant's first byte.
            m_code.AppendEntry(ce);
            CodeMove(R_LR, RegDest);
            CodeMove(RegTemp, R_LR);
            FreeRegister(RegTemp);
        }

        /// <summary>
        /// Returns m_bCDECL for CDECL, true for each version-gated property once its version flag
        /// is set, and false for every other property.
        /// </summary>
        public bool GetProperty(CodegeneratorProperties cgpProperty)
        {
            if (CodegeneratorProperties.CGPROP_CDECL == cgpProperty)
            {
                return m_bCDECL;
            }
            if (bVersionGreaterEqualV35100 && CodegeneratorProperties.CGPROP_SETNEXT == cgpProperty)
            {
                return true;
            }
            // This property is true only when LWORD cannot be read directly. Otherwise it falls
            // through checks that test other properties and ends as false.
            if (CodegeneratorProperties.CPG_ALLOW_USERINPUT_AS_TYPE == cgpProperty)
            {
                if (!this.HasDirectAccess(TypeClass.LWord, Access.READ))
                    return true;
            }
            if (bVersionGreaterEqualV351700 && CodegeneratorProperties.CGPROP_CPPCOMPATIBLE == cgpProperty)
            {
                return true;
            }
            if (bVersionGreaterEqualV351700 && CodegeneratorProperties.CGPROP_MISALIGNEDACCESS == cgpProperty)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Sizes are rounded to argument slots. An interface union always gives 4, any compiled
        /// size up to 4 bytes gives 4 (a 2-byte INT, for example), and anything larger gives 8 (an
        /// 8-byte LREAL, for example).
        /// </summary>
        public int GetExternalInputSize(int iIndexInput, IVariable varInput)
        {
            // need to use 'varInput.Type' here because this explicitly need to be the original type, not the 'CompileType'
            if (IsInterfaceUnion(varInput.Type))
            {
                // an 'interface union' assigned to a 'FB_EXIT' parameters takes always the parameter over as point
                return 4;
            }

            int iSize = varInput.CompiledType.Size(m_scope);
            if (iSize <= 4)
                return 4;
            return 8;
        }

        public int GetExternalInputGranularity(IType type)
        {
            // For Arm Clang a 64bit argument need to be 8 byte aligned, too.
            // The compiler can not generate code for a call with a unaligned 64bit parameter.
            if (Clang && Adapter.IsLType(type.Class))
                return 8;
            // Every other case, including L types when Clang is off, uses 4-byte granularity.
            return 4;
        }

        public int StringConstantAlignment { get { return 4; } }


        /// <summary>
        /// Chooses the extension from the signedness of tc: signed classes are sign-extended and
        /// all others zero-extended, in place on Reg.
        /// </summary>
        public void CodeExtendRegister(TypeClass tc, IRegister Reg)
        {
            if (Adapter.IsSigned(tc))
                CodeSignExtend(Reg, tc);
            else
                CodeZeroExtend(Reg, tc);
        }

        /// <returns>True = The type must be handled like a scalar type</returns>
        private bool IsLikeScalar(ICompiledType type)
        {
            // Classes that are truly scalar return false here, so the result is true only for
            // non-scalar types that Adapter.IsLikeScalar still accepts.
            if (Adapter.IsScalar(type.Class))
                return false;
            return Adapter.IsLikeScalar(type);
        }

        /// <summary>
        /// Marks a register as bit Num of a 16-bit mask, the layout that CodeLoadMultipleRegisters
        /// also uses for its register list. For example, R4 ORs in 0x0010 and R11 ORs in 0x0800.
        /// Existing bits are kept, so masks build up across calls.
        /// </summary>
        private void SetRegister(ref ushort us, IRegister reg)
        {
            us |= (ushort)(1 << (int)reg.Num);
        }
        private void SetRegister(ref ushort us, uint uiRegNum)
        {
            us |= (ushort)(1 << (int)uiRegNum);
        }

        #region IRiscBackEnd8 Members

        /// <summary>
        /// No type class ever needs a helper call for atomic access in this back end.
        /// </summary>
        public bool NeedsAtomicAccessCall(PELTELOR.ElreVia.Core.LanguageModel.TypeClass tc, bool bWrite)
        {
            return false;
        }

        public bool SupportSetNextStatement { get { return true; } }

        public int FloatingGPRegister { get { return (int)R_GP.Num; } }

        public bool FPUSupport
        {
            get
            {
                // Only an FPU type of None reports that floating-point hardware is absent.
                if (_FPUType == FPUType.None)
                {
                    // floating point emulation
                    return false;
                }
                return true;
            }
        }
        #endregion

        #region Register handling
        private IRegister NextRegister
        {
            get
            {
                // Forwards to RegMan viewed as IRegisterManager3, so both get and set act on
                // whichever manager RegMan currently denotes.
                return (RegMan as IRegisterManager3).NextRegister;
            }
            set
            {
                (RegMan as IRegisterManager3).NextRegister = value;
            }
        }

        /// <summary>
        /// Builds the mask from registers in use now (Usage &gt; 0) and returns how many it set;
        /// regOdd ends as the last free register in list order. Under Clang an odd count is padded
        /// with that free register so the pushed size is a multiple of 8. For example, R4, R5 and
        /// R6 in use plus a free R12 give four registers, or 16 bytes. With no free register the
        /// count stays odd and the assert fires.
        /// </summary>
        private int GetUsedGPRegisterMask(out ushort us)
        {
            us = 0;
            int nRegCount = 0;
            IRegister regOdd = null;
        
            ArrayList RegList = RegMan.GetRegisterList(RegisterType.GPR);
            foreach (IRegister Reg in RegList)
            {
                if (Reg.Usage > 0)
                {
                    SetRegister(ref us, Reg);
                    nRegCount++;
                }
                else
                {
                    regOdd = Reg;    // save free register for stack alignment
                }
            }
            // Stack alignment seems to be only important for clang compiled code.
            if (Clang && nRegCount % 2 != 0 && regOdd != null)
            {
                SetRegister(ref us, regOdd);
                nRegCount ++;
            }
            if (Clang)
            {
                Assert(nRegCount % 2 == 0, "Invalid stack alignment");
            }
            return nRegCount;
        }

        /// <summary>
        /// Pushes exactly the given registers in one store-multiple word; unlike
        /// CodePushAllUsedRegisters, it records no stack change.
        /// </summary>
        private void CodePushRegister(params IRegister[] register)
        {
            ushort us = 0;
            foreach (IRegister reg in register)
            {
                SetRegister(ref us, reg);
            }
            CodeStoreMultiple(us);
        }

        /// <summary>
        /// Counts registers ever used in the method, not just those in use now. nRegisterCount is a
        /// running total owned by the caller and grows alongside the local count, but only the
        /// local count is returned.
        /// </summary>
        private int GetEverUsedGPRegisterMask(out ushort us, ref int nRegisterCount)
        {
            us = 0;
            ArrayList RegList = RegMan.GetRegisterList(RegisterType.GPR);
            int nRegCount = 0;
            foreach (IRegister Reg in RegList)
            {
                if (Reg.EverUsed)
                {
                    SetRegister(ref us, Reg);
                    nRegisterCount++;	//always save freed registers because
                    nRegCount++;		//sub evaluation registers must be saved as well
                }
            }

            if (CompilerVersionMgr.CompilerVersionGreaterEq(3, 5, 7, 30))
            {
                // always save IP (Instance pointer), because IP is loaded as part of sub program instance call
                if (m_bInstancePointerUsed)
                {
                    SetRegister(ref us, R_IP);
                    nRegisterCount++;
                    nRegCount++;
                }

                // ensure that GP is stored
                SetRegister(ref us, R_GP);
                nRegisterCount++;
                nRegCount++;

                // ensure alignment
                if (m_nStackAlignment > 4)
                {
                    // The caller's running total, not the local count, decides the padding. If it
                    // is odd, LR is added so the total becomes even; for example, a total of 5
                    // becomes 6.
                    if (nRegisterCount % 2 != 0)
                    {
                        SetRegister(ref us, R_LR);
                        nRegisterCount++;
                        nRegCount++;
                    }
                }
            }

            return nRegCount;
        }

        /// <summary>
        /// Finds the lowest and highest FPU register ever used and returns the size of that
        /// inclusive range, so unused registers inside it count too: S16 and S19 give 4. 0x7fffffff
        /// marks that none was found. If no FPU register was used, or bFPU rejects both REAL and
        /// LREAL, both outputs keep that marker and 0 is returned.
        /// </summary>
        private int GetEverUsedFPURegister(out uint uiFirstFPUReg, out uint uiLastFPUReg)
        {
            uiFirstFPUReg = 0x7fffffff;
            uiLastFPUReg = 0x7fffffff;
            int nRegCount = 0;

            if (bFPU(TypeClass.Real) || bFPU(TypeClass.LReal))
            {
                ArrayList RegList = RegMan.GetRegisterList(RegisterType.FPU);
                foreach (IRegister Reg in RegList)
                {
                    if (Reg.EverUsed)
                    {
                        if (uiFirstFPUReg == 0x7fffffff || Reg.Num < uiFirstFPUReg)
                        {
                            uiFirstFPUReg = Reg.Num;
                        }
                        if (uiLastFPUReg == 0x7fffffff || Reg.Num > uiLastFPUReg)
                        {
                            uiLastFPUReg = Reg.Num;
                        }
                    }
                }
                if(uiFirstFPUReg != 0x7fffffff)
                {
                    nRegCount = (int)(uiLastFPUReg - uiFirstFPUReg + 1);
                }
            }
            return nRegCount;
        }

        /// <summary>
        /// Runs the same range search over registers in use now, gated on _FPUType instead of bFPU,
        /// with 0xffffffff as the empty marker. bFirst makes the first match seed both bounds. The
        /// range is what GetPushPopFPURegs takes as a first register plus a count.
        /// </summary>
        private int GetUsedFPURegister(out uint uiMinFPUReg, out uint uiMaxFPUReg)
        {
            uiMinFPUReg = 0xffffffff;
            uiMaxFPUReg = 0xffffffff;
            uint nRegCount = 0;

            if (FPUType.None != _FPUType)
            {
                ArrayList RegList = RegMan.GetRegisterList(RegisterType.FPU);
                bool bFirst = true;
                foreach (IRegister Reg in RegList)
                {
                    if (Reg.Usage > 0)
                    {
                        if (bFirst)
                        {
                            uiMinFPUReg = Reg.Num;
                            uiMaxFPUReg = Reg.Num;
                            bFirst = false;
                        }
                        else
                        {
                            if (Reg.Num < uiMinFPUReg)
                            {
                                uiMinFPUReg = Reg.Num;
                            }
                            if (Reg.Num > uiMaxFPUReg)
                            {
                                uiMaxFPUReg = Reg.Num;
                            }
                        }
                    }
                }
                if (!bFirst)
                {
                    nRegCount = uiMaxFPUReg - uiMinFPUReg + 1;
                }
            }
            return (int)nRegCount;
        }

        private void CodeStoreMultiple(ushort usGPRegisterMask)
        {
            // The register mask and a fixed value are combined by BitHelper.MakeLong into one
            // store-multiple word; CodeLoadMultiple below does the same with a different fixed
            // value.
            AppendInstruction(BitHelper.MakeLong(usGPRegisterMask, 0xe92d));
        }

        private void CodeLoadMultiple(ushort usGPRegisterMask)
        {
            AppendInstruction(BitHelper.MakeLong(usGPRegisterMask, 0xe8bd));
        }

        private static void SetRegN(ref uint ui, IRegister reg)
        {
            BitHelper.SetBits(ref ui, 16, 4, reg.Num);
        }

        /// <summary>
        /// Here the caller picks the base register: its number goes into bits 16-19, and each
        /// listed register sets bit Num. For example, base R2 loading R0 and R1 gives 0xe8920003.
        /// </summary>
        private void CodeLoadMultipleRegisters(IRegister RegBase, params IRegister[] registers)
        {
            uint ui = 0xe8900000;
            SetRegN(ref ui, RegBase);
            foreach (var reg in registers)
            {
                BitHelper.SetBit(ref ui, (int) reg.Num, true);
            }
            AppendInstruction(ui);
        }


        /// <summary>
        /// Pushes general registers before FPU registers. Only the general-register push goes to
        /// RecordCodegenStack, as the count times 4 bytes (4 registers record 16). The matching pop
        /// recomputes the same masks, so register usage must be the same when it runs.
        /// </summary>
        private void CodePushAllUsedRegisters()
        {
            // store GP registers
            int nCountGPRegisters;
            ushort usGPRegisterMask;
            bool bStoreGPRegisters = false;
            nCountGPRegisters = GetUsedGPRegisterMask(out usGPRegisterMask);
            if (usGPRegisterMask != 0)
            {
                CodeStoreMultiple(usGPRegisterMask);
                bStoreGPRegisters = true;
            }
            if (bStoreGPRegisters)
            {
                RecordCodegenStack(nCountGPRegisters << 2);
            }

            // store FPU registers
            int nCountFPRegisters;
            uint uiFPUMinReg, uiFPUMaxReg;
            nCountFPRegisters = GetUsedFPURegister(out uiFPUMinReg, out uiFPUMaxReg);
            if (nCountFPRegisters > 0)
            {               
                AppendInstruction(GetPushPopFPURegs(true, R_SP, uiFPUMinReg, (uint)nCountFPRegisters));
            }
        }

        /// <summary>
        /// restores all registers used
        /// </summary>
        /// <param name="RegToIgnore">
        /// the register that will be subsequently overwritten (if any), may be the unused register R0
        /// </param>
        private void CodePopAllUsedRegisters(IRegister RegToIgnore)
        {
            // Restore FPU registers
            // It is important to restore FPU registers first. 
            int nCountFPRegisters;
            uint uiFPUMinReg, uiFPUMaxReg;
            // The FPU block was pushed last and therefore sits on top of the stack, which is why
            // it is popped before the general registers.
            nCountFPRegisters = GetUsedFPURegister(out uiFPUMinReg, out uiFPUMaxReg);
            if (nCountFPRegisters > 0)
            {
                // An FPU register passed as RegToIgnore must lie outside the restored range, and
                // so must its partner. For example, with S2-S5 restored, S6 passes and S4 asserts.
                if (RegToIgnore != null && RegToIgnore.Type == RegisterType.FPU)
                {
                    Assert(RegToIgnore.Num < uiFPUMinReg || RegToIgnore.Num > uiFPUMaxReg, "FPU register not used");
                    if (RegToIgnore.PartnerReg != null)
                    {
                        Assert(RegToIgnore.PartnerReg.Num < uiFPUMinReg || RegToIgnore.PartnerReg.Num > uiFPUMaxReg, "FPU register not used");
                    }
                }
                AppendInstruction(GetPushPopFPURegs(false, R_SP, uiFPUMinReg, (uint)nCountFPRegisters));
            }

            // Restore GP registers
            int nCountGPRegisters;
            ushort usGPRegisterMask;
            // The general mask is recomputed from current usage, and RegToIgnore plays no part in
            // it. The stack record shrinks by the same count times 4 that the push added.
            nCountGPRegisters = GetUsedGPRegisterMask(out usGPRegisterMask);
            if (usGPRegisterMask!=0)
            {
                AppendInstruction(BitHelper.MakeLong(usGPRegisterMask, 0xe8bd));
                RecordCodegenStack(-(nCountGPRegisters << 2));
            }
        }

        /// <summary>
        /// Adds a new register-manager level to m_regmanList, reusing the first pooled manager when
        /// there is one and creating a new one otherwise. Before V35800 the pooled entry is not
        /// removed, so the same instance stays at index 0 of the pool. Reset is called before
        /// registers from the outer level are marked as used in the new manager.
        /// </summary>
        private void SetupNewRegisterLevel(params IRegister[] regsLocked)
        {
            IRegisterManager2 rmNewRegisterLevel = null;
            if (m_regmanListUnused != null && m_regmanListUnused.Count>0)
            {
                rmNewRegisterLevel = m_regmanListUnused[0];
                if (bVersionGreaterEqualV35800)
                {
                    m_regmanListUnused.RemoveAt(0);
                }
            }
            else
            {
                rmNewRegisterLevel = CreateRegisterManager();
            }
            rmNewRegisterLevel.Reset();
            if (regsLocked != null && regsLocked.Length>0)
            {
                foreach (IRegister regLocked in regsLocked)
                {
                    ArrayList RegList = rmNewRegisterLevel.GetRegisterList(regLocked.Type);
                    // the 'regLocked' is a register in the old 'IRegisterManager2' instance and came not from the 'rmNewRegisterLevel' instance
                    // therefore we need to search the instance with the same 'index'
                    foreach (IRegister reg in RegList)
                    {
                        // Matching is by number within the locked register's type, and only the
                        // first match is marked used.
                        if(reg.Num == regLocked.Num)
                        {
                            reg.Use();
                            break;
                        }
                    }
                }
            }
            m_regmanList.Add(rmNewRegisterLevel);
        }

        /// <summary>
        /// Undoes SetupNewRegisterLevel. It needs at least two levels and hands the top level to
        /// the one below through RemoveClone. It then drops the top level from m_regmanList and
        /// adds it to the pool, creating the pool on first use.
        /// </summary>
        private void RestoreRegisterLevel()
        {
            Assert((m_regmanList.Count >= 2), "Registermanager corrupted");
            m_regmanList[m_regmanList.Count - 2].RemoveClone(m_regmanList[m_regmanList.Count - 1]);
            IRegisterManager2 rmOldRegisterLevel = m_regmanList[m_regmanList.Count - 1];
            m_regmanList.RemoveAt(m_regmanList.Count - 1);
            if (m_regmanListUnused == null)
            {
                m_regmanListUnused = new List<IRegisterManager2>();
            }
            m_regmanListUnused.Add(rmOldRegisterLevel);
        }

        #endregion

        #region Helper functions
        /// <summary>
        /// Orders variables by ascending DataLocation.Offset. SortedList.Add throws
        /// ArgumentException when two variables share an offset, so the offsets must be distinct.
        /// </summary>
        private SortedList<int, IVariable> SortVariables(IVariable[] vars)
        {
            SortedList<int, IVariable> list = new SortedList<int, IVariable>();
            foreach (IVariable var in vars)
            {
                list.Add(var.DataLocation.Offset, var);
            }
            return list;
        }
        #endregion
    }
}
