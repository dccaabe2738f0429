using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;

namespace PELTELOR.ElreVia.CodeARM
{
  /// <summary>
  /// One constant of the literal pool: a 32-bit word (DWord, Real) or a 64-bit LReal, possibly
  /// the address of a data area that the loader relocates.
  /// </summary>
  public class ConstantTableEntry
  {
    public ConstantTableEntry(TypeClass tc, long lValue, bool bRelocate, int iArea, int iSignatureIdReloc)
    {
      m_tc = tc;
      ConstValue = lValue;
      Relocate = bRelocate;
      Area = iArea;
      SignatureIdReloc = iSignatureIdReloc;
    }

    public TypeClass GetTypeClass()
    {
      return m_tc;
    }

    public long ConstValue { get; }
    public bool Relocate { get; }
    public int Area { get; }
    public int SignatureIdReloc { get; }

    public uint Size
    {
      get { return m_tc == TypeClass.LReal ? 8u : 4u; }
    }

    private TypeClass m_tc;
  }

  /// <summary>
  /// The literal pool after a routine's return: each constant once, and the pc-relative loads
  /// (LDR, VLDR) that read it.
  /// </summary>
  public class ConstantTable : DataEntry
  {
    #region Others

    /// <summary>
    /// Records a pc-relative load appended at code offset nOffset that reads the constant.
    /// </summary>
    public void AddReference(ConstantTableEntry entry, InstructionEntry ieLoad, int nOffset)
    {
      int iEntry = m_alEntries.FindIndex(e => m_comparer.Equals(e, entry));
      if (iEntry < 0)
      {
        iEntry = m_alEntries.Count;
        m_alEntries.Add(entry);
      }
      m_alReferences.Add((iEntry, ieLoad, nOffset));
    }

    /// <summary>
    /// Patches each load's offset for the pool placed at nPoolOffset; false when a constant is out
    /// of a load's reach.
    /// </summary>
    public bool ResolveReferences(int nPoolOffset)
    {
      bool bResolved = true;
      foreach ((int iEntry, InstructionEntry ieLoad, int nOffset) in m_alReferences)
      {
        int nDistance = nPoolOffset + EntryOffset(iEntry) - (nOffset + 8);
        uint uiDistance = (uint)Math.Abs(nDistance);
        bool bVFP = (ieLoad.Instruction & 0x0E000000) == 0x0C000000;
        uint uiMask = bVFP ? 0xFFu : 0xFFFu;
        if (bVFP ? (uiDistance % 4 != 0 || uiDistance / 4 > uiMask) : uiDistance > uiMask)
        {
          bResolved = false;
          continue;
        }
        uint uiInstruction = ieLoad.Instruction & ~(uiMask | 0x00800000);
        if (nDistance >= 0)
          uiInstruction |= 0x00800000;
        ieLoad.Instruction = uiInstruction | (bVFP ? uiDistance / 4 : uiDistance);
      }
      return bResolved;
    }

    public override uint CodeSize
    {
      get { return (uint)EntryOffset(m_alEntries.Count); }
    }

    /// <summary>Words in the target's byte order; a 64-bit constant's high word first on Motorola.</summary>
    public override void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
    {
      foreach (ConstantTableEntry entry in m_alEntries)
      {
        uint uiLow = (uint)entry.ConstValue;
        uint uiHigh = (uint)(entry.ConstValue >> 32);
        if (BackEnd.MotorolaByteOrder)
        {
          if (entry.Size == 8)
            bw.Write(BitHelper.Swap(uiHigh));
          bw.Write(BitHelper.Swap(uiLow));
        }
        else
        {
          bw.Write(uiLow);
          if (entry.Size == 8)
            bw.Write(uiHigh);
        }
      }
    }

    public override void AddRelocations(IRiscRelocationList rl, int nCurrentOffset)
    {
      for (int i = 0; i < m_alEntries.Count; i++)
      {
        if (m_alEntries[i].Relocate)
          rl.AddRelocation(nCurrentOffset + EntryOffset(i), m_alEntries[i].Area, m_alEntries[i].SignatureIdReloc);
      }
    }

    public override bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
    {
      for (int i = 0; i < m_alEntries.Count; i++)
        sb.AppendFormat("{0:X8}    {1:X16}:\t.constant\r\n", uiStartAddress + EntryOffset(i), m_alEntries[i].ConstValue);
      return true;
    }

    private int EntryOffset(int iEntry)
    {
      int nOffset = 0;
      for (int i = 0; i < iEntry; i++)
        nOffset += (int)m_alEntries[i].Size;
      return nOffset;
    }

    #endregion

    #region Members

    private List<ConstantTableEntry> m_alEntries = new List<ConstantTableEntry>();
    private List<(int iEntry, InstructionEntry ieLoad, int nOffset)> m_alReferences = new List<(int, InstructionEntry, int)>();
    private ConstantTableEntryEqualityComparer m_comparer = new ConstantTableEntryEqualityComparer();

    #endregion
  }

  /// <summary>
  /// A string constant in the code stream, its bytes padded with zeros to whole words.
  /// </summary>
  public class StringConstantEntry : DataEntry
  {
    public StringConstantEntry(string st, byte[] bytes, TypeClass tc)
    {
      m_st = st;
      m_bytes = bytes;
    }

    public override uint CodeSize
    {
      get { return (uint)(m_bytes.Length + 3) & ~3u; }
    }

    public override void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
    {
      bw.Write(m_bytes);
      bw.Write(new byte[CodeSize - m_bytes.Length]);
    }

    public override bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
    {
      sb.AppendFormat("{0:X8}    \t.string \"{1}\"", uiStartAddress, m_st);
      return true;
    }

    private string m_st;
    private byte[] m_bytes;
  }
}
