// Stand-in for the host's back-end interfaces: what the compiler calls on a loaded back end.
// Each member is one that the back end offers the host; the numbered interfaces extend each other.
using System.IO;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
	public interface IRiscOptions
	{
		bool MotorolaByteOrder { get; }
		uint[] ReservedRegisters { set; }
		bool IsReservedRegister(uint uiRegister);
	}

	public interface IRiscBackEnd
	{
		IRiscOptions Options { get; }
		bool MotorolaByteOrder { get; }
		/// <summary>Called once by the host before any code is generated.</summary>
		void Initialize(IRiscFrontEnd2 frontEnd, ICodeAdapter4 adapter, IScope scope, TargetSettings settings);

		IRegister AllocateRegister(TypeClass tc);
		void FreeRegister(IRegister Reg);
		bool CheckRegisterManager();
		IRegister InstancePointer { get; }
		IRegister StackPointer { get; }
		IRegister FramePointer { get; }
		IRegister GetGlobalDataPointer(int nAddress, int iArea, out int nOffset);

		void GeneratePOUProlog(bool bSystemEntry, int nStackSize, int iArea, ICompiledPOU cpou);
		void GeneratePOUEpilog(bool bSystemExit, int nStackSize);
		ICompiledCode GenerateCode(ICompiledPOU cpou);

		void CodeJump(IRegister RegCond, string stLabel, bool bJumpIfFalse);
		void CodeJump(string stLabel);
		bool CodeJump(Operator op, TypeClass tcOperands, IRegister Reg1, IRegister Reg2, string stLabel);
		string DefineLabel(string stLabel);
		void CodeCall(IRegister RegAddressParam, bool bExternal);

		void CodeLoad(TypeClass tc, IRegister RegBase, IRegister RegIndex, int nOffset, IRegister RegDest, int iArea = -1);
		void CodeStore(TypeClass tc, IRegister RegBase, IRegister RegIndex, int nOffset, IRegister RegSource, int iArea = -1);
		void CodeLoadConstant(long lConstant, TypeClass tc, IRegister RegDest);
		void CodeOperator(Operator op, TypeClass tc, IRegister Reg1, IRegister Reg2, ref IRegister RegResult);
		void CodeOperatorConst(Operator op, TypeClass tc, IRegister Reg, long lConstant, ref IRegister RegResult, bool bConstantLeft);
		void CodeMove(IRegister RegSource, IRegister RegDest);
		void CodeIncrement(IRegister Reg, byte byCount);
		void CodeStringCopy(IRegister RegSrc, IRegister RegDest, uint uiSize, TypeClass tc);
		void CodeMemcopy(IRegister RegSrc, IRegister RegDest, uint count);
		void CodeRegisterBitAccess(IRegister RegSrc, IRegister RegDest, Access access, int nBitNr);
		void CodeMemoryBitAccess(IRegister RegSrc, IRegister RegDest, Access access, int nBitNr);
	}

	public interface IRiscBackEnd2 : IRiscBackEnd
	{
		object PrepareCall(bool bExternal);
		void FinishCall(bool bExternal, object o);
	}

	public interface IRiscBackEnd3 : IRiscBackEnd2
	{
		bool HasDirectAccess(TypeClass tc, Access access);
		void CodeMemoryBitAccess(IRegister RegSrc, IRegister RegDest, Access access, int nBitNr, TypeClass tc);
	}

	public interface IRiscBackEnd4 : IRiscBackEnd3
	{
		IRegister GetGlobalDataPointer(TypeClass tc, int nAddress, int iArea, out int nOffset);
	}

	public interface IRiscBackEnd5 : IRiscBackEnd4
	{
		void CodeLoadStringByteArray(string st, byte[] bytes, TypeClass tc, IRegister RegDest);
	}

	public interface IRiscBackEnd6 : IRiscBackEnd5
	{
		bool GetProperty(CodegeneratorProperties cgpProperty);
	}

	public interface IRiscBackEnd7 : IRiscBackEnd6
	{
		int GetExternalInputSize(int iIndexInput, IVariable varInput);
		int GetExternalInputGranularity(IType type);
	}

	public interface IRiscBackEnd8 : IRiscBackEnd7
	{
		bool NeedsAtomicAccessCall(TypeClass tc, bool bWrite);
		bool SupportSetNextStatement { get; }
		int FloatingGPRegister { get; }
		bool FPUSupport { get; }
		IRegister GenerateExternalFunctionCall(ICallExpression call, ISignature signToCall, IExpression expCallTarget);
	}

	public interface IRiscBackEnd9 : IRiscBackEnd8
	{
		int StringConstantAlignment { get; }
	}

	public interface IRiscBackEnd10 : IRiscBackEnd9
	{
		void CodeExtendRegister(TypeClass tc, IRegister Reg);
	}

	public interface IRiscBackEnd11 : IRiscBackEnd10
	{
		bool CodeJump(Operator op, TypeClass tcOperands, IRegister Reg, long l, string stLabel);
	}

	public interface IRiscBackEnd12 : IRiscBackEnd11
	{
		/// <summary>Converts the value in RegSrc; returns the register that holds the result.</summary>
		IRegister CodeConvert(IRegister RegSrc, TypeClass tcFrom, TypeClass tcTo, bool bImplicit);
	}

	public interface IRiscBackEnd13 : IRiscBackEnd12
	{
		/// <summary>A CASE jump table over [lStart, lEnd]; the host adds the case labels to it.</summary>
		IRiscJumpTable CreateJumpTable(TypeClass tc, long lStart, long lEnd);
		/// <summary>Jumps through the table to the case label of the selector's value.</summary>
		void CodeJumpTable(IRegister RegSelector, IRiscJumpTable jumpTable);
	}

	public interface IRiscBackEndDirectCall
	{
		IRegister GenerateExternalFunctionCall(ICallExpression call, ISignature signToCall, IExpression expCallTarget, params IRegister[] regsLocked);
	}

	public interface IRiscBackEndDisassembler
	{
		void DisassembleCodeBuffer(Stream stream, IBreakpointList bpTable, ICompiledPOU cpou, TextWriter tw);
	}

	public interface IRiscBackEndExceptionInfo
	{
		void CodeCall(IRegister RegAddressParam, bool bExternal, bool bGenerateExceptionInfo);
	}

	public interface ICPPCompatibleBackEnd
	{
		void InitCPPInstancePointer(int nInstancePtrOffset);
	}

	public interface IRiscBackEndMisalignedAccess
	{
		IRegister GetGlobalDataPointer(TypeClass tc, int nAddress, int iArea, out int nOffset, out bool bMisaligned);
	}

	public interface ITryCatchBackEnd
	{
		void GenerateTryProlog();
		void GenerateTryEpilog();
	}

	public interface IAtomicLoadStore64BackEnd
	{
		/// <summary>Loads the 64-bit value at the address in RegAddress in one atomic access.</summary>
		IRegister CodeAtomicLoad64(IRegister RegAddress);
		/// <summary>Stores the 64-bit value in RegValue at the address in RegAddress atomically.</summary>
		void CodeAtomicStore64(IRegister RegAddress, IRegister RegValue);
	}
}
