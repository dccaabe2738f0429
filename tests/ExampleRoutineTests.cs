using PELTELOR.ElreVia.Example;
using Xunit;

namespace PELTELOR.ElreVia.CodeARM.Tests
{
	public class ExampleRoutineTests
	{
		/// <summary>The example's routine, compiled as the example joins the back end.</summary>
		[Fact]
		public void ExampleRoutineGivesItsFrameLoadsStoresBranchCallAndPool()
		{
			Host host = new Host();
			host.Code = Program.Compile(host.BackEnd, host.FrontEnd, host.Pou);

			Assert.Empty(host.Code.Messages);
			Assert.Equal(new[]
			{
				"push\t{fp, lr}",           // 00 frame: saved frame pointer and return address
				"mov\tfp, sp",              // 04 frame pointer
				"ldr\tip, [pc, #80]",       // 08 stack size 8 from the pool at 60
				"sub\tsp, sp, ip",          // 0C locals
				"push\t{r0, r1}",           // 10 the registers the body uses (prolog slot)
				"mov\tr0, #100",            // 14 a constant that fits an immediate
				"str\tr0, [fp, #-4]",       // 18 a := 100
				"ldr\tr0, [pc, #64]",       // 1C 16#12345678 from the pool at 64
				"str\tr0, [fp, #-8]",       // 20 b := ...
				"ldr\tr0, [fp, #-4]",       // 24 a
				"ldr\tr1, [fp, #-8]",       // 28 b
				"cmp\tr0, r1",              // 2C
				"bge\t0x50",                // 30 to 'skip', the epilog
				"mov\tr0, #4096",           // 34 call target
				"andvs\tr0, r0, r0",        // 38 room for a breakpoint's jump (V3.5.13)
				"andvs\tr0, r0, r0",
				"andvs\tr0, r0, r0",
				"andvs\tr0, r0, r0",
				"mov\tlr, pc",              // 48 return address: 50
				"mov\tpc, r0",              // 4C call through a register
				"pop\t{r0, r1}",            // 50 skip:
				"ldr\tip, [pc, #4]",        // 54 stack size from the pool at 60
				"add\tsp, sp, ip",          // 58
				"pop\t{fp, pc}",            // 5C return
				"andeq\tr0, r0, r8",        // 60 pool: 8
				"eorsne\tr5, r4, #120, 12", // 64 pool: 16#12345678
			}, host.Listing());
			Assert.Equal(8u, host.Word(0x60));
			Assert.Equal(0x12345678u, host.Word(0x64));
		}
	}
}
