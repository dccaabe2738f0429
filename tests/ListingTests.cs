/*
 * Compiles one routine that calls an external C function and checks its disassembly in both byte
 * orders. CompileCall builds the routine that each test reads. The first test reads the
 * disassembler's raw output, and the second compares the trimmed listings that Host.Listing
 * returns for both byte orders.
 */
using System.IO;
using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using Xunit;

namespace PELTELOR.ElreVia.CodeARM.Tests
{
	public class ListingTests
	{
		private static Host CompileCall(bool bMotorola)
		{
			Host host = new Host(Host.Target(bMotorola: bMotorola, bClang: true));
			Variable x = BackEndTests.Var("x", TypeClass.Real, 4, 0);
			Signature sign = new Signature { Name = "ext", POUType = Operator.CFunction, AllInputs = new IVariable[] { x } };
			CallExpression call = new CallExpression("ext", new IAssignmentExpression[] { BackEndTests.Input(x, 0x3F800000) }, 7);
			// The body defines a label, emits the call with one REAL input, frees the returned
			// register and jumps back to the label, so the listing holds both a call and a
			// backward branch.
			host.Compile(() =>
			{
				host.BackEnd.DefineLabel("top");
				host.BackEnd.FreeRegister(host.Arm.GenerateExternalFunctionCall(call, sign, new ConstantExpression(0x4000, TypeClass.Pointer)));
				host.BackEnd.CodeJump("top");
			});
			return host;
		}

		/// <summary>
		/// Offset, breakpoint mark, word and text for each word; the breakpoint's expression above
		/// its instruction; a word that is no instruction marked.
		/// </summary>
		[Fact]
		public void ListingShowsEachWordWithItsBreakpointExpression()
		{
			Host host = CompileCall(false);
			StringWriter sw = new StringWriter();
			host.Arm.DisassembleCodeBuffer(new MemoryStream(host.Code.Code), host.Code.Breakpoints, host.Pou, sw);
			// Each line is cut at its first "\t@" to drop the address comment; the text's final
			// newline leaves the trailing empty entry expected last.
			string[] lines = sw.ToString().Split(System.Environment.NewLine).Select(line => line.Split("\t@")[0]).ToArray();

			// The vldr at 0x10 reads pc + 8 + 24 = 0x30, the pool word 3F800000, which lists as an
			// invalid instruction.
			Assert.Equal(new[]
			{
				"00000000    E92D4800:\tpush\t{fp, lr}",
				"00000004    E1A0B00D:\tmov\tfp, sp",
				"00000008    E92D0001:\tstmfd\tsp!, {r0}",
				"0000000C    ED2D0A01:\tvpush\t{s0}",
				"00000010    ED9F0A06:\tvldr\ts0, [pc, #24]",
				"00000014    E3A00901:\tmov\tr0, #16384",
				"00000018    E1A0E00F:\tmov\tlr, pc",
				"0000001C    E1A0F000:\tmov\tpc, r0",
				"ext(x := 1065353216)",
				"00000020 BP EAFFFFFA:\tb\t0x10",
				"00000024    ECBD0A01:\tvpop\t{s0}",
				"00000028    E8BD0001:\tldmfd\tsp!, {r0}",
				"0000002C    E8BD8800:\tpop\t{fp, pc}",
				"00000030    3F800000:\t",
				"INVALID INSTRUCTION!",
				"",
			}, lines);
		}

		/// <summary>A big-endian routine lists as the same instructions.</summary>
		[Fact]
		public void MotorolaListingReadsTheWordsInTargetOrder()
		{
			Host big = CompileCall(true);
			// Big-endian stores the push word E92D4800 top byte first, so byte 0 is 0xE9.
			Assert.Equal(0xE9, big.Code.Code[0]);
			Assert.Equal(CompileCall(false).Listing(), big.Listing());
		}
	}
}
