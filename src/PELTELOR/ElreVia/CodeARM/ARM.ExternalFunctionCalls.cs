/*
 * Generates ARM code for calls to native external functions and for the entry and exit code of
 * C++-compatible functions. For a call, GenerateExternalFunctionCall sorts the input assignments
 * and derives a type class for each argument. It then saves the used registers, reserves argument
 * stack and places each argument in r0–r3, an FPU register or the stack, as GetParameterRegister
 * decides. Finally it emits the call and moves the result out. On the callee side,
 * GenerateCPPCompatibleProlog either stores the incoming r0–r3 with one store-multiple or builds a
 * new frame with CreateIECParameterStack, and GenerateCPPCompatibleEpilog loads the single output
 * into the return register. The register mask and the per-parameter lookup count slots the same
 * way: LTypes take two slots and, under Clang, start on an even slot.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using PELTELOR.ElreVia.Core.Components;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeARM
{

    public partial class ARM : IRiscBackEnd13
    {
        #region Implementation of IRiscBackEnd8

        /// <summary>
        /// Orders the call's input assignments in a list keyed by position. In C++-compatible mode
        /// the key is the formal input's frame offset, so the list follows memory layout, not
        /// call-site order; SortedList.Add throws if two assignments share an offset. Otherwise the
        /// keys are 0, 1, 2… in call order. For a function block named "__MAIN", only the last
        /// assignment becomes a parameter; the earlier ones are emitted as ordinary assignments and
        /// their registers are freed.
        /// </summary>
        private SortedList<int, IAssignmentExpression> SortInputAssigns(ISignature signToCall, IAssignmentExpression[] inputAssigns, bool bCPPCompatible)
        {
            SortedList<int, IAssignmentExpression> sortedInputAssigns = new SortedList<int, IAssignmentExpression>();
            if (bCPPCompatible)
            {
                // cpp requires reverted order
                foreach (IAssignmentExpression input_assign in inputAssigns)
                {
                    IVariable in_var = null;
                    IVariableExpression2 var_exp = null;
                    if (input_assign.LValue is IVariableExpression2)
                        var_exp = input_assign.LValue as IVariableExpression2;
                    else if (input_assign.LValue is ICompoAccessExpression)
                    {
                        ICompoAccessExpression comp_exp = input_assign.LValue as ICompoAccessExpression;
                        // For a component access, the key is the offset of the base variable on
                        // the left, not of the member.
                        var_exp = comp_exp.Left as IVariableExpression2;
                    }
                    Assert(var_exp != null, "Internal error");
                    in_var = var_exp.GetVariable(this.m_scope);
                    sortedInputAssigns.Add(in_var.DataLocation.Offset, input_assign);
                }
            }
            else
            {
                int offsetParamCounter = 0;
                //Special backend for expandable code generation
                bool bExController = signToCall.POUType == Operator.FuncBlock && signToCall.Name == "__MAIN";
                for (int iterator = 0; iterator < inputAssigns.Length; iterator++)
                {
                    IAssignmentExpression ass_exp = inputAssigns[iterator];// in expand mode the last parameter is the instance. rest to be ignored.
                    // In normal mode every assignment is kept; in "__MAIN" mode only the final
                    // index is kept, and it receives key 0.
                    if (!bExController || (bExController && (iterator == inputAssigns.Length - 1)))
                    {
                        IVariableExpression2 in_var_exp = ass_exp.LValue as IVariableExpression2;
                        Assert(in_var_exp != null, "Invalid native call");
                        IVariable in_var = in_var_exp.GetVariable(this.m_scope);

                        sortedInputAssigns.Add(offsetParamCounter, ass_exp);
                        offsetParamCounter++; 
                    }
                    else
                    {

                        // as of V3.5 SP5, we generate assignments for the unnamed Var_INPUT switch cases
                        IRegister reg = FrontEnd.Generate(inputAssigns[iterator]);
                        FreeRegister(reg);
                    }

                }
            }
            return sortedInputAssigns;
        }
        /// <summary>
        /// Rounds nValue up to the next multiple of nAlignment. Align(6, 4) gives 6 + (4 - 2) = 8,
        /// and Align(8, 4) stays 8. nAlignment must be nonzero, since it is used with %.
        /// </summary>
        private int Align(int nValue, int nAlignment)
        {
            if ((nValue % nAlignment) != 0)
            {
                nValue += nAlignment - (nValue % nAlignment);
            }
            return nValue;
        }

        /// <summary>
        /// Maps each sorted argument to the type class used to choose its register. Scalars keep
        /// their class. A user-defined type that is a C++ union stays UserDefined and is later
        /// passed as a DWord. Any other structured value is reported as an error and treated as
        /// DWord, so generation can continue.
        /// </summary>
        private List<TypeClass> GetInputTypes(SortedList<int, IAssignmentExpression> sortedInputAssigns)
        {
            List<TypeClass> inputTypes = new List<TypeClass>();
            for (int i = 0; i < sortedInputAssigns.Count; i++)
            {
                IAssignmentExpression assignExp = sortedInputAssigns.Values[i];
                TypeClass type_class = assignExp.Type.Class;

                bool bIsInterface = false;
                if (assignExp.Type.Class == TypeClass.UserDefined)
                {
                    IUserdefType userType = assignExp.Type as IUserdefType;
                    bIsInterface = IsInterfaceUnion(userType);
                }

                if (!Adapter.IsScalar(type_class) && !bIsInterface)
                {
                    type_class = TypeClass.DWord;
                    AppendError("Structured value types not allowed in external function calls");
                }
                inputTypes.Add(type_class);
            }
            return inputTypes;
        }

        /// <summary>
        /// Does the same mapping for a signature's declared inputs, as the callee sees them. In/out
        /// parameters and user-defined types arrive as addresses, so both become Pointer; every
        /// other input uses the class of its dereferenced type.
        /// </summary>
        private List<TypeClass> GetInputTypes(SortedList<int, IVariable> alInputVariables)
        {
            List<TypeClass> inputTypes = new List<TypeClass>();
            for (int i = 0; i < alInputVariables.Count; i++)
            {
                IVariable inVar = alInputVariables.Values[i];

                TypeClass tcIn = inVar.CompiledType.DeRefType.Class;
                if (inVar.CompiledType.Class == TypeClass.InOutType)
                    tcIn = TypeClass.Pointer;
                else if (tcIn == TypeClass.UserDefined)
                    tcIn = TypeClass.Pointer;

                inputTypes.Add(tcIn);
            }
            return inputTypes;
        }

        /// <summary>
        /// Computes which of r0–r3 carry incoming parameters and returns the bytes they occupy, 4
        /// per register and at most 16. Slots are taken in order and an LType takes two. Under
        /// Clang, an LType that would start on an odd slot skips one first, and the skipped
        /// register is still put in the mask. Example under Clang with inputs DInt, LInt: DInt
        /// takes r0; LInt finds slot 1 odd, marks r1 as padding and takes r2 and r3. The mask
        /// covers r0–r3 and the result is 16.
        /// </summary>
        private int GetParameterRegisterMask(List<TypeClass> tcInputs, out ushort usMask)
        {
            usMask = 0;
            int addrParam = 0;
            foreach (var tcIn in tcInputs)
            {
                bool bIsLType = Adapter.IsLType(tcIn);
                if (Clang & bIsLType && (addrParam % 2 != 0))
                {
                    // cpp adds a missing parameter, but only for LType parameter
                    SetRegister(ref usMask, (uint)addrParam);
                    addrParam += 1;
                    // special test since we don't use POP instead of LDMFD!
                    if (addrParam > 3)
                        break;
                }
                SetRegister(ref usMask, (uint)addrParam);
                addrParam += 1;
                // special test since we don't use POP instead of LDMFD!
                if (addrParam > 3)
                    break;
                // LType parameters pushes 2 adresses
                if (bIsLType)
                {
                    SetRegister(ref usMask, (uint)addrParam);
                    addrParam += 1;
                    // special test since we don't use POP instead of LDMFD!
                    if (addrParam > 3)
                        break;
                }
            }
            // Counting stops once slot 4 is reached, so parameters beyond the four registers add
            // no bytes.
            return addrParam * 4;
        }

        /// <summary>
        /// True only when a Real or LReal travels in an FPU register, which needs both Clang and a
        /// double-precision FPU. In every other case reals go through GPRs or the stack.
        /// </summary>
        private bool IsFPURegisterParameter(TypeClass tc)
        {
            return Adapter.IsReal(tc) && (_FPUType == FPUType.Double) && Clang;
        }



        /// <summary>
        /// Finds the FPU register of the real parameter at iIndexParameter by replaying the
        /// allocation on a scratch FPU manager. Each real up to the index takes one register (Real)
        /// or a pair (LReal), in order, so the allocation made at the index is the parameter's own.
        /// That register number is then looked up in regManIn, which must have it idle, and for a
        /// pair the partner is attached.
        /// </summary>
        private IRegister GetFPUParameterRegister(int iIndexParameter, List<TypeClass> tcInputs, IRegisterManager2 regManIn)
        {
            IRegisterManager2 regManOut = CreateFPUParameterRegisterManager();
            IRegister regOut = null;
            for (int i = 0; i <= tcInputs.Count; ++i)
            {
                TypeClass tcParameter = tcInputs[i];
                if (Adapter.IsReal(tcParameter))
                {
                    // real parameters are passed via FPU registers!
                    if (tcParameter == TypeClass.Real)
                    {
                        regOut = regManOut.AllocateRegister(RegisterType.FPU);
                    }
                    else
                    {
                        regOut = regManOut.AllocateRegisterPair(RegisterType.FPU, true);
                    }
                }
                if (i == iIndexParameter)
                {
                    break;
                }
            }
            // A null regOut means no real had been allocated by the time the index was reached.
            if (regOut == null)
            {
                Assert(false, "Too many real/lreal parameter for native external function call");
                return null;
            }

            IRegister ret = regManIn.GetRegister(regOut.Num, RegisterType.FPU);
            Assert(ret.Usage == RegisterUsage.Idle && ret.PartnerReg == null, "Register already in use");
            if (regOut.PartnerReg != null)
            {
                IRegister partner_reg = regManIn.GetRegister(regOut.PartnerReg.Num, RegisterType.FPU);
                Assert(partner_reg.Usage == RegisterUsage.Idle && partner_reg.PartnerReg == null, "Register already in use");

                ret.PartnerReg = partner_reg;
            }
            return ret;
        }


        /// <summary>
        /// Returns the register that carries parameter iIndexParameter, or null if the parameter
        /// goes on the stack. FPU-passed reals are handed to GetFPUParameterRegister. For all
        /// others, GPR slots are counted over the preceding parameters, skipping FPU-passed reals;
        /// LTypes take two slots and, under Clang, start on an even slot. Example under Clang with
        /// inputs Int, LInt, DInt and index 2: Int moves the offset to 1, LInt pads to 2 and moves
        /// it to 4, and DInt finds 4 &gt; 3, so it gets null.
        /// </summary>
        private IRegister GetParameterRegister(int iIndexParameter, List<TypeClass> tcInputs, IRegisterManager2 localRegMan)
        {
            TypeClass tcParameter = tcInputs[iIndexParameter];
            if (IsFPURegisterParameter(tcParameter))
                return GetFPUParameterRegister(iIndexParameter, tcInputs, localRegMan);

            int iParamRegisterOffset = 0;

            TypeClass tcIn = TypeClass.Void;
            IRegister ret = null;
            for (int i = 0; i <= iIndexParameter; ++i)
            {
                tcIn = tcInputs[i];
                if (tcIn == TypeClass.UserDefined)
                    tcIn = TypeClass.DWord;
                else if (IsFPURegisterParameter(tcIn))
                    // ignore real/lreal parameters, they were not on the stack!
                    continue;

                Assert(Adapter.IsScalar(tcIn), "Scalar type expected");

                int nStep = 0;
                if (Adapter.IsLType(tcIn))
                {
                    nStep = 2;
                    // cpp adds a missing parameter, but only for LType parameter
                    if (Clang && (iParamRegisterOffset % 2 == 1))
                        iParamRegisterOffset += 1;
                }
                else
                {
                    nStep = 1;
                }
                // The loop breaks before adding the step, so iParamRegisterOffset is this
                // parameter's own first slot.
                if (i == iIndexParameter)
                    // we found one
                    break;
                iParamRegisterOffset += nStep;
            }
            if (iParamRegisterOffset <= 3)
            {
                if (!Adapter.IsLType(tcIn))
                {

                    ret = localRegMan.GetRegister((uint)iParamRegisterOffset, RegisterType.GPR);
                    Assert(ret.Usage == RegisterUsage.Idle && ret.PartnerReg == null, "Register already in use");
                }
                else
                {
                    IRegister reg_lo = localRegMan.GetRegister((uint)iParamRegisterOffset, RegisterType.GPR);
                    Assert(reg_lo.Usage == RegisterUsage.Idle && reg_lo.PartnerReg == null, "Register already in use");
                    // An LType at slot 3 gets only r3; a register pair is built only when both
                    // halves fit in r0–r3.
                    if (iParamRegisterOffset < 3)
                    {
                        IRegister reg_hi = localRegMan.GetRegister((uint)iParamRegisterOffset + 1, RegisterType.GPR);
                        Assert(reg_hi.Usage == RegisterUsage.Idle && reg_hi.PartnerReg == null, "Register already in use");

                        ret = MakeRegisterPair(reg_lo, reg_hi, tcIn);
                    }
                    else
                    {
                        ret = reg_lo;
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Emits the entry code of a C++-compatible function and returns the number of bytes it
        /// pushed. Clang requires a stack alignment of 8 and other compilers 4; on a mismatch it
        /// asserts and returns 0. Unless reals are passed in FPU registers and some input is Real
        /// or LReal, the argument registers are stored with one store-multiple; otherwise a new
        /// parameter frame is built.
        /// </summary>
        private int GenerateCPPCompatibleProlog(ISignature signature)
        {
            if (Clang)
            {
                if (m_nStackAlignment != 8)
                {
                    Assert(false, "CPP compatible calls needs a stack alignment of 4!");
                    return 0;
                }
            }
            else if (m_nStackAlignment != 4)
            {
                Assert(false, "CPP compatible calls needs a stack alignment of 4!");
                return 0;
            }
            // call_convention(cpp) requires:
            // - inverse variable order, leftmost variable is stored at the top of a stack frame
            // - byte order as in the memory
            SortedList<int, IVariable> sortedInputAssigns = SortVariables(signature.AllInputs);
            // This checks the declared type class directly, not a dereferenced one.
            bool bCPPStackRequired = sortedInputAssigns.Any(x => x.Value.CompiledType.Class == TypeClass.LReal || x.Value.CompiledType.Class == TypeClass.Real);
            List<TypeClass> tcInputs = GetInputTypes(sortedInputAssigns);
            if (!IsFPURegisterParameter(TypeClass.Real) || !bCPPStackRequired)
            {
                ushort usMask;
                int size = GetParameterRegisterMask(tcInputs, out usMask);
                if (size > 0)
                {
                    // assert: all parameters fits in the registers! Otherwise stack have to be used!
                    CodeStoreMultiple(usMask);
                }
                // Returns 0 when no register is in the mask, and then no store is emitted.
                return size;
            }

            //
            // this is tested only in clang.
            //
            // so far we haven't tested CreateCPPParameterStack for v7 clang
            // so we call appropriate requirement checks at the beginning of this function
            //
            return CreateIECParameterStack(tcInputs);
        }


        /// <summary>
        /// Builds a frame that holds every input at consecutive aligned offsets from SP. FPU reals
        /// are stored from their FPU registers, GPR values as one or two words, and stack-passed
        /// values are copied from the caller's area. Four scratch registers are pushed first, so
        /// the caller's stack arguments start 16 bytes above the saved SP copy. Returns the frame
        /// size plus those 16 bytes.
        /// </summary>
        private int CreateIECParameterStack(List<TypeClass> tcInputs)
        {
            Assert(IsFPURegisterParameter(TypeClass.Real), "invalid cpp compatible stack");
            // A manager limited to registers 4–7 is added to m_regmanList, and the three scratch
            // allocations below come from it. It is removed again before returning.
            var regman = CreateMinimalRegisterManager(4, 5, 6, 7);
            m_regmanList.Add(regman);
            IRegister regDest = RegMan.AllocateRegister(RegisterType.GPR);
            IRegister regSource = RegMan.AllocateRegister(RegisterType.GPR);
            IRegister regTemp2 = RegMan.AllocateRegister(RegisterType.GPR);
            IRegister regLRM = RegMan.GetRegister(7, RegisterType.GPR);
            this.CodePushRegister(regDest, regSource, regTemp2, regLRM);
            int totalSize = 0;
            int inputStackOffset = 16;
            // regDest keeps SP as it is after the push; it is the base for reading the caller's
            // stack arguments.
            CodeMove(this.R_SP, regDest);
            // This is a placeholder instruction: the frame size is known only after the loop and
            // is written into it afterwards.
            InstructionEntry entry = this.AppendInstruction(0);
            // A separate manager is used to look up argument registers, and GetParameterRegister
            // asserts that they are idle in it.
            IRegisterManager2 localRegMan = this.CreateRegisterManager();
            for (int i = 0; i < tcInputs.Count; i++)
            {
                TypeClass tcParam = tcInputs[i];
                int paramSize = Adapter.GetTypeSize(tcParam);
                // Values of 4 bytes or less take a full word; only 8-byte values take two words.
                if (paramSize <= 4)
                {
                    paramSize = 4;
                }
                else
                {
                    Assert(paramSize == 8, "invalid parameter type");
                }
                IRegister regParam = this.GetParameterRegister(i, tcInputs, localRegMan);
                if (this.IsFPURegisterParameter(tcParam))
                {
                    if (regParam == null)
                    {
                        Assert(false, "Too many real/lreal parameter for native external function call");
                        return 0;
                    }
                    totalSize = Align(totalSize, paramSize);
                    this.CodeStore(tcParam, this.R_SP, null, totalSize, regParam);
                    totalSize += paramSize;
                }
                else if (regParam != null)
                {
                    totalSize = Align(totalSize, paramSize);
                    this.CodeStore(TypeClass.DWord, this.R_SP, null, totalSize, regParam);
                    totalSize += 4;
                    if (paramSize == 8)
                    {
                        Assert(regParam.PartnerReg != null, "invalid register type for cpp compatible call");
                        this.CodeStore(TypeClass.DWord, this.R_SP, null, totalSize, regParam.PartnerReg);
                        totalSize += 4;
                    }
                }
                else
                {
                    // For a stack-passed parameter, both the destination offset and the source
                    // offset in the caller's area are aligned to the value size before the copy.
                    totalSize = Align(totalSize, paramSize);
                    inputStackOffset = Align(inputStackOffset, paramSize);
                    CopyCPPParameter(paramSize, regDest, inputStackOffset, this.R_SP, totalSize, regSource, regTemp2);
                    totalSize += paramSize;
                    inputStackOffset += paramSize;
                }
            }
            // The frame is allocated by a single small-stack instruction, which requires a total
            // below 255.
            Assert(totalSize < 255, "too many parameter for cpp compatible function");
            entry.Instruction = this.MakeAllocateSmallStackInstruction(totalSize);
            this.CodeLoadMultipleRegisters(regDest, regDest, regSource, regTemp2, regLRM);
            m_regmanList.RemoveAt(m_regmanList.Count - 1);
            // The extra 16 bytes are the four pushed scratch registers.
            return totalSize + 16;
        }

        /// <summary>
        /// Copies one 4- or 8-byte value from one base-plus-offset address to another through
        /// regTemp1, paired with regTemp2 for 8 bytes. PartnerReg is cleared first, so a pairing
        /// left from an earlier 8-byte copy does not turn a 4-byte copy into a pair load.
        /// </summary>
        private void CopyCPPParameter(int nParamSize, IRegister regSource, int nOffsetSource, IRegister regDest, int nOffsetDest, IRegister regTemp1, IRegister regTemp2)
        {
            TypeClass tcParam = TypeClass.DWord;
            regTemp1.PartnerReg = null;
            if (nParamSize > 4)
            {
                tcParam = TypeClass.LWord;
                regTemp1.PartnerReg = regTemp2;

            }
            CodeLoad(tcParam, regSource, null, nOffsetSource, regTemp1);
            CodeStore(tcParam, regDest, null, nOffsetDest, regTemp1);

        }

        /// <summary>
        /// Loads the function's single output from its frame slot into the return register: r0, or
        /// r0 and r1 for LTypes, using FPU registers when reals travel there. Any other number of
        /// outputs asserts and emits nothing.
        /// </summary>
        private void GenerateCPPCompatibleEpilog(ISignature signature)
        {
            AppendComment("cpp compatible epilog");
            // copy return to the return address
            IVariable[] outputs = signature.Outputs;
            if (outputs == null || outputs.Length != 1)
            {
                Assert(false, "Invalid c++ compatible attribute");
                return;
            }
            IVariable outputVar = outputs[0];
            TypeClass tcOut;
            // Non-scalar types that behave like scalars are returned as DWord, aliases use their
            // base class, and user-defined outputs are returned as a pointer.
            if (!Adapter.IsScalar(outputVar.CompiledType.Class) && Adapter.IsLikeScalar(outputVar.CompiledType))
                tcOut = TypeClass.DWord;
            else if (outputVar.CompiledType.Class == TypeClass.Alias)
                tcOut = outputVar.CompiledType.BaseType.Class;
            else
                tcOut = outputVar.CompiledType.Class;
            if (tcOut == TypeClass.UserDefined)
                tcOut = TypeClass.Pointer;

            Assert(Adapter.IsScalar(tcOut), "Scalar type expected");

            IRegister regReturn = null;
            RegisterType rt = RegisterType.GPR;
            if (IsFPURegisterParameter(tcOut))
                rt = RegisterType.FPU;


            if (Adapter.IsLType(tcOut))
            {
                IRegister regLo = RegMan.GetRegister(0, rt);
                IRegister regHi = RegMan.GetRegister(1, rt);
                regReturn = MakeRegisterPair(regLo, regHi, Adapter.IsReal(tcOut) ? TypeClass.LReal : TypeClass.LWord);
            }
            else
            {
                regReturn = RegMan.GetRegister(0, rt);
            }
            Assert(regReturn.Usage == RegisterUsage.Idle && (regReturn.PartnerReg == null || regReturn.PartnerReg.Usage == RegisterUsage.Idle), "Register already in use");
            CodeCPPEpilogLoad(tcOut, regReturn, outputVar.DataLocation.Offset);
            AppendComment("cpp compatible epilog end");
        }
        
        /// <summary>
        /// Emits loads of the value at FP+nOffset into RegReturn; nOffset must be negative. A
        /// 64-bit integer is split into two word loads, with byte order deciding which half lies at
        /// the lower address. For example, with Motorola order and offset -16, the partner register
        /// is loaded from -16 and RegReturn from -12; otherwise the order is reversed. Reals that
        /// are not in FPU registers are reloaded bit for bit as DWord or LWord.
        /// </summary>
        private void CodeCPPEpilogLoad(TypeClass tc, IRegister RegReturn, int nOffset)
        {
            Assert(nOffset < 0, "c++ epilog load");
            if (Adapter.IsLInteger(tc))
            {
                if (MotorolaByteOrder)
                {
                    CodeCPPEpilogLoad(TypeClass.DWord, RegReturn.PartnerReg, nOffset);
                    CodeCPPEpilogLoad(TypeClass.DWord, RegReturn, nOffset + 4);
                }
                else
                {
                    CodeCPPEpilogLoad(TypeClass.DWord, RegReturn.PartnerReg, nOffset + 4);
                    CodeCPPEpilogLoad(TypeClass.DWord, RegReturn, nOffset);
                }
            }
            else if (Adapter.IsReal(tc) && !IsFPURegisterParameter(tc))
            {
                // we copy the reals as unions!

                if (tc == TypeClass.Real)
                    tc = TypeClass.DWord;
                else if (tc == TypeClass.LReal)
                    tc = TypeClass.LWord;
                CodeCPPEpilogLoad(tc, RegReturn, nOffset);
            }
            else
            {
                Assert(Math.Abs(nOffset) < 255, "invalid offset for output variable");
                CodeLoad(tc, R_FP, null, nOffset, RegReturn);
            }
        }

        /// <summary>
        /// True when the type is user-defined and its signature in the current scope carries the
        /// CPPUnion flag. GetInputTypes lets such arguments through even though they are
        /// structured.
        /// </summary>
        private bool IsInterfaceUnion(IType type)
        {
            if (type.Class == TypeClass.UserDefined)
            {
                IUserdefType userType = type as IUserdefType;
                ISignature userSignature = m_scope[userType.SignatureId];
                if (userSignature != null && userSignature.GetFlag(SignatureFlag.CPPUnion))
                {
                    return true;
                }
            }
            return false;

        }

        /// <summary>
        /// Turns a code-relative offset into an absolute address and stores it in the instance
        /// pointer variable at FP+nInstancePtrOffset. R_IP is overwritten with the sum.
        /// </summary>
        public void InitCPPInstancePointer(int nInstancePtrOffset)
        {
            IRegister regGeneral = this.AllocateRegister(TypeClass.Pointer);

            // relative adressing!
            CodeLoad(TypeClass.Pointer, R_IP, null, 0, regGeneral);
            // read the offset in base-rep, the next 32 bit 
            CodeLoad(TypeClass.Pointer, regGeneral, null, -4, regGeneral);
            // the offset is codepage relative, so we need an addition with the current program counter, stored in the internal pointer register (see CodeBuilder)
            CodeOperator(Operator.Add, TypeClass.DInt, R_IP, regGeneral, ref R_IP);
            // store the adress in the instance pointer variable
            CodeStore(TypeClass.Pointer, R_FP, null, nInstancePtrOffset, R_IP);
            FreeRegister(regGeneral);
        }


        /// <summary>
        /// Passing null makes the whole params array null, so no registers are locked.
        /// </summary>
        public IRegister GenerateExternalFunctionCall(ICallExpression call, ISignature signToCall, IExpression expCallTarget)
        {
            return GenerateExternalFunctionCall(call, signToCall, expCallTarget, null);
        }
        
        /// <summary>
        /// Generates a complete native call and returns the register that holds the result. The
        /// steps must stay in order. First the arguments are sorted and typed, the used registers
        /// are saved and a new register level is opened. Then the argument stack is reserved and
        /// each argument is placed where GetParameterRegister puts it. After the call and
        /// breakpoint, the stack is freed before the register level is restored, and the result is
        /// taken out while the saved registers are popped.
        /// </summary>
        public IRegister GenerateExternalFunctionCall(ICallExpression call, ISignature signToCall, IExpression expCallTarget, params IRegister[] regsLocked)
        {
            SortedList<int, IAssignmentExpression> sortedInputAssigns = SortInputAssigns(signToCall, call.InputAssigns, CPPCompatible(signToCall));
            /* prolog*/
            List<TypeClass> inputTypes = GetInputTypes(sortedInputAssigns);
            CodePushAllUsedRegisters();
            SetupNewRegisterLevel(regsLocked);
            // map the list of aktual paramters to the list of formal parameters
            // inputAssignsOut is sortet by addresses. 
            int paramStackSize = GetParameterStackSize(inputTypes);

            // align the stack to the alignment!
            if (paramStackSize > 0)
            {
                // Only alignments above 4 round the size; for example, 12 bytes with an 8-byte
                // alignment become 16.
                if (m_nStackAlignment > 4)
                {
                    // align the stack, IAR special alignment must be used!
                    paramStackSize = Align(paramStackSize, m_nStackAlignment);
                }
                CodeAllocateStack(paramStackSize);
            }

            // nStackOffset tracks the next stack offset for parameters that get no register.
            // PassParameterViaGPRegisterOrStack advances it.
            int nStackOffset = 0;
            // set up the parameters
            for (int i = 0; i < sortedInputAssigns.Count; i++)
            {
                IAssignmentExpression assignExp = sortedInputAssigns.Values[i];
                TypeClass tcInput = CheckInputType(inputTypes[i], assignExp);

                // A null register means the argument goes on the stack. Index i matches inputTypes
                // because both come from the same sorted list.
                IRegister regIO = GetParameterRegister(i, inputTypes, this.RegMan);

                if (IsFPURegisterParameter(tcInput))
                {
                    if (regIO == null)
                    {
                        Assert(false, "Too many real/lreal parameter for native external function call");
                        return null;
                    }
                    PassParameterViaFPURegister(tcInput, regIO, assignExp);
                }
                else
                {
                    nStackOffset = PassParameterViaGPRegisterOrStack(tcInput, regIO, assignExp, nStackOffset);
                }
            }

            /* call*/
            CodeCall(expCallTarget);
            DefineBreakpoint(call);

            if (paramStackSize > 0)
            {
                /* epilog*/
                CodeFreeStack(paramStackSize);
            }
            // this has to be called after the call to CodeFreeStack, because it's a push/pop macro!
            RestoreRegisterLevel();

            /* return value*/
            IVariable ret = null;
            TypeClass targetType = DetermineOutputType(signToCall, out ret);
            // A result in an FPU register needs its own handling, because the pop of saved
            // registers can also cover the FPU result registers.
            if (IsFPURegisterParameter(targetType))
            {
                return FPURegisterOutputAndPopAllRegister(targetType);
            }
            return GPRRegisterOutputAndPopAllRegister(targetType);

        }

        /// <summary>
        /// Returns the result that the callee left in FPU register 0, or in the pair 0 and 1 for
        /// LTypes, together with popping the saved registers. If those registers were in use before
        /// the call, the pop would refill them. In that case the result is first moved to a newly
        /// allocated GPR or GPR pair, which is freed, handed to CodePopAllUsedRegisters and then
        /// marked used again. Otherwise the FPU register itself is returned.
        /// </summary>
        private IRegister FPURegisterOutputAndPopAllRegister(TypeClass tcOut)
        {
            Assert(IsFPURegisterParameter(tcOut), "invalid register type for output");
            bool bLType = Adapter.IsLType(tcOut);
            IRegister regFPUOne = this.RegMan.GetRegister(0, RegisterType.FPU);
            IRegister regFPUSecond = this.RegMan.GetRegister(1, RegisterType.FPU);
            // A usage above Idle means the register held a live value when the call began.
            bool bFPUOneUsed = regFPUOne.Usage > RegisterUsage.Idle;
            bool bFPUSecondUsed = regFPUSecond.Usage > RegisterUsage.Idle;
            if (bFPUOneUsed || (bFPUSecondUsed && bLType))
            {
                // copy to GPR, pop all FPUs, push GPR
                IRegister regCopy = AllocateRegister(bLType ? TypeClass.LWord : TypeClass.DWord);
                IRegister regCopyFpu = this.RegMan.CreateRegister(0, RegisterType.FPU);
                if (bLType)
                {
                    IRegister regCopyFpu2 = this.RegMan.CreateRegister(1, RegisterType.FPU);
                    this.MakeRegisterPair(regCopyFpu, regCopyFpu2, TypeClass.LReal);
                }

                CodeMoveFPR_to_GPR(regCopyFpu, regCopy);
                FreeRegisterOrPair(regCopy);
                CodePopAllUsedRegisters(regCopy);
                UseRegisterOrPair(regCopy);

                Debug.Assert(regCopy.Type == RegisterType.GPR);
                return regCopy;
            }
            else
            {
                // pop all GPRs, return the single FPU register
                // FPU usage have to be set anyway (not zero), since the FPU output inevitably requires its use
                CodePopAllUsedRegisters(null);
                IRegister ret = null;
                if (bLType)
                {
                    ret = this.MakeRegisterPair(regFPUOne, regFPUSecond, TypeClass.LReal);
                }
                else
                {
                    ret = regFPUOne;
                }
                // Usage have to be set again after CodePopAllUsedRegisters
                ret.Use();
                // For a pair, the partner register must be marked used as well.
                if (ret.PartnerReg != null)
                {
                    ret.PartnerReg.Use();
                }
                return ret;
            }
        }
        #endregion
    }
}
