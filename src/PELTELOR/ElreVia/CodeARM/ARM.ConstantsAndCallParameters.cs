/*
 * Holds the ARM condition-code and range constants and the helpers used when the ARM back end
 * calls an external function. DetermineOutputType picks the result type, and GetParameterStackSize
 * sizes the stack area for the arguments. The PassParameter helpers then evaluate each argument
 * and place it in an FPU register, a general register or a stack slot. Argument values come from
 * the front end's GenerateRValue, reached by reflection. Before that call the shared NextRegister
 * field is set as a target register, and it is reset to null afterwards. After the call,
 * GPRRegisterOutputAndPopAllRegister takes the result from R0, or R0/R1 for long types, and pops
 * the used registers.
 */
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DeviceObject;
using PELTELOR.ElreVia.Utilities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace PELTELOR.ElreVia.CodeARM
{
  public partial class ARM : IRiscBackEnd13
  {
#region Constants

    /// <summary>
    /// These are values of the ARM 4-bit condition field. Codes 4 to 7 (MI, PL, VS, VC) have no
    /// constant here.
    /// </summary>
    private static readonly byte SA_COP_EQ = 0;
    private static readonly byte SA_COP_NE = 1;
    private static readonly byte SA_COP_HS = 2;
    private static readonly byte SA_COP_LO = 3;
    private static readonly byte SA_COP_HI = 8;
    private static readonly byte SA_COP_LS = 9;
    private static readonly byte SA_COP_GE = 10;
    private static readonly byte SA_COP_LT = 11;
    private static readonly byte SA_COP_GT = 12;
    private static readonly byte SA_COP_LE = 13;
    private static readonly byte SA_COP_AL = 14;
    private static readonly ushort SA_MAXOFF = 0x3FF;
    private static readonly uint SA_MAXBRAPOS = 0x1FFFFF;
    private static readonly uint SA_MAXBRA = 0xFFFFFF;
    private static readonly ushort SA_MAXFPUOFF = 0xFF;
    private static readonly uint OC_SA_NOP = 0x60000000;

    public enum FPUType
    {
      None = 0,
      Single = 1,
      Double = 2
    }

    #endregion

    #region Move Helper

    /// <summary>
    /// R0, or the pair R0/R1 for a long type, is returned directly only when neither is still in
    /// use and no FPU move is needed. Otherwise the value must leave R0/R1 before the pop restores
    /// their earlier contents.
    /// </summary>
    private IRegister GPRRegisterOutputAndPopAllRegister(TypeClass tcOut)
    {
      // First determine the correct return register(s) ...
      bool bRealFPU = Adapter.IsReal(tcOut) && bFPU(tcOut);
      bool bLType = Adapter.IsLType(tcOut);
      IRegister ret0 = RegMan.GetRegister(0, RegisterType.GPR);
      IRegister ret1 = RegMan.GetRegister(1, RegisterType.GPR);
      bool bReg0Used = ret0.Usage > 0;
      bool bReg1Used = ret1.Usage > 0;
      // Example: R0 holds a caller value (Usage 1) and the call returns a DINT. A new register is
      // allocated and R0 is copied into it, so the pop can reload R0.
      if (bRealFPU || bReg0Used || (bLType && bReg1Used))
      {
        // If any of the registers are used, we have to get a new register and move the results there ...
        IRegister retRegister = AllocateRegister(tcOut);
        // Now allocate as many registers as we need
        IRegister gprResult = RegMan.CreateRegister(0, RegisterType.GPR);
        if (bLType)
        {
          IRegister gprResultHigh = RegMan.CreateRegister(1, RegisterType.GPR);
          // The second register is created as R1, so the pair reads the 64-bit result from R0/R1.
          gprResult = MakeRegisterPair(gprResult, gprResultHigh, TypeClass.LTime);
        }
        if (bRealFPU)
          CodeMoveGPR_to_FPR(gprResult, retRegister);
        else
          CodeMove(gprResult, retRegister);
        // The result register is marked free while CodePopAllUsedRegisters runs, and it is passed
        // to that call. It is marked used again afterwards so the caller receives it as allocated.
        retRegister.Free();
        if (retRegister.PartnerReg != null)
          retRegister.PartnerReg.Free();
        CodePopAllUsedRegisters(retRegister);
        retRegister.Use();
        if (retRegister.PartnerReg != null)
          retRegister.PartnerReg.Use();
        return retRegister;
      }
      else
      {
        CodePopAllUsedRegisters(null);

        IRegister retRegister = null;
        if (bLType)
          retRegister = MakeRegisterPair(ret0, ret1, TypeClass.LTime);
        else
          retRegister = ret0;

        retRegister.Use();
        if (retRegister.PartnerReg != null)
          retRegister.PartnerReg.Use();
        return retRegister;
      }
    }

    #endregion

    #region External Calls

    /// <summary>
    /// Defaults to DInt when the signature has no output. Pointer outputs report the class of the
    /// pointed-to type. A structured type that is like a scalar becomes DInt. Any other non-scalar
    /// result logs an error and also falls back to DInt.
    /// </summary>
    private TypeClass DetermineOutputType(ISignature signToCall, out IVariable varOutput)
    {
      varOutput = null;
      TypeClass retType = TypeClass.DInt;
      Assert(signToCall.Outputs.Length <= 1, "Invalid signature for external call");
      if (signToCall.Outputs.Length >= 1)
      {
        varOutput = signToCall.Outputs[0];
        if (!Adapter.IsScalar(varOutput.CompiledType.Class) && Adapter.IsLikeScalar(varOutput.CompiledType))
        {
          // structured types that are like scalar are returned as DINT
          retType = TypeClass.DInt;
        }
        else
        {

          if (varOutput.CompiledType.Class == TypeClass.Pointer)
            retType = varOutput.CompiledType.BaseType.Class;
          else
          {
            retType = varOutput.CompiledType.Class;
          }
        }
        if (!Adapter.IsScalar(retType))
        {
          AppendError("Structured return value not allowed in external function calls");
          retType = TypeClass.DInt;
        }
      }
      return retType;
    }

    private class CallInfo
    {
      public CallInfo()
      {
      }

      public uint _uiFPURegCount;
      /// <summary>
      /// Starts at UInt32.MaxValue, which lies above every real register number.
      /// </summary>
      public uint _uiFirstFPUReg = UInt32.MaxValue;
      public UInt16 usGPRRegList;
    }

    /// <summary>
    /// A single register is set as the evaluation target. A register pair is instead reserved with
    /// Use on both halves, and the target is cleared. If the value ends up elsewhere, it is moved
    /// into regParam and the temporary register is freed.
    /// </summary>
    private void PassParameterViaFPURegister(TypeClass tcParam, IRegister regParam, IAssignmentExpression assign)
    {
      if (regParam == null)
      {
        Assert(false, "invalid parameter register");
        return;
      }
      Assert(Adapter.IsReal(tcParam), "invalid parameter type");
      // So, we have a FPU register ...
      // Check for LRealHelper first ...
      if (regParam.PartnerReg == null)
      {
        NextRegister = regParam;
      }
      else
      {
        NextRegister = null;
        regParam.Use();
        regParam.PartnerReg.Use();
      }
      IRegister reg = InvokeGenerateRValue(assign);
      if (regParam != reg)
      {
        if (regParam.PartnerReg != null)
          Assert(reg.PartnerReg != null, "Invalid register usage in native external call");

        CodeMove(reg, regParam);
        FreeRegister(reg);
      }
      NextRegister = null;
    }

    /// <summary>
    /// Returns the stack offset advanced past anything stored. A long type given only one register
    /// has its low word moved into that register and its partner word stored at SP+nStackOffset, so
    /// offset 0 returns 4.
    /// </summary>
    private int PassParameterViaGPRegisterOrStack(TypeClass tcParam, IRegister RegParam, IAssignmentExpression assign, int nStackOffset)
    {
      bool bPassDoublePrecision = false;
      if (RegParam != null)
      {
        if (Adapter.IsLType(tcParam) && RegParam.PartnerReg == null)
        {
          bPassDoublePrecision = true;
          NextRegister = null;
          RegParam.Use();
        }
        else
        {
          if (RegParam.PartnerReg == null)
            NextRegister = RegParam;
          else
          {
            NextRegister = null;
            RegParam.Use();
            RegParam.PartnerReg.Use();
          }
        }
      }
      IRegister reg = InvokeGenerateRValue(assign);

      if (RegParam != null)
      {
        // This branch runs when the value did not land exactly in RegParam with the same partner,
        // so a move is needed.
        if (RegParam != reg || RegParam.PartnerReg != reg.PartnerReg)
        {
          bool isFPUParam = Adapter.IsReal(tcParam) && bFPU(tcParam);

          if (bPassDoublePrecision)
          {
            Assert(RegParam.Usage == 1, "Invalid register usage");
            IRegister regPartner = reg.PartnerReg;
            FreeRegister(reg);
            if (isFPUParam)
            {
              CodeMoveFPUToGPR(reg, RegParam);
              CodeStore(TypeClass.Real, R_SP, null, nStackOffset, regPartner, -1);
            }
            else
            {
              CodeMove(reg, RegParam);
              CodeStore(TypeClass.DInt, R_SP, null, nStackOffset, regPartner, -1);
            }
            nStackOffset += 4;
          }
          else
          {
            // Usage is raised only from zero, so a register already reserved above is not counted
            // twice.
            if (RegParam.Usage == 0)
              RegParam.Use();
            if (RegParam.PartnerReg != null)
            {
              if (RegParam.PartnerReg.Usage == 0)
                RegParam.PartnerReg.Use();
              Assert(reg.PartnerReg != null, "Invalid register usage");
            }
            if (isFPUParam)
              CodeMoveFPR_to_GPR(reg, RegParam);
            else
              CodeMove(reg, RegParam);
            FreeRegister(reg);
          }
        }
        else
        {
          // The value was evaluated straight into RegParam, so only the usage counts are checked.
          Assert(RegParam.Usage == 1, "Invalid register usage");
          if (reg.PartnerReg != null)
          {
            Assert(RegParam.PartnerReg == reg.PartnerReg && RegParam.PartnerReg.Usage == 1, "Invalid register usage");
          }
        }
      }
      else
      {
        // In Clang mode, long types start on an 8-byte boundary and everything else is stored as a
        // DINT. Example: offset 4 with an LREAL aligns to 8, stores the value there and returns
        // 16.
        if (Clang)
        {
          if (Adapter.IsLType(tcParam))
          {
            nStackOffset = Align(nStackOffset, 8);
          }
          else
          {
            tcParam = TypeClass.DInt;
          }
        }
        CodeStore(tcParam, R_SP, null, nStackOffset, reg, -1);
        nStackOffset += 4;
        if (Adapter.IsLType(tcParam))
          nStackOffset += 4;// Special for LREAL
        FreeRegister(reg);
      }
      NextRegister = null;
      return nStackOffset;
    }

    /// <summary>
    /// A user-defined parameter type is accepted only as an interface union and is then treated as
    /// DInt. Every other type class passes through unchanged.
    /// </summary>
    private TypeClass CheckInputType(TypeClass tcParam, IAssignmentExpression assign)
    {
      if (tcParam == TypeClass.UserDefined)
      {
        IUserdefType iudt = assign.Type as IUserdefType;
        Assert(IsInterfaceUnion(iudt), "Structured value types not allowed in external function calls");
        tcParam = TypeClass.DInt;// pass struct by value
      }
      return tcParam;
    }

    /// <summary>
    /// Returns null when no public GenerateRValue exists or it does not take exactly one parameter.
    /// Type.GetMethod with only a name throws AmbiguousMatchException if several public overloads
    /// exist.
    /// </summary>
    private IRegister InvokeGenerateRValue(IAssignmentExpression assign)
    {
      // Now we are sure, that we have a register or we have to push it on the stack ...
      // GenerateRValue is not exposed by IRiscFrontEnd2, so it is invoked via reflection.
      IRegister reg = null;
      Type t = FrontEnd.GetType();
      MethodInfo mi = t.GetMethod("GenerateRValue");
      if (mi != null)
      {
        ParameterInfo[] arpi = mi.GetParameters();
        if (arpi.Length == 1)
        {
          object[] arParams = new object[]
          {
                assign
          };
          object o = mi.Invoke(FrontEnd, arParams);
          reg = (IRegister)o;
        }
      }
      return reg;
    }

    /// <summary>
    /// Follows the same placement rules as the passing helpers, using a fresh register manager so
    /// the back end's own register state is not touched.
    /// </summary>
    private int GetParameterStackSize(List<TypeClass> tcInputs)
    {
      int iStackSize = 0;

      IRegisterManager2 regManCreate = CreateRegisterManager();

      for (int i = 0; i < tcInputs.Count; i++)
      {
        IRegister regParam = GetParameterRegister(i, tcInputs, regManCreate);
        TypeClass tcParam = tcInputs[i];
        if (regParam != null)
        {
          // Example: an LREAL placed in a single register still adds 4 bytes for its stack half.
          if (Adapter.IsLType(tcParam) && regParam.PartnerReg == null)
          {
            // Special handling of LREAL, pass zero in second register, double precision value on stack
            iStackSize += 4;
          }
        }
        else
        {
          // Example in Clang mode with stack inputs DINT then LREAL: DINT adds 4, then the size
          // aligns 4 to 8 and adds 8, giving 16.
          int nSize = Adapter.GetTypeSize(tcParam);
          // Clang backed up parameter is 8-aligned
          if (nSize <= 4)
          {
            nSize = 4;
          }
          else if (nSize <= 8)
          {
            nSize = 8;
            if (Clang)
              iStackSize = Align(iStackSize, 8);
          }
          else
          {
            nSize = 4;   // should not happen
            Assert(false, "Invalid parameter size in external function call");
          }
          iStackSize += nSize;
        }
      }
      return iStackSize;
    }

    private bool CPPCompatible(ISignature sign)
    {
      // True only for C functions or COM blocks that carry either the C++-compatible or the
      // C++-external attribute.
      if (sign.POUType == Operator.CFunction || sign.POUType == Operator.COMBlock)
      {
        if (sign.HasAttribute(CompileAttributes.ATTRIBUTE_CPPCOMPATIBLE)
            || sign.HasAttribute(CompileAttributes.ATTRIBUTE_CPPEXTERNAL))
          return true;
      }
      return false;
    }

    #endregion

    #region LLVM Helper

    /// <summary>
    /// Registers numbered above 3 go ahead of R0-R3; within each of the two groups the registers
    /// sort by number.
    /// </summary>
    private class RegisterAscendingComparer : System.Collections.IComparer
    {
      /// <summary>
      /// Example: R5 sorts before R1, R1 before R2, and R4 before R6.
      /// </summary>
      int IComparer.Compare(Object x, Object y)
      {
        IRegister reg1 = x as IRegister;
        IRegister reg2 = y as IRegister;
        bool bRealParam1 = reg1.Num > 3;
        bool bRealParam2 = reg2.Num > 3;
        if (bRealParam1 == bRealParam2)
          return reg1.Num.CompareTo(reg2.Num);
        if (bRealParam1) return -1;// Leave order as-is (regular parameters to the left
        return 1;// Leave order as-is (regular parameters to the left
      }
    }

    #endregion
  }
}
