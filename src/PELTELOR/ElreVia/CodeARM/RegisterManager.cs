using System.Collections;
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.CodeARM
{
	/// <summary>
	/// A core (GPR) or FPU register. Usage counts the current uses; EverUsed stays set until Reset,
	/// so the epilog knows which registers to save.
	/// </summary>
	internal class Register : IRegister2
	{
		public Register(uint uiNum, RegisterType type)
		{
			Num = uiNum;
			Type = type;
		}

		public uint Num { get; }
		public RegisterType Type { get; }
		public IRegister PartnerReg { get; set; }
		public int Usage { get; private set; }
		public bool EverUsed { get; set; }

		public void Use()
		{
			Usage++;
			EverUsed = true;
		}

		public void Free()
		{
			Usage--;
		}

		public void Reset()
		{
			Usage = 0;
			EverUsed = false;
			PartnerReg = null;
		}
	}

	/// <summary>
	/// Hands out the allocatable registers of one register level, the lowest free number first.
	/// </summary>
	internal class RegisterManager : IRegisterManager3
	{
		#region Constructors

		public RegisterManager(IEnumerable<uint> gprs, IEnumerable<uint> fpus)
		{
			foreach (uint uiNum in gprs)
				m_alGPR.Add(new Register(uiNum, RegisterType.GPR));
			foreach (uint uiNum in fpus)
				m_alFPU.Add(new Register(uiNum, RegisterType.FPU));
		}

		#endregion

		#region IRegisterManager3

		public IRegister NextRegister { get; set; }

		/// <summary>Returns null when every register of the type is in use.</summary>
		public IRegister AllocateRegister(RegisterType type)
		{
			foreach (Register reg in List(type))
			{
				if (reg.Usage == RegisterUsage.Idle)
				{
					reg.PartnerReg = null;
					reg.Use();
					return reg;
				}
			}
			return null;
		}

		/// <summary>
		/// Two free registers, the primary with the other as its partner; consecutive means an even
		/// register and the one after it (an FPU double).
		/// </summary>
		public IRegister AllocateRegisterPair(RegisterType type, bool bConsecutive)
		{
			List<Register> list = List(type);
			for (int i = 0; i < list.Count; i++)
			{
				Register reg1 = list[i];
				if (reg1.Usage != RegisterUsage.Idle || (bConsecutive && reg1.Num % 2 != 0))
					continue;
				for (int j = i + 1; j < list.Count; j++)
				{
					Register reg2 = list[j];
					if (reg2.Usage == RegisterUsage.Idle && (!bConsecutive || reg2.Num == reg1.Num + 1))
					{
						reg1.Use();
						reg2.Use();
						reg1.PartnerReg = reg2;
						reg2.PartnerReg = null;
						return reg1;
					}
					if (bConsecutive)
						break;
				}
			}
			return null;
		}

		public IRegister AllocateRegisterPair(bool bConsecutive)
		{
			return AllocateRegisterPair(RegisterType.GPR, bConsecutive);
		}

		public void FreeRegister(IRegister reg)
		{
			reg.Free();
			if (reg.PartnerReg != null)
				reg.PartnerReg.Free();
			reg.PartnerReg = null;
		}

		public IRegister GetRegister(uint uiNum, RegisterType type)
		{
			return List(type).Find(reg => reg.Num == uiNum);
		}

		/// <summary>A register of that number that this manager does not track.</summary>
		public IRegister CreateRegister(uint uiNum, RegisterType type)
		{
			return new Register(uiNum, type);
		}

		public ArrayList GetRegisterList(RegisterType type)
		{
			return new ArrayList(List(type));
		}

		public void Reset()
		{
			foreach (Register reg in m_alGPR)
				reg.Reset();
			foreach (Register reg in m_alFPU)
				reg.Reset();
			NextRegister = null;
		}

		/// <summary>True when no register is still in use, or freed more often than used.</summary>
		public bool CheckState()
		{
			return m_alGPR.TrueForAll(reg => reg.Usage == 0) && m_alFPU.TrueForAll(reg => reg.Usage == 0);
		}

		/// <summary>
		/// Takes back a register level that was set up from this one: what the clone ever used counts
		/// as used here, so that the epilog saves it.
		/// </summary>
		public void RemoveClone(IRegisterManager2 clone)
		{
			foreach (RegisterType type in new[] { RegisterType.GPR, RegisterType.FPU })
			{
				foreach (IRegister regClone in clone.GetRegisterList(type))
				{
					if (regClone.EverUsed && GetRegister(regClone.Num, type) is Register reg)
						reg.EverUsed = true;
				}
			}
		}

		#endregion

		#region Members

		private List<Register> List(RegisterType type)
		{
			return type == RegisterType.FPU ? m_alFPU : m_alGPR;
		}

		private readonly List<Register> m_alGPR = new List<Register>();
		private readonly List<Register> m_alFPU = new List<Register>();

		#endregion
	}
}
