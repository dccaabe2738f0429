// The host's part, and no more: set a target, initialise the back end with the host stand-ins,
// compile one small routine through the back-end interface and print its code and listing.
using System;
using System.IO;
using PELTELOR.ElreVia.CodeARM;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DeviceObject;

namespace PELTELOR.ElreVia.Example
{
	public static class Program
	{
		public static void Main()
		{
			CompilerVersionMgr.CurrentVersion = new Version(3, 5, 17, 0);
			TargetSettings settings = new TargetSettings { FPUType = (int)ARM.FPUType.Double, StackAlignment = 8 };
			IRiscBackEnd13 backEnd = new ARM();
			RiscFrontEnd frontEnd = new RiscFrontEnd { BackEnd = backEnd };
			Scope scope = new Scope { [1] = new Signature { Name = "Example" } };
			CompiledPOU pou = new CompiledPOU(1);
			backEnd.Initialize(frontEnd, new CodeAdapter { CurrentPOU = pou }, scope, settings);
			ICompiledCode code = Compile(backEnd, frontEnd, pou);

			for (int i = 0; i + 4 <= code.Code.Length; i += 4)
				Console.WriteLine("{0:X4}: {1:X8}", i, BitConverter.ToUInt32(code.Code, i));
			foreach (Relocation relocation in (RelocationList)code.Relocations)
				Console.WriteLine("relocation at {0:X4}: area {1}", relocation.CodeOffset, relocation.Area);
			foreach (string message in code.Messages)
				Console.WriteLine("message: " + message);
			Console.WriteLine();
			((IRiscBackEndDisassembler)backEnd).DisassembleCodeBuffer(new MemoryStream(code.Code), code.Breakpoints, pou, Console.Out);
		}

		/// <summary>
		/// The routine: a frame with two DINT locals a and b;
		/// a := 100; b := 16#12345678; IF a &lt; b THEN (call the code at 16#1000) END_IF
		/// </summary>
		public static ICompiledCode Compile(IRiscBackEnd13 backEnd, IRiscFrontEnd2 frontEnd, ICompiledPOU pou)
		{
			DataType dint = new DataType(TypeClass.DInt, 4);
			Variable a = new Variable("a", dint, -4);
			Variable b = new Variable("b", dint, -8);

			backEnd.GeneratePOUProlog(false, 8, -1, pou);
			backEnd.FreeRegister(frontEnd.Generate(new AssignmentExpression(new VariableExpression(a), new ConstantExpression(100, TypeClass.DInt), dint)));
			backEnd.FreeRegister(frontEnd.Generate(new AssignmentExpression(new VariableExpression(b), new ConstantExpression(0x12345678, TypeClass.DInt), dint)));
			IRegister regA = frontEnd.Generate(new VariableExpression(a));
			IRegister regB = frontEnd.Generate(new VariableExpression(b));
			backEnd.CodeJump(Operator.GE, TypeClass.DInt, regA, regB, "skip");
			backEnd.FreeRegister(regA);
			backEnd.FreeRegister(regB);
			IRegister regTarget = frontEnd.Generate(new ConstantExpression(0x1000, TypeClass.Pointer));
			backEnd.CodeCall(regTarget, false);
			backEnd.FreeRegister(regTarget);
			backEnd.DefineLabel("skip");
			backEnd.GeneratePOUEpilog(false, 8);
			return backEnd.GenerateCode(pou);
		}
	}
}
