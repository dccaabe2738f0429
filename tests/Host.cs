using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DeviceObject;
using Xunit;

// The compiler version is the host's global setting, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PELTELOR.ElreVia.CodeARM.Tests
{
	/// <summary>
	/// The host's part, joined as the example joins it: the back end initialised with the
	/// stand-ins, a routine compiled through the back-end interface, its listing read back.
	/// </summary>
	internal sealed class Host
	{
		public static readonly Version Newest = new Version(3, 5, 17, 0);
		public static readonly DataType DInt = new DataType(TypeClass.DInt, 4);

		public readonly ARM Arm = new ARM();
		public readonly RiscFrontEnd FrontEnd;
		public readonly CodeAdapter Adapter;
		public readonly Scope Scope = new Scope { [1] = new Signature { Name = "POU" } };
		public readonly CompiledPOU Pou = new CompiledPOU(1);
		public ICompiledCode Code;

		public Host(TargetSettings settings = null, Version version = null)
		{
			CompilerVersionMgr.CurrentVersion = version ?? Newest;
			FrontEnd = new RiscFrontEnd { BackEnd = Arm };
			Adapter = new CodeAdapter { CurrentPOU = Pou };
			Arm.Initialize(FrontEnd, Adapter, Scope, settings ?? Target());
		}

		public IRiscBackEnd13 BackEnd => Arm;

		public static TargetSettings Target(ARM.FPUType fpu = ARM.FPUType.Double, bool bMotorola = false, bool bClang = false, int nAlignment = 8)
		{
			return new TargetSettings { FPUType = (int)fpu, MotorolaByteOrder = bMotorola, Clang = bClang, StackAlignment = nAlignment, LoadStoreRegisterExclusive = true };
		}

		/// <summary>A routine: prolog with nStack bytes of locals, the body, epilog, code.</summary>
		public string[] Compile(Action body, int nStack = 0, bool bSystem = false)
		{
			BackEnd.GeneratePOUProlog(bSystem, nStack, -1, Pou);
			body();
			BackEnd.GeneratePOUEpilog(bSystem, nStack);
			Code = BackEnd.GenerateCode(Pou);
			return Listing();
		}

		/// <summary>The body's instructions: the listing less the empty frame's prolog and epilog.</summary>
		public string[] CompileBody(Action body)
		{
			string[] listing = Compile(body);
			Assert.Equal(new[] { "push\t{fp, lr}", "mov\tfp, sp" }, listing.Take(2));
			Assert.Equal("pop\t{fp, pc}", listing.Last(line => line.StartsWith("pop")));
			return listing.Skip(2).TakeWhile(line => line != "pop\t{fp, pc}").ToArray();
		}

		/// <summary>
		/// The listing: each word's decoded text without its address comment, "BP " before a
		/// breakpoint's word; the lines of expressions and invalid words as they are.
		/// </summary>
		public string[] Listing()
		{
			StringWriter sw = new StringWriter();
			Arm.DisassembleCodeBuffer(new MemoryStream(Code.Code), Code.Breakpoints, Pou, sw);
			List<string> lines = new List<string>();
			foreach (string line in sw.ToString().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
			{
				int iText = line.IndexOf(":\t");
				string text = iText < 0 ? line : (line.Substring(9, 2) == "BP" ? "BP " : "") + line.Substring(iText + 2);
				int iComment = text.IndexOf("\t@");
				lines.Add(iComment < 0 ? text : text.Substring(0, iComment));
			}
			return lines.ToArray();
		}

		/// <summary>Compares a listing with the expected lines (one a line, tabs written as blanks).</summary>
		public static void AssertListing(string stExpected, IEnumerable<string> listing)
		{
			string[] expected = stExpected.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0).ToArray();
			Assert.Equal(expected, listing.Select(line => line.Replace('\t', ' ')).ToArray());
		}

		public uint Word(int nOffset)
		{
			uint ui = BitConverter.ToUInt32(Code.Code, nOffset);
			return Arm.MotorolaByteOrder ? (ui >> 24) | ((ui >> 8) & 0xFF00) | ((ui << 8) & 0xFF0000) | (ui << 24) : ui;
		}

		public IRegister Constant(long lValue, TypeClass tc = TypeClass.DInt)
		{
			return FrontEnd.Generate(new ConstantExpression(lValue, tc));
		}
	}
}
