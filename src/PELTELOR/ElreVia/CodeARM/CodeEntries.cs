using System.Diagnostics;
using System.IO;
using System.Text;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.CodeARM
{
  /// <summary>
  /// An instruction whose breakpoint successor lies a given distance ahead, such as the return
  /// point of a call.
  /// </summary>
  public class SuccessorInstructionEntry : InstructionEntry
  {
    public SuccessorInstructionEntry(uint uiInstruction, uint uiInstructionAddress, uint uiSuccessorDistance)
      : base(uiInstruction, uiInstructionAddress)
    {
      m_uiSuccessorDistance = uiSuccessorDistance;
    }

    public override void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc)
    {
      Debug.Assert(Breakpoint != null, "No breakpoint position");
      Breakpoint.AddAssemblySuccessor(nCurrentOffset + (int)m_uiSuccessorDistance);
    }

    private uint m_uiSuccessorDistance;
  }

  /// <summary>
  /// A comment in the code, or an error message of the back end; it takes no room.
  /// </summary>
  public class CommentEntry : IRiscCompiledCodeEntry
  {
    public CommentEntry(string stText, bool bError)
    {
      m_stText = stText;
      m_bError = bError;
    }

    public uint CodeSize
    {
      get { return 0; }
    }

    public void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
    {
    }

    public bool IsInstruction()
    {
      return false;
    }

    public IBreakpoint Breakpoint
    {
      get { return null; }
      set { Debug.Assert(false); }
    }

    public bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd)
    {
      return false;
    }

    public void AddRelocations(IRiscRelocationList rl, int nCurrentOffset)
    {
    }

    public void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc)
    {
    }

    public bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
    {
      sb.Append((m_bError ? "; ERROR: " : "; ") + m_stText);
      return true;
    }

    public string ErrorMessage
    {
      get { return m_bError ? m_stText : null; }
    }

    private string m_stText;
    private bool m_bError;
  }
}
