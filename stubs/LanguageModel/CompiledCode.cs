// Stand-in for the host's code container, into which the back end appends its entries. Generate
// lays the entries out, resolves each label use, collects the relocations and the breakpoints and
// writes the bytes, as the host does before it loads a routine.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
	public interface ICompiledCode
	{
		byte[] Code { get; }
		IBreakpointList Breakpoints { get; }
		IRiscRelocationList Relocations { get; }
		/// <summary>The back end's error messages, and the container's own.</summary>
		IList<string> Messages { get; }
	}

	public interface IRiscCompiledCode : ICompiledCode
	{
		int CurrentOffset { get; }
		void AppendEntry(IRiscCompiledCodeEntry entry);
		string DefineLabel(string stLabel);
		/// <summary>The entry appended last refers to the label.</summary>
		void UseLabel(string stLabel);
		void Generate(ICompiledPOU cpou);
	}

	public interface IRiscCompiledCode4 : IRiscCompiledCode
	{
		/// <summary>Taken by the next instruction entry that is appended.</summary>
		IBreakpoint PendingBreakpoint { get; set; }
	}

	public interface IRiscCompiledCodeEntry
	{
		uint CodeSize { get; }
		void WriteCode(BinaryWriter bw, IRiscBackEnd BackEnd);
		bool IsInstruction();
		IBreakpoint Breakpoint { get; set; }
		bool ResolveLabel(int nDistance, string stLabel, IRiscBackEnd BackEnd);
		void AddRelocations(IRiscRelocationList rl, int nCurrentOffset);
		void AddBreakpointSuccessors(int nCurrentOffset, IRiscCompiledCode rcc);
		bool Disassemble(uint uiStartAddress, StringBuilder sb, IRiscBackEnd BackEnd);
		string ErrorMessage { get; }
	}

	public interface IRiscJumpTable
	{
		void AddLabel(string stLabel, long lValue);
		void UseLabels(IRiscCompiledCode cc);
	}

	public interface IRiscRelocationList
	{
		void AddRelocation(int nCodeOffset, int iArea, int iSignatureId);
	}

	public interface IBreakpoint
	{
		void AddAssemblySuccessor(int nCodeOffset);
	}

	public interface IBreakpoint2 : IBreakpoint
	{
		int AreaGPRegister { get; set; }
		int OffsetGPRegister { get; set; }
	}

	public interface IBreakpointList
	{
		IBreakpoint GetByCodePosition(int nCodePosition);
	}

	/// <summary>A breakpoint at the code of one expression.</summary>
	public class Breakpoint : IBreakpoint2
	{
		public Breakpoint(IExpression expression)
		{
			Expression = expression;
		}

		public IExpression Expression { get; }
		public int CodePosition { get; set; } = -1;
		public List<int> Successors { get; } = new List<int>();
		public int AreaGPRegister { get; set; } = -1;
		public int OffsetGPRegister { get; set; }

		public void AddAssemblySuccessor(int nCodeOffset)
		{
			Successors.Add(nCodeOffset);
		}
	}

	public class BreakpointList : List<Breakpoint>, IBreakpointList
	{
		public IBreakpoint GetByCodePosition(int nCodePosition)
		{
			return Find(bp => bp.CodePosition == nCodePosition);
		}
	}

	/// <summary>A word in the code that the loader patches: an address in a data area or of a POU.</summary>
	public record Relocation(int CodeOffset, int Area, int SignatureId);

	public class RelocationList : List<Relocation>, IRiscRelocationList
	{
		public void AddRelocation(int nCodeOffset, int iArea, int iSignatureId)
		{
			Add(new Relocation(nCodeOffset, iArea, iSignatureId));
		}
	}

	public class CompiledCode : IRiscCompiledCode4
	{
		private readonly IRiscBackEnd m_backEnd;
		private readonly List<IRiscCompiledCodeEntry> m_entries = new List<IRiscCompiledCodeEntry>();
		private readonly Dictionary<string, int> m_labels = new Dictionary<string, int>();
		private readonly List<(int iEntry, string stLabel)> m_labelUses = new List<(int, string)>();
		private readonly List<string> m_generateMessages = new List<string>();

		public CompiledCode(IRiscBackEnd backEnd)
		{
			m_backEnd = backEnd;
		}

		public int CurrentOffset { get; private set; }
		public IBreakpoint PendingBreakpoint { get; set; }
		public byte[] Code { get; private set; }
		public IBreakpointList Breakpoints { get; private set; }
		public IRiscRelocationList Relocations { get; private set; }

		public IList<string> Messages
		{
			get
			{
				List<string> messages = new List<string>();
				foreach (IRiscCompiledCodeEntry entry in m_entries)
				{
					if (entry.ErrorMessage != null)
						messages.Add(entry.ErrorMessage);
				}
				messages.AddRange(m_generateMessages);
				return messages;
			}
		}

		public void AppendEntry(IRiscCompiledCodeEntry entry)
		{
			if (PendingBreakpoint != null && entry.IsInstruction())
			{
				entry.Breakpoint = PendingBreakpoint;
				PendingBreakpoint = null;
			}
			m_entries.Add(entry);
			CurrentOffset += (int)entry.CodeSize;
		}

		public string DefineLabel(string stLabel)
		{
			if (m_labels.ContainsKey(stLabel))
				m_generateMessages.Add("Label defined twice: " + stLabel);
			m_labels[stLabel] = m_entries.Count;
			return stLabel;
		}

		public void UseLabel(string stLabel)
		{
			m_labelUses.Add((m_entries.Count - 1, stLabel));
		}

		public void Generate(ICompiledPOU cpou)
		{
			int[] arOffsets = new int[m_entries.Count + 1];
			for (int i = 0; i < m_entries.Count; i++)
				arOffsets[i + 1] = arOffsets[i] + (int)m_entries[i].CodeSize;

			foreach ((int iEntry, string stLabel) in m_labelUses)
			{
				IRiscCompiledCodeEntry entry = m_entries[iEntry];
				if (stLabel == null || !m_labels.TryGetValue(stLabel, out int iLabelEntry))
					m_generateMessages.Add("Undefined label: " + stLabel);
				else if (!entry.ResolveLabel(arOffsets[iLabelEntry] - (arOffsets[iEntry] + (int)entry.CodeSize), stLabel, m_backEnd))
					m_generateMessages.Add("Label out of reach: " + stLabel);
			}

			RelocationList relocations = new RelocationList();
			BreakpointList breakpoints = new BreakpointList();
			MemoryStream ms = new MemoryStream();
			BinaryWriter bw = new BinaryWriter(ms);
			for (int i = 0; i < m_entries.Count; i++)
			{
				IRiscCompiledCodeEntry entry = m_entries[i];
				entry.AddRelocations(relocations, arOffsets[i]);
				if (entry.Breakpoint is Breakpoint bp)
				{
					bp.CodePosition = arOffsets[i];
					breakpoints.Add(bp);
					entry.AddBreakpointSuccessors(arOffsets[i], this);
				}
				entry.WriteCode(bw, m_backEnd);
			}
			bw.Flush();
			Code = ms.ToArray();
			Relocations = relocations;
			Breakpoints = breakpoints;
		}
	}
}
