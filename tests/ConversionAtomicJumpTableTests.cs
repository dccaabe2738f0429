using System;
using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using Xunit;

namespace PELTELOR.ElreVia.CodeARM.Tests
{
	/// <summary>Type conversion, 64-bit atomic access and CASE jump tables, through ARM.</summary>
	public class ConversionAtomicJumpTableTests
	{
		[Fact]
		public void ConversionRunsOnTheFPU()
		{
			Host host = new Host();
			Host.AssertListing(@"
				mvn r0, #4
				vmov.32 d0[0], r0
				vcvt.f64.s32 d0, s0
				vcvt.f32.f64 s0, d0
				vcvt.f64.f32 d0, s0
				vcvtr.u32.f64 s0, d0
				vmov.32 r0, d0[0]
				vmov.32 d0[0], r0
				vcvt.f32.u32 s0, s0
				vcmp.f32 s0, #0.0
				vmrs APSR_nzcv, fpscr
				mov r0, #0
				movne r0, #1", host.Compile(() =>
			{
				IRegister reg = host.Arm.CodeConvert(host.Constant(-5), TypeClass.DInt, TypeClass.LReal, false);
				reg = host.Arm.CodeConvert(reg, TypeClass.LReal, TypeClass.Real, false);
				reg = host.Arm.CodeConvert(reg, TypeClass.Real, TypeClass.LReal, false);
				reg = host.Arm.CodeConvert(reg, TypeClass.LReal, TypeClass.UDInt, false);
				reg = host.Arm.CodeConvert(reg, TypeClass.UDInt, TypeClass.Real, false);
				reg = host.Arm.CodeConvert(reg, TypeClass.Real, TypeClass.Bool, false);
				Assert.Equal((RegisterType.GPR, 0u), (reg.Type, reg.Num));
				host.BackEnd.FreeRegister(reg);
			}).Skip(4).SkipLast(3));
			Assert.Empty(host.Code.Messages);
		}

		/// <summary>
		/// Signed conversions set bit 7 (int to float) or use the signed opcode (float to int);
		/// before V3.5.7 REAL to BOOL truncates and normalises to 0/1; LINT needs a library call.
		/// </summary>
		[Fact]
		public void ConversionBranches()
		{
			Host host = new Host(null, new Version(3, 5, 6, 0));
			Host.AssertListing(@"
				vcvtr.s32.f32 s0, s0
				vmov.32 r0, d0[0]
				vmov.32 d0[0], r0
				vcvt.f32.s32 s0, s0
				vcvtr.u32.f32 s0, s0
				vmov.32 r0, d0[0]
				movs r0, r0
				movne r0, #1", host.Compile(() =>
			{
				IRegister reg = host.Arm.CodeConvert(host.BackEnd.AllocateRegister(TypeClass.Real), TypeClass.Real, TypeClass.DInt, false);
				reg = host.Arm.CodeConvert(reg, TypeClass.Int, TypeClass.Real, false);
				reg = host.Arm.CodeConvert(reg, TypeClass.Real, TypeClass.Bool, false);
				host.BackEnd.FreeRegister(reg);
				host.BackEnd.FreeRegister(host.Arm.CodeConvert(host.BackEnd.AllocateRegister(TypeClass.Real), TypeClass.Real, TypeClass.LInt, false));
			}).Skip(4).Take(8));
			Assert.Equal(new[] { "Internal error: Needs external function call", "Internal error: Unsupported conversion" }, host.Code.Messages);
		}

		/// <summary>
		/// LDREXD into an even/odd pair; the store copies the value into such a pair and retries
		/// LDREXD/STREXD until the status is 0.
		/// </summary>
		[Fact]
		public void AtomicLoadAndStoreOf64Bits()
		{
			Host host = new Host();
			Host.AssertListing(@"
				mov r0, #1280
				ldrexd r4, [r0]
				mov r6, r4
				mov r7, r5
				ldrexd r2, [r0]
				strexd r1, r6, [r0]
				cmp r1, #0
				bne 0x1c", host.Compile(() =>
			{
				IRegister address = host.Constant(0x500, TypeClass.Pointer);
				IRegister value = host.Arm.CodeAtomicLoad64(address);
				Assert.Equal((4u, 5u), (value.Num, value.PartnerReg.Num));
				host.Arm.CodeAtomicStore64(address, value);
				host.BackEnd.FreeRegister(value);
				host.BackEnd.FreeRegister(address);
			}).Skip(3).SkipLast(2));
		}

		/// <summary>Under Motorola byte order the low word, which the primary holds, is in the odd register.</summary>
		[Fact]
		public void AtomicPairKeepsTheLowWordInThePrimaryUnderMotorola()
		{
			Host host = new Host(Host.Target(bMotorola: true));
			host.Compile(() =>
			{
				IRegister address = host.Constant(0x500, TypeClass.Pointer);
				IRegister value = host.Arm.CodeAtomicLoad64(address);
				Assert.Equal((5u, 4u), (value.Num, value.PartnerReg.Num));
				Assert.Null(value.PartnerReg.PartnerReg);
				host.BackEnd.FreeRegister(value);
				host.BackEnd.FreeRegister(address);
			});
			Assert.Contains("ldrexd\tr4, [r0]", host.Listing());
		}

		/// <summary>
		/// The dispatch adds the entry of (selector - start) to the table start; each entry reaches
		/// its case label, a label that fills several slots in each of them.
		/// </summary>
		[Fact]
		public void JumpTableDispatchesToEachCaseLabel()
		{
			Host host = new Host();
			Host.AssertListing(@"
				mov r0, #3
				sub r1, r0, #2
				add ip, pc, #4
				ldr r1, [ip, r1, lsl #2]
				add pc, ip, r1", host.Compile(() =>
			{
				IRegister selector = host.Constant(3);
				IRiscJumpTable table = host.Arm.CreateJumpTable(TypeClass.DInt, 2, 5);
				table.AddLabel("c2", 2);
				table.AddLabel("c3", 3);
				table.AddLabel("else", 4);
				table.AddLabel("c2", 5);
				host.Arm.CodeJumpTable(selector, table);
				host.BackEnd.DefineLabel("c2");
				host.BackEnd.CodeJump("end");
				host.BackEnd.DefineLabel("c3");
				host.BackEnd.CodeJump("end");
				host.BackEnd.DefineLabel("else");
				host.BackEnd.DefineLabel("end");
				host.BackEnd.FreeRegister(selector);
			}).Skip(3).Take(5));
			// table at 0x20: c2 at 0x30, c3 at 0x34, else at 0x38, c2 again
			Assert.Equal(new uint[] { 0x10, 0x14, 0x18, 0x10 }, Enumerable.Range(0, 4).Select(i => host.Word(0x20 + 4 * i)));
			Assert.Empty(host.Code.Messages);
		}

		/// <summary>The selector minus the table's start: 0, and a start that no immediate encodes (through R_TEMP).</summary>
		[Fact]
		public void JumpTableRangeEnds()
		{
			Host host = new Host();
			string[] listing = host.Compile(() =>
			{
				IRegister selector = host.Constant(0);
				foreach (long lStart in new long[] { 0, 257 })
				{
					IRiscJumpTable table = host.Arm.CreateJumpTable(TypeClass.DInt, lStart, lStart + 1);
					table.AddLabel("first" + lStart, lStart);
					table.AddLabel("last" + lStart, lStart + 1);
					host.Arm.CodeJumpTable(selector, table);
					host.BackEnd.DefineLabel("first" + lStart);
					host.BackEnd.CodeIncrement(selector, 1);
					host.BackEnd.DefineLabel("last" + lStart);
				}
				host.BackEnd.FreeRegister(selector);
			});
			Host.AssertListing(@"
				mov r0, #0
				add r1, r0, #0
				add ip, pc, #4
				ldr r1, [ip, r1, lsl #2]
				add pc, ip, r1
				andeq r0, r0, r8
				andeq r0, r0, ip
				add r0, r0, #1
				mvn ip, #256
				add r1, r0, ip
				add ip, pc, #4
				ldr r1, [ip, r1, lsl #2]
				add pc, ip, r1
				andeq r0, r0, r8
				andeq r0, r0, ip
				add r0, r0, #1", listing.Skip(3).SkipLast(2));
		}
	}
}
