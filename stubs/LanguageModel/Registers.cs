// Stand-in for the host's register interfaces. The back end implements them with its own
// register and register-manager classes.
using System.Collections;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
	public interface IRegister
	{
		uint Num { get; }
		IRegister PartnerReg { get; set; }
		RegisterType Type { get; }
		/// <summary>Use count: 0 (RegisterUsage.Idle) when free.</summary>
		int Usage { get; }
		bool EverUsed { get; }
		void Use();
		void Free();
	}

	public interface IRegister2 : IRegister
	{
	}

	public interface IRegisterManager2
	{
		IRegister AllocateRegister(RegisterType type);
		IRegister AllocateRegisterPair(RegisterType type, bool bConsecutive);
		IRegister AllocateRegisterPair(bool bConsecutive);
		void FreeRegister(IRegister reg);
		IRegister GetRegister(uint uiNum, RegisterType type);
		IRegister CreateRegister(uint uiNum, RegisterType type);
		ArrayList GetRegisterList(RegisterType type);
		void Reset();
		bool CheckState();
		void RemoveClone(IRegisterManager2 clone);
	}

	public interface IRegisterManager3 : IRegisterManager2
	{
		IRegister NextRegister { get; set; }
	}
}
