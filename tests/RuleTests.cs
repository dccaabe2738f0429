using System;
using System.Linq;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DeviceObject;
using Xunit;

namespace PELTELOR.ElreVia.CodeARM.Tests
{
	/// <summary>The rules, branches and error paths that the back end's services rest on.</summary>
	public class RuleTests
	{
		private static string[] CompileLoadsAndStores(bool bMotorola)
		{
			Host host = new Host(Host.Target(bMotorola: bMotorola));
			return host.Compile(() =>
			{
				IRiscBackEnd b = host.BackEnd;
				IRegister a = host.Constant(0x100, TypeClass.Pointer);
				IRegister r = b.AllocateRegister(TypeClass.DInt), f = b.AllocateRegister(TypeClass.Real), l = b.AllocateRegister(TypeClass.LInt);
				b.CodeLoad(TypeClass.Byte, a, null, 1, r);
				b.CodeLoad(TypeClass.SInt, a, null, -1, r);
				b.CodeLoad(TypeClass.UInt, a, null, 2, r);
				b.CodeLoad(TypeClass.Int, a, null, 254, r);
				b.CodeStore(TypeClass.Word, a, null, 300, r);
				b.CodeStore(TypeClass.DInt, a, null, 4095, r);
				b.CodeLoad(TypeClass.DInt, a, null, 4096, r);
				b.CodeStore(TypeClass.DInt, a, r, 8, r);
				b.CodeLoad(TypeClass.Real, a, null, 6, f);
				b.CodeStore(TypeClass.Byte, a, null, -4095, r);
				b.CodeStore(TypeClass.LInt, a, null, 8, l);
				foreach (IRegister reg in new[] { a, r, f, l })
					b.FreeRegister(reg);
			}).Skip(5).SkipLast(3).ToArray();
		}

		/// <summary>
		/// The form by size and sign; offsets past the halfword's 8 bits or the word's 12 bits, an
		/// index register and an FPU offset that is no multiple of 4 go through R_TEMP; an 8-byte
		/// value's low word (the primary) is first in memory, second under Motorola.
		/// </summary>
		[Fact]
		public void LoadsAndStoresTakeTheirFormFromSizeSignAndOffset()
		{
			string[] listing = CompileLoadsAndStores(false);
			Host.AssertListing(@"
				ldrb r1, [r0, #1]
				ldrsb r1, [r0, #-1]
				ldrh r1, [r0, #2]
				ldrsh r1, [r0, #254]
				mov ip, #300
				add ip, ip, r0
				strh r1, [ip]
				str r1, [r0, #4095]
				mov ip, #4096
				add ip, ip, r0
				ldr r1, [ip]
				mov ip, #8
				add ip, ip, r0
				add ip, ip, r1
				str r1, [ip]
				mov ip, #6
				add ip, ip, r0
				vldr s0, [ip]
				strb r1, [r0, #-4095]
				str r2, [r0, #8]
				str r3, [r0, #12]", listing);
			Assert.Equal(listing.SkipLast(2).Concat(new[] { "str\tr3, [r0, #12]", "str\tr2, [r0, #8]" }), CompileLoadsAndStores(true));
		}

		/// <summary>
		/// MOV or MVN where an immediate encodes, else one pool entry for equal constants; a
		/// relocated address has an entry of its own; a 64-bit constant fills both halves.
		/// </summary>
		[Fact]
		public void ConstantsLoadAsImmediatesOrFromThePool()
		{
			Host host = new Host();
			Host.AssertListing(@"
				mov r0, #255
				mov r0, #-16777216
				mvn r0, #255
				ldr r0, [pc, #20]
				ldr r0, [pc, #16]
				mov r1, #2
				mov r2, #1
				ldr r9, [pc, #8]
				pop {r0, r1, r2, lr}
				pop {fp, pc}
				eorsne r5, r4, #120, 12
				eorsne r5, r4, #120, 12", host.Compile(() =>
			{
				IRiscBackEnd b = host.BackEnd;
				IRegister r = b.AllocateRegister(TypeClass.DInt), l = b.AllocateRegister(TypeClass.LInt);
				b.CodeLoadConstant(255, TypeClass.DInt, r);
				b.CodeLoadConstant(0xFF000000, TypeClass.DInt, r);
				b.CodeLoadConstant(-256, TypeClass.DInt, r);
				b.CodeLoadConstant(0x12345678, TypeClass.DInt, r);
				b.CodeLoadConstant(0x12345678, TypeClass.DInt, r);
				b.CodeLoadConstant(0x100000002, TypeClass.LInt, l);
				b.GetGlobalDataPointer(0x12345678, 1, out int nOffset);
				b.FreeRegister(r);
				b.FreeRegister(l);
			}).Skip(3));
			Assert.Equal(new[] { new Relocation(0x38, 1, -1) }, (RelocationList)host.Code.Relocations);
		}

		/// <summary>ADD of words, ADDS/ADC of the two halves of a 64-bit pair, VADD of reals on the FPU.</summary>
		[Fact]
		public void AdditionByType()
		{
			Host host = new Host();
			Host.AssertListing(@"
				add r2, r0, r1
				adds r4, r0, r2
				adc r5, r1, r3
				vadd.f64 d2, d0, d1", host.Compile(() =>
			{
				foreach (TypeClass tc in new[] { TypeClass.DInt, TypeClass.LInt, TypeClass.LReal })
				{
					IRegister a = host.BackEnd.AllocateRegister(tc), b = host.BackEnd.AllocateRegister(tc), sum = null;
					host.BackEnd.CodeOperator(Operator.Add, tc, a, b, ref sum);
					foreach (IRegister reg in new[] { a, b, sum })
						host.BackEnd.FreeRegister(reg);
				}
			}).Skip(4).SkipLast(3));
		}

		[Fact]
		public void ConstantOutOfTheLoadsReachIsReported()
		{
			Host host = new Host();
			host.Compile(() =>
			{
				IRegister r = host.Constant(0x12345678);
				for (int i = 0; i < 1030; i++)
					host.BackEnd.CodeIncrement(r, 1);
				host.BackEnd.FreeRegister(r);
			});
			Assert.Equal(new[] { "Internal error: Unable to resolve constant references" }, host.Code.Messages);
		}

		/// <summary>By the type's size (an LREAL on the FPU needs 8), from V3.4.5.70 and V3.5.4, not between.</summary>
		[Theory]
		[InlineData(3, 5, 17, "False True True False True")]
		[InlineData(3, 5, 3, "False False False False False")]
		[InlineData(3, 4, 5, "False True True False True")]
		public void MisalignedFlagFollowsSizeAndVersion(int nMajor, int nMinor, int nServicePack, string stExpected)
		{
			Host host = new Host(null, new Version(nMajor, nMinor, nServicePack, nMinor == 4 ? 70 : 0));
			string stFlags = null;
			host.Compile(() => stFlags = string.Join(" ", new[] { (TypeClass.Byte, 0x101), (TypeClass.Int, 0x101), (TypeClass.DInt, 0x102), (TypeClass.LInt, 0x104), (TypeClass.LReal, 0x104) }.Select(item =>
			{
				host.Arm.GetGlobalDataPointer(item.Item1, item.Item2, 1, out int nOffset, out bool bMisaligned);
				return bMisaligned.ToString();
			})));
			Assert.Equal(stExpected, stFlags);
		}

		/// <summary>
		/// Only a 7-bit constant, and no 64-bit integer, string or real without FPU, gets an inline
		/// compare-and-branch; before V3.3 a NOP follows each branch.
		/// </summary>
		[Fact]
		public void InlineCompareAndBranchOnlyWhereItEncodes()
		{
			Host host = new Host(new TargetSettings { FPUType = (int)ARM.FPUType.None }, new Version(3, 2, 0, 0));
			bool[] results = null;
			Host.AssertListing(@"
				cmp r0, #127
				beq 0x1c
				andvs r0, r0, r0", host.Compile(() =>
			{
				IRegister r = host.Constant(1), l = host.BackEnd.AllocateRegister(TypeClass.LInt), f = host.BackEnd.AllocateRegister(TypeClass.Real);
				results = new[]
				{
					host.Arm.CodeJump(Operator.EQ, TypeClass.DInt, r, 127, "x"),
					host.Arm.CodeJump(Operator.EQ, TypeClass.DInt, r, 128, "x"),
					host.Arm.CodeJump(Operator.EQ, TypeClass.LInt, l, 1, "x"),
					host.BackEnd.CodeJump(Operator.EQ, TypeClass.LInt, l, l, "x"),
					host.BackEnd.CodeJump(Operator.EQ, TypeClass.String, r, r, "x"),
					host.BackEnd.CodeJump(Operator.EQ, TypeClass.Real, f, f, "x"),
				};
				host.BackEnd.DefineLabel("x");
				foreach (IRegister reg in new[] { r, l, f })
					host.BackEnd.FreeRegister(reg);
			}).Skip(4).SkipLast(2));
			Assert.Equal(new[] { true, false, false, false, false, false }, results);
		}

		/// <summary>Before V3.4.1.20 a system exit saves only the callee-saved registers, and GP.</summary>
		[Fact]
		public void OldSystemExitSavesOnlyCalleeSavedRegisters()
		{
			Host host = new Host(null, new Version(3, 4, 0, 0));
			string[] listing = host.Compile(() =>
			{
				IRegister[] regs = Enumerable.Range(1, 5).Select(n => host.Constant(n)).ToArray();
				foreach (IRegister reg in regs)
					host.BackEnd.FreeRegister(reg);
			}, 0, true);
			Assert.Equal("push\t{r4, r9}", listing[2]);
			Assert.Equal("pop\t{r4, r9}", listing[8]);
		}

		[Fact]
		public void MemoryBitAccessNeedsExclusiveLoadStore()
		{
			Host host = new Host(new TargetSettings { FPUType = (int)ARM.FPUType.Double });
			host.Compile(() =>
			{
				IRegister s = host.Constant(1), d = host.Constant(0x100, TypeClass.Pointer);
				host.Arm.CodeMemoryBitAccess(s, d, Access.SET, 1, TypeClass.DWord);
				host.BackEnd.FreeRegister(s);
				host.BackEnd.FreeRegister(d);
			});
			Assert.Equal(new[] { "Internal error: No direct memory access possible" }, host.Code.Messages);
		}

		/// <summary>Under Motorola byte order bits 0-31 of a 64-bit value lie in its second word, bits 32-63 in its first.</summary>
		[Fact]
		public void MemoryBitAccessFindsTheWordOfTheBitUnderMotorola()
		{
			Host host = new Host(Host.Target(bMotorola: true));
			string[] listing = host.Compile(() =>
			{
				IRegister s = host.Constant(1), d = host.Constant(0x100, TypeClass.Pointer), g = host.Constant(0x200, TypeClass.Pointer);
				host.Arm.CodeMemoryBitAccess(s, d, Access.SET, 3, TypeClass.LWord);
				host.Arm.CodeMemoryBitAccess(s, g, Access.GET, 33, TypeClass.LWord);
				foreach (IRegister reg in new[] { s, d, g })
					host.BackEnd.FreeRegister(reg);
			});
			Assert.Equal(new[] { "add\tr1, r1, #4", "cmp\tr0, #0", "beq\t0x38", "ldrex\tr3, [r1]", "orr\tr3, r3, #8" }, listing.Skip(6).Take(5));
			Assert.Equal(new[] { "ldr\tr2, [r2]", "and\tr2, r2, #2", "lsr\tr2, r2, #1" }, listing.Skip(14).Take(3));
		}

		/// <summary>A 64-bit result moved out of r0/r1 (r0 being in use) keeps both words, under Motorola too.</summary>
		[Fact]
		public void ExternalCallKeepsBothWordsOfA64BitResult()
		{
			Host host = new Host(Host.Target(bMotorola: true));
			Signature sign = new Signature { Name = "ext", POUType = Operator.CFunction, Outputs = new IVariable[] { BackEndTests.Var("ret", TypeClass.LInt, 8, 0) } };
			string[] listing = host.Compile(() =>
			{
				IRegister live = host.Constant(1);
				IRegister result = host.Arm.GenerateExternalFunctionCall(new CallExpression("ext", new IAssignmentExpression[0]), sign, new ConstantExpression(0x4000, TypeClass.Pointer));
				Assert.Equal((2u, 1u), (result.Num, result.PartnerReg.Num));
				host.BackEnd.FreeRegister(result);
				host.BackEnd.FreeRegister(live);
			});
			Assert.Equal(new[] { "BP mov\tr2, r1", "mov\tr1, r0", "ldmfd\tsp!, {r0}" }, listing.Skip(8).Take(3));
		}

		/// <summary>
		/// Under Clang a C++-compatible POU with REAL parameters copies the caller's stack
		/// parameters into its block; an 8-byte one is read from its 8-aligned place.
		/// </summary>
		[Fact]
		public void CPPParameterBlockReadsAligned8ByteStackParameters()
		{
			Host host = new Host(Host.Target(bClang: true));
			host.Scope[1] = new Signature
			{
				Name = "cpp", POUType = Operator.CFunction, Attributes = { CompileAttributes.ATTRIBUTE_CPPCOMPATIBLE },
				AllInputs = new IVariable[] { BackEndTests.Var("a", TypeClass.LInt, 8, 8), BackEndTests.Var("b", TypeClass.LInt, 8, 16), BackEndTests.Var("x", TypeClass.Real, 4, 24), BackEndTests.Var("c", TypeClass.DInt, 4, 28), BackEndTests.Var("d", TypeClass.LInt, 8, 32) },
				Outputs = new IVariable[] { BackEndTests.Var("ret", TypeClass.DInt, 4, -4) },
			};
			Host.AssertListing(@"
				push {r4, r5, r6, r7}
				mov r4, sp
				sub sp, sp, #32
				str r0, [sp]
				str r1, [sp, #4]
				str r2, [sp, #8]
				str r3, [sp, #12]
				vstr s0, [sp, #16]
				ldr r5, [r4, #16]
				str r5, [sp, #20]
				ldr r5, [r4, #24]
				ldr r6, [r4, #28]
				str r5, [sp, #24]
				str r6, [sp, #28]
				ldm r4, {r4, r5, r6, r7}", host.Compile(() => { }).Take(15));
		}
	}
}
