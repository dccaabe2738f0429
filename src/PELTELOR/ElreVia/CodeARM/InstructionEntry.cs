using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;



namespace PELTELOR.ElreVia.CodeARM
{
  public class InstructionEntry : IRiscCompiledCodeEntry
  {
#region Constructors

    public InstructionEntry()
    {
    }

    public InstructionEntry(uint uiInstruction, uint uiInstructionAddress)
    {
      m_uiInstruction = uiInstruction;
      m_uiInstructionAddress = uiInstructionAddress;
    }

#endregion

#region Others

    public uint CodeSize
    {
      get { return 4; }
    }

    /// <summary>
    /// Instructions are stored little-endian unless the target uses Motorola (big-endian) byte
    /// order.
    /// </summary>
    public void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
    {
      if (BackEnd.Options.MotorolaByteOrder)
        bw.Write(BitHelper.Swap(m_uiInstruction));
      else
        bw.Write(m_uiInstruction);
    }

    public bool IsInstruction()
    {
      return true;
    }
    public IBreakpoint Breakpoint
    {
      get { return m_Breakpoint; }
      set { m_Breakpoint = value; }
    }

    public virtual bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd)
    {
      return false;
    }

    public void AddRelocations(IRiscRelocationList rl, int nCurrentOffset) { }

    /// <summary>
    /// A plain instruction falls through, so its only successor is the next word.
    /// </summary>
    public virtual void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc)
    {
      Debug.Assert(Breakpoint != null, "No breakpoint position");
      Breakpoint.AddAssemblySuccessor(nCurrentOffset + (int)CodeSize);
    }

    public bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
    {
      string stBP = "  ";
      if (Breakpoint != null)
        stBP = "BP";
      sb.AppendFormat("{0:X8} {1} {2:X8}:\t", uiStartAddress, stBP, m_uiInstruction);
      return ARMDisassembler.DisassembleInstruction(m_uiInstruction, uiStartAddress, sb);
    }

    public string ErrorMessage
    {
      get { return null; }
    }

    public uint Instruction
    {
      get
      {
        return m_uiInstruction;
      }
      set
      {
        m_uiInstruction = value;
      }
    }

    public uint InstructionAddress
    {
      get { return m_uiInstructionAddress; }
    }

    public bool UpToDate
    {
      get { return true; }
    }

#endregion

#region Members

    protected uint m_uiInstruction;
    protected IBreakpoint m_Breakpoint;
    protected uint m_uiInstructionAddress;

#endregion
  }

  /// <summary>
  /// A collection of instructions, which are written continuously to the memory, the jump address points to the position of the 
  /// first instruction
  /// </summary>
  public class MultipleInstructionEntry : IRiscCompiledCodeEntry
  {
#region Constructors

    public MultipleInstructionEntry()
    {

    }

#endregion

#region Others

    /// <summary>
    /// Size of code that was generated
    /// </summary>
    public uint CodeSize
    {
      get
      {

        uint ret = 0;
        foreach (IRiscCompiledCodeEntry rinst in m_alInstructions)
        {
          ret += rinst.CodeSize;
        }
        return ret;
      }
    }

    /// <summary>
    /// Write code to output file
    /// </summary>
    /// <param name="bw"></param>
    /// <param name="BackEnd"></param>
    public void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
    {
      foreach (IRiscCompiledCodeEntry rinst in m_alInstructions)
        rinst.WriteCode(bw, BackEnd);
    }

    public bool IsInstruction()
    {
      return true;
    }

    public IBreakpoint Breakpoint
    {
		get 
		{			
			if(m_alInstructions.Count > 0) {
				IRiscCompiledCodeEntry re = m_alInstructions[0] as IRiscCompiledCodeEntry; 
				return re.Breakpoint;
			} 
			else 
				return null;
		}
      set
      {
	    IRiscCompiledCodeEntry re = m_alInstructions[0] as IRiscCompiledCodeEntry;
        re.Breakpoint = value;
      }
    }
    public virtual bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd)
    {
      return false;
    }

    public void AddRelocations(IRiscRelocationList rl, int nCurrentOffset)
    {
    }

    public virtual void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc)
    {
      IRiscCompiledCodeEntry re = m_alInstructions[0] as IRiscCompiledCodeEntry; 
      re.AddBreakpointSuccessors(nCurrentOffset, rcc);
    }

    public bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
    {
      foreach (IRiscCompiledCodeEntry rinst in m_alInstructions)
      {
        if (!rinst.Disassemble(uiStartAddress, sb, BackEnd))
          return false;
        sb.Append("\r\n");
        uiStartAddress += rinst.CodeSize;
      }
      return true;
    }

    public string ErrorMessage
    {
      get { return null; }
    }

    public void AddInstruction(uint uiInstruction)
    {
      InstructionEntry ie = new InstructionEntry();
      ie.Instruction = uiInstruction;
      m_alInstructions.Add(ie);
    }

    public void Remove(int iIndex)
    {
      m_alInstructions.RemoveAt(iIndex);
    }

    public object this[int iIndex]
    {
      get { return m_alInstructions[iIndex]; }
    }

#endregion

#region Members

    protected IBreakpoint m_Breakpoint;
    private ArrayList m_alInstructions = new ArrayList();

#endregion
  }

  public class BranchInstructionEntry : InstructionEntry
  {
#region Constructors

    public BranchInstructionEntry(uint uiInstruction, uint uiInstructionAddress, bool bConditional)
    {
      m_uiInstruction = uiInstruction;
      m_uiInstructionAddress = uiInstructionAddress;
      m_bConditional = bConditional;
    }

#endregion

#region Others

    /// <summary>
    /// If relocation lives in this node ...
    /// </summary>
    /// <param name="nDistance"></param>
    /// <returns></returns>
    public override bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd)
    {
      // Rejects distances outside ±0x00FFFFFF so the entry stays unresolved. Still, after shifting
      // right by 2 only 24 bits of the word offset are kept.
      if (nDistance > 0x00FFFFFF || nDistance < -0x00FFFFFF)
        return false;
      // Save distance for later use in Disassembly
      m_nDistance = nDistance;
      // Clear instruction
      m_uiInstruction = m_uiInstruction >> 24 << 24;
      // PC is current address plus 8 - we take only current address, so add 4 to address
      // offset to jump from next address in the bx instruction...
      nDistance -= 4;
      // The ARM cpu shifts all jump addresses by 2, so we shift the offset to the right
      nDistance >>= 2;
      // Only 24 bits are used for the offset, so we have to clear the upper 8-bit
      nDistance <<= 8;
      // Shifting left 8 then logically right 8 masks a negative offset down to 24 bits. For
      // example, a distance of -8 gives -12, then -3, then 0x00FFFFFD.
      nDistance = (int)((uint)nDistance >> 8);
      m_uiInstruction |= (uint)nDistance;
      return true;
    }

    /// <summary>
    /// m_nDistance is measured from this instruction's address, and the +4 matches the adjustment
    /// made in ResolveLabel.
    /// </summary>
    public override void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc)
    {
      Debug.Assert(Breakpoint != null, "No breakpoint position");
      // For a conditional jump, there are two successors
      if (m_bConditional)
        Breakpoint.AddAssemblySuccessor(nCurrentOffset + (int)CodeSize);
      // For an unconditional jump, there is just a single successor
      Breakpoint.AddAssemblySuccessor(nCurrentOffset + m_nDistance + 4);
    }
#endregion

#region Members

    private int m_nDistance;
    private bool m_bConditional;

#endregion
  }

  /// <summary>
  /// A jump table (ex.:CASE-statement)
  /// </summary>
  public class JumpTable : IRiscCompiledCodeEntry, IRiscJumpTable
  {
#region Constructors

    /// <summary>
    /// ctor
    /// </summary>
    /// <param name="tc">TypeClass of Case-Selector</param>
    /// <param name="lStart">First case label</param>
    /// <param name="lEnd">Last case label</param>
    public JumpTable(TypeClass tc, long lStart, long lEnd)
    {
      // Needs lEnd >= lStart; one label and one 32-bit offset are stored per case value in the
      // range.
      m_tc = tc;
      m_lStart = lStart;
      m_lEnd = lEnd;
      m_arLabels = new string[m_lEnd - m_lStart + 1];
      m_arOffsets = new int[m_lEnd - m_lStart + 1];
    }
#endregion

#region Others

    /// <summary>
    /// Function will return true, if the C200Instruction-object consists of just
    /// one instruction. This is necessary for WriteLabelAsynchronous, which has
    /// to write exact one instruction at a time.
    /// </summary>
    /// <returns></returns>
    public bool IsInstruction()
    {
      return false;
    }

    /// <summary>
    /// Byte order follows BackEnd.MotorolaByteOrder, the same way InstructionEntry uses its option.
    /// </summary>
    public void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
    {
      for (int i = 0; i < m_arOffsets.Length; i++)
      {
        if (BackEnd.MotorolaByteOrder)
          bw.Write(BitHelper.Swap(m_arOffsets[i]));
        else
          bw.Write(m_arOffsets[i]);
      }
    }

    public uint CodeSize
    {
      get { return (uint)(Length * 4); }
    }

    public string ErrorMessage
    {
      get { return null; }
    }

    public void AddRelocations(IRiscRelocationList rl, int nCurrentOffset)
    {
    }

    public void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc)
    {
    }

    private static MemoryStream ms_ms = new MemoryStream();
    private static BinaryWriter ms_bw = new BinaryWriter(ms_ms);

    public IBreakpoint Breakpoint
    {
      get { return null; }
      set { Debug.Assert(false); }
    }

    /// <summary>
    /// If relocation lives in this node ...
    /// </summary>
    /// <param name="nDistance"></param>
    /// <returns></returns>
    public bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd)
    {
      // The stored offset is the resolved distance plus this table's own size.
      uint uiCurrent = CodeSize;
      bool bFound = false;
      for (int i = 0; i < m_arLabels.Length; i++)
      {
        if (m_arLabels[i] == stLabel)
        {
          m_arOffsets[i] = (int)(uiCurrent + nDistance);
          bFound = true;
        }
      }
      return bFound;
    }

    public void AddLabel(string stLabel, long lValue)
    {
      Debug.Assert(lValue >= m_lStart && lValue <= m_lEnd);
      // The case value minus lStart gives the slot, so case lStart is slot 0.
      int i = (int)(lValue - m_lStart);
      m_arLabels[i] = stLabel;
    }

    public long Start
    {
      get { return m_lStart; }
    }

    public long End
    {
      get { return m_lEnd; }
    }

    public TypeClass TypeClass
    {
      get { return m_tc; }
    }

    public long Length
    {
      get { return m_lEnd - m_lStart + 1; }
    }

    public bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
    {
      string st = String.Format(";Begin jumptable: {0} - {1}", Start, End);
      sb.Append(st + System.Environment.NewLine);
      uint uiOfs = uiStartAddress;
      for (int i = 0; i < CodeSize / 4; i++)
      {
        // Each entry shows its slot address, the raw offset, and the table start plus that offset.
        sb.AppendFormat("{0:X8}\t{1:X8}\t(@{2:X8})\r\n", uiOfs, m_arOffsets[i], uiStartAddress + m_arOffsets[i]);
        uiOfs += 4;
      }
      sb.Append(";End jumptable" + System.Environment.NewLine);
      return true;
    }

    public void UseLabels(IRiscCompiledCode cc)
    {
      foreach (string stLabel in m_arLabels)
      {
        cc.UseLabel(stLabel);
      }
    }
#endregion

#region Members

    private long m_lStart;
    private long m_lEnd;
    private string[] m_arLabels;
    private int[] m_arOffsets;
    private TypeClass m_tc;

#endregion
  }
}
