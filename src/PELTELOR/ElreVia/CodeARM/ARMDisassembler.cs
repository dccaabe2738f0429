using System;
using System.Text;



namespace PELTELOR.ElreVia.CodeARM
{
  /// <summary>
  /// Disassembler for single 32-bit ARM (A32) instruction words of ARMv7 with VFPv2/v3. The text
  /// follows GNU objdump's default ARM syntax: the mnemonic with its condition suffix, a tab, then
  /// the operands (registers r0-r9, sl, fp, ip, sp, lr, pc; s0-s31, d0-d31). Immediates and
  /// pc-relative targets get an objdump-like "@ 0x..." comment.
  /// Decoded: what the back end emits, i.e. data processing, LDR/STR (byte, halfword, signed,
  /// double), LDM/STM incl. PUSH/POP, B/BL, the exclusives, and the VFP loads/stores, register
  /// transfers, arithmetic, compares, VMRS and conversions. Any other word, and any word whose
  /// encoding is undefined or unpredictable, is refused.
  /// </summary>
  public static class ARMDisassembler
  {
#region Tables

    private static readonly string[] s_astCondition = { "eq", "ne", "cs", "cc", "mi", "pl", "vs", "vc", "hi", "ls", "ge", "lt", "gt", "le", "", null };
    private static readonly string[] s_astRegister = { "r0", "r1", "r2", "r3", "r4", "r5", "r6", "r7", "r8", "r9", "sl", "fp", "ip", "sp", "lr", "pc" };
    private static readonly string[] s_astDataProcessing = { "and", "eor", "sub", "rsb", "add", "adc", "sbc", "rsc", "tst", "teq", "cmp", "cmn", "orr", "mov", "bic", "mvn" };
    private static readonly string[] s_astShift = { "lsl", "lsr", "asr", "ror" };
    /// <summary>Indexed by L (bit 20) * 4 + op2 (bits 6:5).</summary>
    private static readonly string[] s_astExtraLoadStore = { null, "strh", "ldrd", "strd", null, "ldrh", "ldrsb", "ldrsh" };
    /// <summary>Indexed by L (bit 20) * 4 + op (bits 22:21).</summary>
    private static readonly string[] s_astExclusive = { "strex", "strexd", "strexb", "strexh", "ldrex", "ldrexd", "ldrexb", "ldrexh" };
    /// <summary>Indexed by P (bit 24) * 2 + U (bit 23).</summary>
    private static readonly string[] s_astBlockMode = { "da", "", "db", "ib" };
    /// <summary>Indexed by opc1 (bits 23, 21:20) * 2 + opc3 (bit 6).</summary>
    private static readonly string[] s_astVfpArithmetic = { null, null, null, null, "vmul", null, "vadd", "vsub", "vdiv", null };

#endregion

#region Public interface

    /// <summary>
    /// Appends the text of the instruction word uiInstruction, located at uiAddress, to sb and
    /// returns true; for a word it cannot decode it appends nothing and returns false.
    /// </summary>
    public static bool DisassembleInstruction(uint uiInstruction, uint uiAddress, StringBuilder sb)
    {
      string stText = Decode(uiInstruction, uiAddress);
      if (stText == null)
        return false;
      sb.Append(stText);
      return true;
    }

#endregion

#region Decoding

    /// <summary>
    /// Dispatches on bits 27:25; returns null for undecodable words. The unconditional space
    /// (condition 1111) is not decoded.
    /// </summary>
    private static string Decode(uint ui, uint uiAddress)
    {
      string stCond = s_astCondition[ui >> 28];
      if (stCond == null)
        return null;
      switch (Bits(ui, 25, 3))
      {
        case 0:
          if ((ui & 0x90) != 0x90)
            return DecodeDataProcessing(ui, stCond);
          if ((ui & 0x60) != 0)
            return DecodeExtraLoadStore(ui, uiAddress, stCond);
          return IsSet(ui, 24) ? DecodeExclusive(ui, stCond) : null;
        case 1:
          return DecodeDataProcessing(ui, stCond);
        case 2:
          return DecodeLoadStore(ui, uiAddress, stCond);
        case 3:
          return IsSet(ui, 4) ? null : DecodeLoadStore(ui, uiAddress, stCond);
        case 4:
          return DecodeBlockTransfer(ui, stCond);
        case 5:
          return (IsSet(ui, 24) ? "bl" : "b") + stCond + "\t0x" + (uiAddress + 8 + (uint)((int)(ui << 8) >> 6)).ToString("x");
        default:
          return DecodeVfp(ui, uiAddress, stCond);
      }
    }

    /// <summary>
    /// AND ... MVN with an immediate, a register shifted by an immediate or a register shifted by a
    /// register. A MOV with a shift is shown as the shift (lsl r0, r1, #2), as objdump does.
    /// </summary>
    private static string DecodeDataProcessing(uint ui, string stCond)
    {
      uint uiOp = Bits(ui, 21, 4), uiRn = Bits(ui, 16, 4), uiRd = Bits(ui, 12, 4);
      bool bS = IsSet(ui, 20);
      // TST..CMN without S are the miscellaneous instructions; MOV/MVN have no Rn
      if ((uiOp & 0xC) == 8 && (!bS || uiRd != 0))
        return null;
      if ((uiOp | 2) == 15 && uiRn != 0)
        return null;
      // a register shifted by a register must not involve pc
      if ((ui & 0x02000010) == 0x10 && (uiRd == 15 || uiRn == 15 || (ui & 0xF) == 15 || Bits(ui, 8, 4) == 15))
        return null;
      if (ui == 0xE1A00000)
        return "nop";
      string stS = bS && (uiOp & 0xC) != 8 ? "s" : "";
      string stOperand2;
      if (IsSet(ui, 25))
        stOperand2 = FormatModifiedImmediate(ui);
      else
      {
        string stShift = FormatShift(ui);
        if (uiOp == 13 && stShift.Length > 0)
        {
          if (uiRd == 15)
            return null;
          int iSpace = stShift.IndexOf(' ', 2);
          string stAmount = iSpace < 0 ? "" : ", " + stShift.Substring(iSpace + 1);
          string stName = iSpace < 0 ? stShift.Substring(2) : stShift.Substring(2, iSpace - 2);
          return stName + stS + stCond + "\t" + Reg(uiRd) + ", " + Reg(ui & 0xF) + stAmount;
        }
        stOperand2 = Reg(ui & 0xF) + stShift;
      }
      string stText = s_astDataProcessing[uiOp] + stS + stCond + "\t";
      if ((uiOp & 0xC) == 8)
        return stText + Reg(uiRn) + ", " + stOperand2;
      if ((uiOp | 2) == 15)
        return stText + Reg(uiRd) + ", " + stOperand2;
      return stText + Reg(uiRd) + ", " + Reg(uiRn) + ", " + stOperand2;
    }

    /// <summary>
    /// LDREX/STREX and their byte, halfword and doubleword forms (bits 27:23 = 00011).
    /// </summary>
    private static string DecodeExclusive(uint ui, string stCond)
    {
      // a load has Rt in bits 15:12 (1111 in bits 3:0), a store has the status Rd there and Rt in 3:0
      uint uiRn = Bits(ui, 16, 4), uiRd = Bits(ui, 12, 4), uiRt = ui & 0xF;
      bool bL = IsSet(ui, 20), bDouble = Bits(ui, 21, 2) == 1;
      if (!IsSet(ui, 23) || Bits(ui, 8, 4) != 0xF || uiRn == 15 || uiRd == 15)
        return null;
      string stText = s_astExclusive[(Bits(ui, 20, 1) << 2) | Bits(ui, 21, 2)] + stCond + "\t";
      if (bL)
      {
        if (uiRt != 0xF || (bDouble && ((uiRd & 1) != 0 || uiRd == 14)))
          return null;
        return stText + Reg(uiRd) + ", [" + Reg(uiRn) + "]";
      }
      if (uiRt == 15 || uiRd == uiRn || uiRd == uiRt || (bDouble && ((uiRt & 1) != 0 || uiRt == 14 || uiRd == uiRt + 1)))
        return null;
      return stText + Reg(uiRd) + ", " + Reg(uiRt) + ", [" + Reg(uiRn) + "]";
    }

    /// <summary>
    /// LDR/STR/LDRB/STRB with an immediate or a shifted register offset (not the unprivileged T
    /// forms). The single-register push and pop of the stack are shown as push/pop.
    /// </summary>
    private static string DecodeLoadStore(uint ui, uint uiAddress, string stCond)
    {
      bool bL = IsSet(ui, 20), bRegister = IsSet(ui, 25);
      uint uiRt = Bits(ui, 12, 4);
      if (!bRegister && Bits(ui, 16, 4) == 13 && (ui & 0xFFF) == 4 && Bits(ui, 21, 4) == (bL ? 4u : 9u))
        return (bL ? "pop" : "push") + stCond + "\t{" + Reg(uiRt) + "}";
      if ((!IsSet(ui, 24) && IsSet(ui, 21)) || (uiRt == 15 && IsSet(ui, 22)))
        return null;
      string stAddress = bRegister ? FormatAddress(ui, uiAddress, (IsSet(ui, 23) ? "" : "-") + Reg(ui & 0xF) + FormatShift(ui), 0)
                                   : FormatAddress(ui, uiAddress, null, ui & 0xFFF);
      if (stAddress == null)
        return null;
      return (bL ? "ldr" : "str") + (IsSet(ui, 22) ? "b" : "") + stCond + "\t" + Reg(uiRt) + ", " + stAddress;
    }

    /// <summary>
    /// LDRH/STRH/LDRSB/LDRSH/LDRD/STRD with a split 8-bit immediate or a register offset.
    /// </summary>
    private static string DecodeExtraLoadStore(uint ui, uint uiAddress, string stCond)
    {
      string stMnemonic = s_astExtraLoadStore[(Bits(ui, 20, 1) << 2) | Bits(ui, 5, 2)];
      uint uiRt = Bits(ui, 12, 4);
      if (stMnemonic == null || (!IsSet(ui, 24) && IsSet(ui, 21)) || uiRt == 15 || (stMnemonic[3] == 'd' && ((uiRt & 1) != 0 || uiRt == 14)))
        return null;
      string stAddress;
      if (IsSet(ui, 22))
        stAddress = FormatAddress(ui, uiAddress, null, (Bits(ui, 8, 4) << 4) | (ui & 0xF));
      else if (Bits(ui, 8, 4) == 0 && !IsRegisterOffsetUnpredictable(ui, uiRt, stMnemonic == "ldrd"))
        stAddress = FormatAddress(ui, uiAddress, (IsSet(ui, 23) ? "" : "-") + Reg(ui & 0xF), 0);
      else
        return null;
      if (stAddress == null)
        return null;
      return stMnemonic + stCond + "\t" + Reg(uiRt) + ", " + stAddress;
    }

    /// <summary>
    /// A register offset Rm (bits 3:0) of an extra load/store must not be pc, nor Rt with writeback;
    /// for LDRD it must not be either loaded register.
    /// </summary>
    private static bool IsRegisterOffsetUnpredictable(uint ui, uint uiRt, bool bLoadDouble)
    {
      uint uiRm = ui & 0xF;
      bool bWriteback = !IsSet(ui, 24) || IsSet(ui, 21);
      return uiRm == 15 || (bWriteback && uiRm == uiRt) || (bLoadDouble && (uiRm == uiRt || uiRm == uiRt + 1));
    }

    /// <summary>
    /// LDM/STM in all four addressing modes, with writeback and the ^ (user registers) form;
    /// stmdb sp! and ldmia sp! are push and pop, except with a single register (stmfd/ldmfd).
    /// </summary>
    private static string DecodeBlockTransfer(uint ui, string stCond)
    {
      uint uiList = ui & 0xFFFF, uiRn = Bits(ui, 16, 4), uiMode = Bits(ui, 23, 2);
      bool bL = IsSet(ui, 20), bW = IsSet(ui, 21), bS = IsSet(ui, 22);
      if (uiList == 0 || uiRn == 15)
        return null;
      StringBuilder sbList = new StringBuilder("{");
      for (uint uiReg = 0; uiReg < 16; uiReg++)
        if ((uiList >> (int)uiReg & 1) != 0)
          sbList.Append(sbList.Length > 1 ? ", " : "").Append(Reg(uiReg));
      sbList.Append('}');
      if (uiRn == 13 && bW && !bS && uiMode == (bL ? 1u : 2u))
      {
        if ((uiList & (uiList - 1)) == 0)
          return (bL ? "ldmfd" : "stmfd") + stCond + "\tsp!, " + sbList;
        return (bL ? "pop" : "push") + stCond + "\t" + sbList;
      }
      // objdump writes stmia whenever there is writeback or ^, plain stm otherwise
      string stMode = uiMode == 1 && !bL && (bW || bS) ? "ia" : s_astBlockMode[uiMode];
      return (bL ? "ldm" : "stm") + stMode + stCond + "\t" + Reg(uiRn) + (bW ? "!" : "") + ", " + sbList + (bS ? "^" : "");
    }

#endregion

#region VFP

    /// <summary>
    /// Coprocessor space: only coprocessors 10 and 11 (VFP single and double precision).
    /// </summary>
    private static string DecodeVfp(uint ui, uint uiAddress, string stCond)
    {
      if ((ui & 0x0E00) != 0x0A00)
        return null;
      switch (Bits(ui, 24, 4))
      {
        case 0xC:
        case 0xD:
          return DecodeVfpLoadStore(ui, uiAddress, stCond);
        case 0xE:
          return IsSet(ui, 4) ? DecodeVfpTransfer(ui, stCond) : DecodeVfpDataProcessing(ui, stCond);
        default:
          return null;
      }
    }

    /// <summary>
    /// VLDR/VSTR, VLDM/VSTM (IA and DB), VPUSH/VPOP and the moves between two core registers and
    /// a double or a pair of singles.
    /// </summary>
    private static string DecodeVfpLoadStore(uint ui, uint uiAddress, string stCond)
    {
      bool bDouble = IsSet(ui, 8), bP = IsSet(ui, 24), bU = IsSet(ui, 23), bW = IsSet(ui, 21), bL = IsSet(ui, 20);
      uint uiRn = Bits(ui, 16, 4), uiImm = ui & 0xFF;
      if (!bP && !bU)
      {
        // two core registers <-> d register or pair of s registers
        uint uiRt = Bits(ui, 12, 4), uiRt2 = Bits(ui, 16, 4), uiSm = (Bits(ui, 0, 4) << 1) | Bits(ui, 5, 1);
        if ((ui & 0x01E000D0) != 0x00400010 || uiRt == 15 || uiRt2 == 15 || (bL && uiRt == uiRt2) || (!bDouble && uiSm == 31))
          return null;
        string stVfp = bDouble ? VfpReg(ui, true, 0, 5) : "s" + uiSm + ", s" + (uiSm + 1);
        string stCore = Reg(uiRt) + ", " + Reg(uiRt2);
        return "vmov" + stCond + "\t" + (bL ? stCore + ", " + stVfp : stVfp + ", " + stCore);
      }
      if (bP && !bW)
      {
        string stAddress = FormatAddress(ui, uiAddress, null, uiImm << 2);
        return (bL ? "vldr" : "vstr") + stCond + "\t" + VfpReg(ui, bDouble, 12, 22) + ", " + stAddress;
      }
      // VLDM/VSTM: increment after, or decrement before with writeback
      uint uiFirst = bDouble ? (Bits(ui, 22, 1) << 4) | Bits(ui, 12, 4) : (Bits(ui, 12, 4) << 1) | Bits(ui, 22, 1);
      uint uiCount = bDouble ? uiImm >> 1 : uiImm;
      if ((bP && bU) || (uiRn == 15 && bW) || uiCount == 0 || (bDouble && ((uiImm & 1) != 0 || uiCount > 16)) || uiFirst + uiCount > 32)
        return null;
      string stPrefix = bDouble ? "d" : "s";
      string stList = "{" + stPrefix + uiFirst + (uiCount > 1 ? "-" + stPrefix + (uiFirst + uiCount - 1) : "") + "}";
      if (uiRn == 13 && bW && bP != bL)
        return (bL ? "vpop" : "vpush") + stCond + "\t" + stList;
      return (bL ? "vldm" : "vstm") + (bP ? "db" : "ia") + stCond + "\t" + Reg(uiRn) + (bW ? "!" : "") + ", " + stList;
    }

    /// <summary>
    /// Moves between a core register and an s register or a 32-bit d register scalar, and VMRS
    /// of FPSCR.
    /// </summary>
    private static string DecodeVfpTransfer(uint ui, string stCond)
    {
      bool bL = IsSet(ui, 20);
      uint uiRt = Bits(ui, 12, 4);
      string stCore = Reg(uiRt), stOther;
      if (!IsSet(ui, 8))
      {
        if ((ui & 0x00E0006F) == 0)
        {
          if (uiRt == 15)
            return null;
          stOther = VfpReg(ui, false, 16, 7);
          return "vmov" + stCond + "\t" + (bL ? stCore + ", " + stOther : stOther + ", " + stCore);
        }
        if ((ui & 0x00EF00EF) != 0x00E10000 || !bL)
          return null;
        return "vmrs" + stCond + "\t" + (uiRt == 15 ? "APSR_nzcv" : stCore) + ", fpscr";
      }
      // scalar: bit 21 gives the index; only the 32-bit form (bits 23:22 and 6:5 zero)
      if ((ui & 0x00C0006F) != 0 || uiRt == 15)
        return null;
      stOther = VfpReg(ui, true, 16, 7) + "[" + Bits(ui, 21, 1) + "]";
      return "vmov" + stCond + ".32\t" + (bL ? stCore + ", " + stOther : stOther + ", " + stCore);
    }

    /// <summary>
    /// VFP data processing: VADD, VSUB, VMUL, VDIV, VMOV (register), VABS, VNEG, VSQRT,
    /// VCMP/VCMPE and the conversions between f32/f64 and s32/u32.
    /// </summary>
    private static string DecodeVfpDataProcessing(uint ui, string stCond)
    {
      bool bDouble = IsSet(ui, 8), bOp = IsSet(ui, 7);
      string stType = bDouble ? ".f64" : ".f32";
      string stVd = VfpReg(ui, bDouble, 12, 22), stVm = VfpReg(ui, bDouble, 0, 5);
      uint uiOpc1 = (Bits(ui, 23, 1) << 2) | Bits(ui, 20, 2);
      if (uiOpc1 < 5)
      {
        string stName = s_astVfpArithmetic[(uiOpc1 << 1) | Bits(ui, 6, 1)];
        return stName == null ? null : stName + stCond + stType + "\t" + stVd + ", " + VfpReg(ui, bDouble, 16, 7) + ", " + stVm;
      }
      if (uiOpc1 != 7)
        return null;
      if (!IsSet(ui, 6))
        return null;
      string stSd = VfpReg(ui, false, 12, 22), stSm = VfpReg(ui, false, 0, 5);
      switch (Bits(ui, 16, 4))
      {
        case 0:
          return (bOp ? "vabs" : "vmov") + stCond + stType + "\t" + stVd + ", " + stVm;
        case 1:
          return (bOp ? "vsqrt" : "vneg") + stCond + stType + "\t" + stVd + ", " + stVm;
        case 4:
          return (bOp ? "vcmpe" : "vcmp") + stCond + stType + "\t" + stVd + ", " + stVm;
        case 5:
          return (ui & 0x2F) != 0 ? null : (bOp ? "vcmpe" : "vcmp") + stCond + stType + "\t" + stVd + ", #0.0";
        case 7:
          if (!bOp)
            return null;
          return "vcvt" + stCond + (bDouble ? ".f32.f64\t" + stSd + ", " + stVm : ".f64.f32\t" + VfpReg(ui, true, 12, 22) + ", " + stSm);
        case 8:
          return "vcvt" + stCond + stType + (bOp ? ".s32" : ".u32") + "\t" + stVd + ", " + stSm;
        case 12:
        case 13:
          return (bOp ? "vcvt" : "vcvtr") + stCond + (IsSet(ui, 16) ? ".s32" : ".u32") + stType + "\t" + stSd + ", " + stVm;
        default:
          return null;
      }
    }

#endregion

#region Operand formatting

    /// <summary>
    /// The rotated 8-bit immediate of data processing. As objdump does, a value that has an
    /// encoding with a smaller rotation is shown as "#imm8, rotation".
    /// </summary>
    private static string FormatModifiedImmediate(uint ui)
    {
      uint uiImm = ui & 0xFF;
      int iRotate = (int)Bits(ui, 8, 4) * 2;
      // C# masks shift counts to 5 bits, so both rotations are right for a rotation of 0 too
      uint uiValue = (uiImm >> iRotate) | (uiImm << (32 - iRotate));
      int iCanonical = 0;
      while (((uiValue << iCanonical) | (uiValue >> (32 - iCanonical))) > 0xFF)
        iCanonical += 2;
      // objdump prints the value signed; formatted by hand to stay independent of the culture
      string stValue = iCanonical != iRotate ? uiImm + ", " + iRotate : uiValue >= 0x80000000 ? "-" + (0u - uiValue) : uiValue.ToString();
      return "#" + stValue + ValueComment((int)uiValue);
    }

    /// <summary>
    /// The shift of the register operand in bits 11:4: "" (lsl #0), ", lsr #32", ", rrx",
    /// ", asr r2" ...
    /// </summary>
    private static string FormatShift(uint ui)
    {
      uint uiType = Bits(ui, 5, 2), uiAmount = Bits(ui, 7, 5);
      if (IsSet(ui, 4))
        return ", " + s_astShift[uiType] + " " + Reg(Bits(ui, 8, 4));
      if (uiAmount == 0)
        return uiType == 0 ? "" : uiType == 3 ? ", rrx" : ", " + s_astShift[uiType] + " #32";
      return ", " + s_astShift[uiType] + " #" + uiAmount;
    }

    /// <summary>
    /// The address operand of single loads and stores from P (bit 24), U (bit 23), W (bit 21) and
    /// Rn (bits 19:16), with either a register offset text or an immediate offset. A pc base gets
    /// the target address as comment; writeback to pc is refused (null).
    /// </summary>
    private static string FormatAddress(uint ui, uint uiAddress, string stRegisterOffset, uint uiImmediate)
    {
      bool bP = IsSet(ui, 24), bU = IsSet(ui, 23), bW = IsSet(ui, 21);
      uint uiRn = Bits(ui, 16, 4);
      string stBase = "[" + Reg(uiRn);
      if (uiRn == 15 && (!bP || bW))
        return null;
      if (stRegisterOffset != null)
        return bP ? stBase + ", " + stRegisterOffset + "]" + (bW ? "!" : "") : stBase + "], " + stRegisterOffset;
      int iOffset = bU ? (int)uiImmediate : -(int)uiImmediate;
      string stOffset = "#" + (bU ? "" : "-") + uiImmediate;
      string stComment = uiRn == 15 ? "\t@ 0x" + (uiAddress + 8 + (uint)iOffset).ToString("x") : ValueComment(iOffset);
      if (!bP)
        return stBase + "], " + stOffset + stComment;
      if (uiImmediate == 0 && bU && !bW)
        return stBase + "]" + stComment;
      return stBase + ", " + stOffset + "]" + (bW ? "!" : "") + stComment;
    }

    /// <summary>
    /// objdump's "@ 0x..." comment for an immediate outside -16..32.
    /// </summary>
    private static string ValueComment(int iValue)
    {
      return iValue > 32 || iValue < -16 ? "\t@ 0x" + ((uint)iValue).ToString("x") : "";
    }

    /// <summary>
    /// A VFP register from the 4-bit field at iPosition and the extra bit at iBit: d(bit:field)
    /// for double precision, s(field:bit) for single precision.
    /// </summary>
    private static string VfpReg(uint ui, bool bDouble, int iPosition, int iBit)
    {
      uint uiField = Bits(ui, iPosition, 4), uiBit = Bits(ui, iBit, 1);
      return bDouble ? "d" + ((uiBit << 4) | uiField) : "s" + ((uiField << 1) | uiBit);
    }

    private static string Reg(uint uiRegister)
    {
      return s_astRegister[uiRegister];
    }

    private static uint Bits(uint ui, int iLow, int iCount)
    {
      return (ui >> iLow) & ((1u << iCount) - 1);
    }

    private static bool IsSet(uint ui, int iBit)
    {
      return ((ui >> iBit) & 1) != 0;
    }

#endregion
  }
}
