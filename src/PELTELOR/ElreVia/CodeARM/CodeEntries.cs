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
  /// An entry of the code that is no instruction: it takes no breakpoint, refers to no label and
  /// carries no relocation unless it says so.
  /// </summary>
  public abstract class DataEntry : IRiscCompiledCodeEntry
  {
    public abstract uint CodeSize { get; }

    public abstract void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd);

    public abstract bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd);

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

    public virtual void AddRelocations(IRiscRelocationList rl, int nCurrentOffset)
    {
    }

    public void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc)
    {
    }

    public virtual string ErrorMessage
    {
      get { return null; }
    }
  }

  /// <summary>
  /// A comment in the code, or an error message of the back end; it takes no room.
  /// </summary>
  public class CommentEntry : DataEntry
  {
    public CommentEntry(string stText, bool bError)
    {
      m_stText = stText;
      m_bError = bError;
    }

    public override uint CodeSize
    {
      get { return 0; }
    }

    public override void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd)
    {
    }

    public override bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd)
    {
      sb.Append((m_bError ? "; ERROR: " : "; ") + m_stText);
      return true;
    }

    public override string ErrorMessage
    {
      get { return m_bError ? m_stText : null; }
    }

    private string m_stText;
    private bool m_bError;
  }
}
