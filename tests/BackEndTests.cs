/*
 * Checks the ARM code generator by emitting code through it and comparing the result with expected
 * output. Each test builds a Host from TargetSettings, runs its back-end calls inside
 * Host.Compile, and passes the returned disassembly lines to Host.AssertListing, often trimmed
 * with Skip and SkipLast. Compile wraps the calls in a POU frame whose push/pop lines show in the
 * listings. Registers taken inside a Compile lambda are freed before it returns, since a register
 * still in use ends up as an internal error message. Some tests also read back code words,
 * relocations, breakpoints or messages after compiling.
 */
using System;
using System.Linq;
using System.Text;
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.DeviceObject;
using Xunit;

namespace PELTELOR.ElreVia.CodeARM.Tests
{
	/// <summary>One test for each service that the back end offers the host, through ARM as the host joins it.</summary>
	public class BackEndTests
	{
		/// <summary>
		/// The DataType size is given apart from the class, so a test can pass an INT of two bytes
		/// and see the size the target reports for it.
		/// </summary>
		internal static Variable Var(string stName, TypeClass tc, int nSize, int nOffset)
		{
			return new Variable(stName, new DataType(tc, nSize), nOffset);
		}

		/// <summary>
		/// The constant takes the parameter's compiled type class, so an LINT parameter receives a
		/// 64-bit constant.
		/// </summary>
		internal static AssignmentExpression Input(Variable param, long lValue, int nSourcePosition = -1)
		{
			return new AssignmentExpression(new VariableExpression(param), new ConstantExpression(lValue, param.CompiledType.Class), param.Type, nSourcePosition);
		}

		[Fact]
		public void TargetQueriesAnswerFromTheTarget()
		{
			// With Clang and CDECL set, the properties below answer true and user input as a type
			// is refused; the plain host further down, with no FPU and CDECL left unset, gives the
			// opposite answers.
			TargetSettings settings = Host.Target(bClang: true);
			settings.CDECL = true;
			ARM arm = new Host(settings).Arm;

			Assert.True(arm.GetProperty(CodegeneratorProperties.CGPROP_CDECL));
			Assert.True(arm.GetProperty(CodegeneratorProperties.CGPROP_SETNEXT));
			Assert.True(arm.GetProperty(CodegeneratorProperties.CGPROP_CPPCOMPATIBLE));
			Assert.False(arm.GetProperty(CodegeneratorProperties.CPG_ALLOW_USERINPUT_AS_TYPE));
			// A two-byte INT input still takes 4 bytes, a whole word, while an LINT takes 8; LREAL
			// is laid out on 8-byte and DINT on 4-byte granularity.
			Assert.Equal(4, arm.GetExternalInputSize(0, Var("i", TypeClass.Int, 2, 0)));
			Assert.Equal(8, arm.GetExternalInputSize(0, Var("l", TypeClass.LInt, 8, 0)));
			Assert.Equal(8, arm.GetExternalInputGranularity(new DataType(TypeClass.LReal)));
			Assert.Equal(4, arm.GetExternalInputGranularity(new DataType(TypeClass.DInt)));
			Assert.True(arm.HasDirectAccess(TypeClass.DWord, Access.SET));
			Assert.True(arm.FPUSupport);
			Assert.True(arm.SupportSetNextStatement);
			Assert.Equal(9, arm.FloatingGPRegister);
			Assert.Equal(4, arm.StringConstantAlignment);
			// Numbers 10, 13 and 11 appear in the listings as sl, sp and fp.
			Assert.Equal(new uint[] { 10, 13, 11 }, new[] { arm.InstancePointer.Num, arm.StackPointer.Num, arm.FramePointer.Num });

			Host plain = new Host(new TargetSettings { FPUType = (int)ARM.FPUType.None });
			Assert.False(plain.Arm.FPUSupport);
			Assert.False(plain.Arm.GetProperty(CodegeneratorProperties.CGPROP_CDECL));
			Assert.True(plain.Arm.GetProperty(CodegeneratorProperties.CPG_ALLOW_USERINPUT_AS_TYPE));
			Assert.False(plain.Arm.HasDirectAccess(TypeClass.DWord, Access.SET));
		}

		/// <summary>
		/// A system exit saves GP beside the used registers, the FPU range is saved around the body,
		/// and the CE-stack frame keeps LR in its save register.
		/// </summary>
		[Fact]
		public void POUFrameSavesWhatTheBodyUses()
		{
			Host host = new Host(new TargetSettings { FPUType = (int)ARM.FPUType.Double, StackAlignment = 8, CEStack = true });
			Host.AssertListing(@"
				push {r8, lr}
				stmfd sp!, {fp}
				mov fp, sp
				ldr ip, [pc, #40]
				sub sp, sp, ip
				push {r0, r9}
				vpush {s0-s2}
				mov r0, #1
				vmov.f32 s2, s0
				vpop {s0-s2}
				pop {r0, r9}
				ldr ip, [pc, #8]
				add sp, sp, ip
				ldmfd sp!, {fp}
				pop {r8, pc}
				andeq r0, r0, r0, lsl r0", host.Compile(() =>
			{
				// Loading and freeing a constant marks r0 as used, so the frame saves it together
				// with r9 in push {r0, r9}.
				host.BackEnd.FreeRegister(host.Constant(1));
				IRegister s0 = host.BackEnd.AllocateRegister(TypeClass.Real);
				IRegister s1 = host.BackEnd.AllocateRegister(TypeClass.Real);
				IRegister s2 = host.BackEnd.AllocateRegister(TypeClass.Real);
				// CodeMove takes the source first: s0 to s2 gives vmov.f32 s2, s0. All three
				// singles are used, so s0-s2 is the range vpush and vpop save.
				host.BackEnd.CodeMove(s0, s2);
				foreach (IRegister reg in new[] { s0, s1, s2 })
					host.BackEnd.FreeRegister(reg);
			}, 16, true));
			// The literal at 0x3C holds the 16 passed to Compile, which sub sp, sp, ip reserves;
			// both ldr ip instructions reach it, the one at 0xC as 0xC + 8 + 40 and the one at
			// 0x2C as 0x2C + 8 + 8.
			Assert.Equal(16u, host.Word(0x3C));
			Assert.Equal(8, host.Pou.CodeGeneratorStackSize);
		}

		[Fact]
		public void POUFrameIsWrittenInMotorolaByteOrder()
		{
			Host host = new Host(Host.Target(bMotorola: true));
			host.Compile(() => host.BackEnd.FreeRegister(host.Constant(0x12345678)));

			// Under Motorola order the code bytes are big-endian: the first word, 0xE92D4800 (push
			// {fp, lr}), is stored as E9 2D 48 00.
			Assert.Equal(new byte[] { 0xE9, 0x2D, 0x48, 0x00 }, host.Code.Code.Take(4));
			// The constant goes to a literal at offset 24, which ldr r0, [pc, #4] at 0xC reaches
			// as 0xC + 8 + 4; the listing shows that literal word decoded as the instruction
			// eorsne.
			Assert.Equal(new byte[] { 0x12, 0x34, 0x56, 0x78 }, host.Code.Code.Skip(24));
			Host.AssertListing(@"
				push {fp, lr}
				mov fp, sp
				push {r0, lr}
				ldr r0, [pc, #4]
				pop {r0, lr}
				pop {fp, pc}
				eorsne r5, r4, #120, 12", host.Listing());
		}

		[Fact]
		public void TryFramesNest()
		{
			Host host = new Host();
			Host.AssertListing(@"
				push {fp, lr}
				mov fp, sp
				andvs r0, r0, r0
				push {fp, lr}
				ldr fp, [sp, #16]
				push {r9, lr}
				andvs r0, r0, r0
				mov r0, #1
				push {fp, lr}
				ldr fp, [sp, #16]
				push {r0, r9}
				andvs r0, r0, r0
				pop {r0, r9}
				pop {fp, pc}
				pop {r9, lr}
				pop {fp, pc}
				pop {fp, pc}", host.Compile(() =>
			{
				// Each prolog is closed by an epilog in reverse order. The listing expects the
				// outer try to save r9 and lr and the inner one r0 and r9, since r0 was used by
				// the constant between them; no message means the nesting was accepted.
				host.Arm.GenerateTryProlog();
				host.BackEnd.FreeRegister(host.Constant(1));
				host.Arm.GenerateTryProlog();
				host.Arm.GenerateTryEpilog();
				host.Arm.GenerateTryEpilog();
			}));
			Assert.Empty(host.Code.Messages);
		}

		/// <summary>
		/// GPRs lowest first, an FPU single, an even/odd FPU pair for LREAL, two GPRs for LINT; the
		/// reserved registers are never handed out, and a register left in use is reported.
		/// </summary>
		[Fact]
		public void RegistersAreAllocatedFreedAndChecked()
		{
			// With r0 and r2 reserved, the DINT gets r1 and the LINT the pair r3/r4, skipping r2.
			// On the FPU the REAL takes s0 and the LREAL the next even/odd pair, s2/s3, leaving s1
			// free.
			Host host = new Host(new TargetSettings { FPUType = (int)ARM.FPUType.Double, ReservedRegisters = new uint[] { 0, 2 } });
			IRiscBackEnd backEnd = host.BackEnd;
			host.Compile(() =>
			{
				IRegister r = backEnd.AllocateRegister(TypeClass.DInt);
				IRegister s = backEnd.AllocateRegister(TypeClass.Real);
				IRegister d = backEnd.AllocateRegister(TypeClass.LReal);
				IRegister l = backEnd.AllocateRegister(TypeClass.LInt);
				Assert.Equal((RegisterType.GPR, 1u), (r.Type, r.Num));
				Assert.Equal((RegisterType.FPU, 0u), (s.Type, s.Num));
				Assert.Equal((RegisterType.FPU, 2u, 3u), (d.Type, d.Num, d.PartnerReg.Num));
				Assert.Equal((RegisterType.GPR, 3u, 4u), (l.Type, l.Num, l.PartnerReg.Num));
				backEnd.FreeRegister(r);
				backEnd.FreeRegister(s);
				backEnd.FreeRegister(d);
				// The check fails while the LINT is still held and passes once it is freed; the
				// expected messages hold exactly one "Register not freed", so only the failing
				// check adds a message.
				Assert.False(backEnd.CheckRegisterManager());
				backEnd.FreeRegister(l);
				Assert.True(backEnd.CheckRegisterManager());
			});
			Assert.Equal(new[] { "Internal error: Register not freed" }, host.Code.Messages);
		}

		/// <summary>
		/// GP is loaded from a relocated literal, reused while the area matches and the offset fits,
		/// and reloaded otherwise.
		/// </summary>
		[Fact]
		public void GlobalDataPointerIsReusedOrReloaded()
		{
			Host host = new Host();
			int nOffset = 0;
			bool bMisaligned = true;
			Host.AssertListing(@"
				push {fp, lr}
				mov fp, sp
				stmfd sp!, {r0}
				vpush {s0}
				ldr r9, [pc, #28]
				ldr r0, [r9]
				str r0, [r9, #4]
				ldr r9, [pc, #20]
				ldr r9, [pc, #20]
				vldr s0, [r9, #4]
				vpop {s0}
				ldmfd sp!, {r0}
				pop {fp, pc}
				andeq r0, r0, r0, lsl #2
				andeq r2, r0, r0
				andeq r0, r0, r0, lsl r0", host.Compile(() =>
			{
				IRiscBackEnd13 backEnd = host.BackEnd;
				IRegister r = backEnd.AllocateRegister(TypeClass.DInt);
				// GetGlobalDataPointer loads GP and sets nOffset relative to the loaded address.
				// For 0x100 in area 2, r9 is loaded from the literal at 0x10 + 8 + 28 = 0x34 with
				// offset 0, and 0x104 reuses it with offset 4 (str r0, [r9, #4]).
				backEnd.CodeLoad(TypeClass.DInt, backEnd.GetGlobalDataPointer(0x100, 2, out nOffset), null, nOffset, r);
				backEnd.CodeStore(TypeClass.DInt, backEnd.GetGlobalDataPointer(0x104, 2, out nOffset), null, nOffset, r);
				// 0x2000 in area 2 reloads r9 from 0x38 and 0x10 in area 3 reloads it from 0x3C;
				// the REAL at 0x14 then reuses the area-3 load with offset 4, giving vldr s0, [r9,
				// #4].
				backEnd.GetGlobalDataPointer(0x2000, 2, out nOffset);
				backEnd.GetGlobalDataPointer(0x10, 3, out nOffset);
				IRegister f = backEnd.AllocateRegister(TypeClass.Real);
				IRegister gp = host.Arm.GetGlobalDataPointer(TypeClass.Real, 0x14, 3, out nOffset, out bMisaligned);
				backEnd.CodeLoad(TypeClass.Real, gp, null, nOffset, f);
				backEnd.FreeRegister(r);
				backEnd.FreeRegister(f);
			}));
			Assert.False(bMisaligned);
			// Each GP literal gets a relocation with its code position and data area: 0x34 and
			// 0x38 for area 2, and 0x3C for area 3.
			Assert.Equal(new[] { new Relocation(0x34, 2, -1), new Relocation(0x38, 2, -1), new Relocation(0x3C, 3, -1) }, (RelocationList)host.Code.Relocations);
		}

		[Fact]
		public void JumpsReachTheirLabelsBackwardsAndForwards()
		{
			Host host = new Host();
			Host.AssertListing(@"
				push {fp, lr}
				mov fp, sp
				push {r0, lr}
				mov r0, #1
				cmp r0, #0
				beq 0x34
				cmp r0, r0
				bgt 0xc
				cmp r0, #5
				bcc 0xc
				cmp r0, #0
				bne 0x34
				b 0xc
				pop {r0, lr}
				pop {fp, pc}", host.Compile(() =>
			{
				// "top" is defined before the constant, so it lands on mov r0, #1 at 0xC; "end" is
				// used before it is defined, and the forward branches are patched to 0x34.
				host.BackEnd.DefineLabel("top");
				IRegister r = host.Constant(1);
				// With true the jump is taken when the register is 0 (cmp then beq); with false it
				// is taken when the register is not 0 (bne).
				host.BackEnd.CodeJump(r, "end", true);
				// The signed DINT compare gives bgt and the unsigned UDINT less-than gives bcc,
				// which branches on carry clear; the Arm overload compares with the constant 5
				// directly.
				host.BackEnd.CodeJump(Operator.GT, TypeClass.DInt, r, r, "top");
				host.Arm.CodeJump(Operator.LT, TypeClass.UDInt, r, 5, "top");
				host.BackEnd.CodeJump(r, "end", false);
				host.BackEnd.CodeJump("top");
				host.BackEnd.DefineLabel("end");
				host.BackEnd.FreeRegister(r);
			}));
		}

		/// <summary>
		/// An internal call keeps the live caller-saved registers around it (PrepareCall /
		/// FinishCall); an external one with exception info saves R_PRM0, passes SP in it and
		/// brackets the call with FP and the stack marker.
		/// </summary>
		[Fact]
		public void CallsSaveAndRestoreAroundTheCall()
		{
			Host host = new Host();
			// Where drops empty listing lines before the comparison.
			Host.AssertListing(@"
				push {fp, lr}
				mov fp, sp
				push {r0, r1, r2, lr}
				mov r0, #7
				mov r1, #8192
				push {r0, r1}
				andvs r0, r0, r0
				andvs r0, r0, r0
				andvs r0, r0, r0
				andvs r0, r0, r0
				mov lr, pc
				mov pc, r1
				pop {r0, r1}
				mov r2, r0
				mov r0, sp
				push {r1, r2}
				push {fp}
				ldr r9, [pc, #56]
				push {r9}
				mov r9, #0
				andvs r0, r0, r0
				andvs r0, r0, r0
				andvs r0, r0, r0
				andvs r0, r0, r0
				mov lr, pc
				mov pc, r1
				str fp, [sp]
				pop {r9}
				pop {fp}
				pop {r1, r2}
				mov r0, r2
				pop {r0, r1, r2, lr}
				pop {fp, pc}
				INVALID INSTRUCTION!", host.Compile(() =>
			{
				IRegister live = host.Constant(7);
				IRegister target = host.Constant(0x2000, TypeClass.Pointer);
				// PrepareCall pushes the live r0 and r1 and FinishCall pops them around the call
				// through r1. There mov lr, pc sets lr to the instruction after mov pc, r1, which
				// is the return address.
				object o = host.Arm.PrepareCall(false);
				host.BackEnd.CodeCall(target, false);
				host.Arm.FinishCall(false, o);
				// The call with exception info copies r0 to r2, passes sp in r0, saves r1/r2, fp
				// and r9, and loads r9 from the literal at 0x44 + 8 + 56 = 0x84. After the call it
				// stores fp to the stack and restores in reverse order, taking r0 back from r2.
				host.Arm.CodeCall(target, true, true);
				host.BackEnd.FreeRegister(target);
				host.BackEnd.FreeRegister(live);
			}).Where(line => line.Length > 0));
			// That literal at 0x84 is the 32-bit stack marker pushed before the call.
			Assert.Equal(CodegeneratorConstants.STACKMARKER32, host.Word(0x84));
		}

		/// <summary>
		/// Parameters in r0-r3 (an LINT in r2/r3), the rest on the stack, the call, the breakpoint
		/// after it, the result in r0.
		/// </summary>
		[Fact]
		public void ExternalCallPassesParametersInRegistersAndOnTheStack()
		{
			Host host = new Host();
			IRegister result = null;
			Variable[] inputs = { Var("a", TypeClass.DInt, 4, 0), Var("b", TypeClass.DInt, 4, 4), Var("c", TypeClass.LInt, 8, 8), Var("d", TypeClass.DInt, 4, 16), Var("e", TypeClass.DInt, 4, 20) };
			Signature sign = new Signature { Name = "ext", POUType = Operator.CFunction, Outputs = new IVariable[] { Var("ret", TypeClass.DInt, 4, 0) }, AllInputs = inputs };
			// The inputs get the values 1 to 5 in declaration order; the LINT c gets 3, so its
			// high word is 0 (mov r5, #0).
			CallExpression call = new CallExpression("ext", inputs.Select((v, i) => (IAssignmentExpression)Input(v, i + 1)).ToArray());
			Host.AssertListing(@"
				push {fp, lr}
				mov fp, sp
				push {r0, r1, r2, r3, r4, r5}
				sub sp, sp, #8
				mov r0, #1
				mov r1, #2
				mov r4, #3
				mov r5, #0
				mov r2, r4
				mov r3, r5
				mov r4, #4
				str r4, [sp]
				mov r4, #5
				str r4, [sp, #4]
				mov r4, #16384
				mov lr, pc
				mov pc, r4
				BP add sp, sp, #8
				pop {r0, r1, r2, r3, r4, r5}
				pop {fp, pc}", host.Compile(() =>
			{
				// The listing expects a and b in r0 and r1, and c built in r4/r5 and moved to the
				// pair r2/r3. d and e are stored at [sp] and [sp, #4] in the 8 bytes reserved by
				// sub sp, and the target 0x4000 (16384) is called through r4.
				result = host.Arm.GenerateExternalFunctionCall(call, sign, new ConstantExpression(0x4000, TypeClass.Pointer));
				host.BackEnd.FreeRegister(result);
			}));
			Assert.Equal((RegisterType.GPR, 0u), (result.Type, result.Num));
			Breakpoint bp = Assert.Single((BreakpointList)host.Code.Breakpoints);
			// The breakpoint sits on add sp at 0x44, right after mov pc, r4 at 0x40, and its one
			// successor is the pop at 0x48.
			Assert.Equal(0x44, bp.CodePosition);
			Assert.Equal(new[] { 0x48 }, bp.Successors);
		}

		/// <summary>Without Clang an LINT that starts in r3 passes its low word there, its high word at [sp].</summary>
		[Fact]
		public void ExternalCallSplitsALongParameterBetweenR3AndTheStack()
		{
			Host host = new Host();
			Variable[] inputs = { Var("a", TypeClass.DInt, 4, 0), Var("b", TypeClass.DInt, 4, 4), Var("c", TypeClass.DInt, 4, 8), Var("d", TypeClass.LInt, 8, 12) };
			Signature sign = new Signature { Name = "h", POUType = Operator.CFunction, Outputs = new IVariable[] { Var("ret", TypeClass.DInt, 4, 0) }, AllInputs = inputs };
			// The value 0x0000000500000004 has low word 4, which goes to r3, and high word 5,
			// which is stored at [sp]; the same 8 bytes are reserved as for two stack words.
			CallExpression call = new CallExpression("h", new IAssignmentExpression[] { Input(inputs[0], 1), Input(inputs[1], 2), Input(inputs[2], 3), Input(inputs[3], 0x0000000500000004) });
			Host.AssertListing(@"
				push {fp, lr}
				mov fp, sp
				push {r0, r1, r2, r3, r4, r5}
				sub sp, sp, #8
				mov r0, #1
				mov r1, #2
				mov r2, #3
				mov r4, #4
				mov r5, #5
				mov r3, r4
				str r5, [sp]
				mov r4, #16384
				mov lr, pc
				mov pc, r4
				BP add sp, sp, #8
				pop {r0, r1, r2, r3, r4, r5}
				pop {fp, pc}", host.Compile(() => host.BackEnd.FreeRegister(host.Arm.GenerateExternalFunctionCall(call, sign, new ConstantExpression(0x4000, TypeClass.Pointer)))));
			Assert.Empty(host.Code.Messages);
		}

		/// <summary>Under Clang with a double FPU, REAL and LREAL pass in s0 and d1, the result in d0.</summary>
		[Fact]
		public void ExternalCallPassesRealsInFPURegistersUnderClang()
		{
			Host host = new Host(Host.Target(bClang: true));
			IRegister result;
			Variable[] inputs = { Var("x", TypeClass.Real, 4, 0), Var("y", TypeClass.LReal, 8, 8), Var("i", TypeClass.DInt, 4, 16) };
			Signature sign = new Signature { Name = "ext", POUType = Operator.CFunction, Outputs = new IVariable[] { Var("ret", TypeClass.LReal, 8, 0) }, AllInputs = inputs };
			CallExpression call = new CallExpression("ext", new IAssignmentExpression[] { Input(inputs[0], 0x3F800000), Input(inputs[1], 0x4000000000000000), Input(inputs[2], 7) });
			// y is loaded into d2 and moved into d1, while the DINT still goes to r0, so the FPU
			// arguments take no core registers.
			Host.AssertListing(@"
				push {fp, lr}
				mov fp, sp
				push {r0, r1}
				vpush {s0-s5}
				vldr s0, [pc, #32]
				vldr d2, [pc, #32]
				vmov.f64 d1, d2
				mov r0, #7
				mov r1, #16384
				mov lr, pc
				mov pc, r1
				BP vpop {s0-s5}
				pop {r0, r1}
				pop {fp, pc}
				INVALID INSTRUCTION!
				andeq r0, r0, r0
				andmi r0, r0, r0", host.Compile(() =>
			{
				result = host.Arm.GenerateExternalFunctionCall(call, sign, new ConstantExpression(0x4000, TypeClass.Pointer));
				// The LREAL result is d0, seen as the single pair s0/s1.
				Assert.Equal((RegisterType.FPU, 0u, 1u), (result.Type, result.Num, result.PartnerReg.Num));
				host.BackEnd.FreeRegister(result);
			}).Where(line => line.Length > 0));
			// vldr s0 at 0x10 reads 0x10 + 8 + 32 = 0x38 and vldr d2 at 0x14 reads 0x3C, so the
			// LREAL's low word 0 is at 0x3C and its high word at 0x40.
			Assert.Equal(new uint[] { 0x3F800000, 0, 0x40000000 }, new[] { host.Word(0x38), host.Word(0x3C), host.Word(0x40) });
		}

		/// <summary>
		/// A C++-compatible POU saves its parameter registers before the frame, returns its output
		/// in r0 and frees that room after the frame; InitCPPInstancePointer makes IP absolute.
		/// </summary>
		[Fact]
		public void CPPCompatibleFrameAndInstancePointer()
		{
			Host host = new Host(Host.Target(nAlignment: 4));
			// The signature in scope slot 1 is the POU being compiled. push {r0, r1} saves its
			// DINT inputs at 8 and 12 above the frame, ldr r0, [fp, #-4] loads the output at -4 as
			// the result, and add sp, sp, #8 then drops the saved inputs.
			host.Scope[1] = new Signature
			{
				Name = "cpp", POUType = Operator.CFunction, Attributes = { CompileAttributes.ATTRIBUTE_CPPCOMPATIBLE },
				AllInputs = new IVariable[] { Var("a", TypeClass.DInt, 4, 8), Var("b", TypeClass.DInt, 4, 12) },
				Outputs = new IVariable[] { Var("ret", TypeClass.DInt, 4, -4) },
			};
			// InitCPPInstancePointer(-8) loads the word at sl, then the word 4 bytes before the
			// address it holds; it adds that to sl and stores sl at fp - 8, with r0 saved around
			// it. Both ldr ip instructions reach the frame size 8 at 0x44 (0xC + 8 + 48 and 0x30 +
			// 8 + 12).
			Host.AssertListing(@"
				push {r0, r1}
				push {fp, lr}
				mov fp, sp
				ldr ip, [pc, #48]
				sub sp, sp, ip
				stmfd sp!, {r0}
				ldr r0, [sl]
				ldr r0, [r0, #-4]
				add sl, sl, r0
				str sl, [fp, #-8]
				ldmfd sp!, {r0}
				ldr r0, [fp, #-4]
				ldr ip, [pc, #12]
				add sp, sp, ip
				pop {fp, lr}
				add sp, sp, #8
				mov pc, lr
				andeq r0, r0, r8", host.Compile(() => host.Arm.InitCPPInstancePointer(-8), 8));
		}

		[Fact]
		public void MovesIncrementsAndExtensions()
		{
			Host host = new Host();
			Host.AssertListing(@"
				push {fp, lr}
				mov fp, sp
				push {r0, r1, r2, r3, r4, lr}
				vpush {s0-s5}
				vmov.f64 d1, d0
				vmov.f32 s5, s4
				mov r2, r0
				mov r3, r1
				mvn r4, #2
				add r4, r4, #200
				lsl r4, r4, #24
				asr r4, r4, #24
				lsl r4, r4, #16
				lsr r4, r4, #16
				vpop {s0-s5}
				pop {r0, r1, r2, r3, r4, lr}
				pop {fp, pc}", host.Compile(() =>
			{
				IRiscBackEnd13 backEnd = host.BackEnd;
				IRegister d0 = backEnd.AllocateRegister(TypeClass.LReal), d1 = backEnd.AllocateRegister(TypeClass.LReal);
				IRegister s4 = backEnd.AllocateRegister(TypeClass.Real), s5 = backEnd.AllocateRegister(TypeClass.Real);
				IRegister l0 = backEnd.AllocateRegister(TypeClass.LInt), l1 = backEnd.AllocateRegister(TypeClass.LInt);
				// The LREALs are s0/s1 and s2/s3, so moving d0 to d1 gives vmov.f64 d1, d0; the
				// LINT pairs are r0/r1 and r2/r3 and are moved word by word.
				backEnd.CodeMove(d0, d1);
				backEnd.CodeMove(s4, s5);
				backEnd.CodeMove(l0, l1);
				// -3 is loaded as mvn r4, #2, since ~2 = -3; adding 200 then gives 197 (0xC5).
				IRegister i = host.Constant(-3, TypeClass.SInt);
				backEnd.CodeIncrement(i, 200);
				// Sign-extending from SINT shifts left 24 and arithmetically right 24, so 197
				// becomes -59; extending as WORD shifts left and logically right 16, which keeps
				// the low 16 bits.
				backEnd.CodeExtendRegister(TypeClass.SInt, i);
				backEnd.CodeExtendRegister(TypeClass.Word, i);
				foreach (IRegister reg in new[] { d0, d1, s4, s5, l0, l1, i })
					backEnd.FreeRegister(reg);
			}));
		}

		[Fact]
		public void RegisterBitAccess()
		{
			Host host = new Host();
			// Skip(3) drops the three frame prolog lines, so the first shown instruction is at 0xC
			// and the branch targets count from there.
			Host.AssertListing(@"
				mov r0, #1
				mov r1, #256
				and r0, r1, #256
				lsr r0, r0, #8
				cmp r0, #0
				beq 0x28
				orr r1, r1, #8
				cmp r0, #0
				beq 0x34
				bic r1, r1, #8
				cmp r0, #0
				beq 0x44
				orr r1, r1, #-2147483648
				b 0x48
				bic r1, r1, #-2147483648", host.Compile(() =>
			{
				IRegister s = host.Constant(1), d = host.Constant(0x100);
				// The first register is the bit value and the second the word: GET of bit 8 of
				// 0x100 masks with 256 and shifts right 8, giving 1 in r0.
				host.BackEnd.CodeRegisterBitAccess(d, s, Access.GET, 8);
				// SET and RESET are skipped with beq when the value is 0; otherwise they use orr
				// or bic with 1 << 3 = 8.
				host.BackEnd.CodeRegisterBitAccess(s, d, Access.SET, 3);
				host.BackEnd.CodeRegisterBitAccess(s, d, Access.RESET, 3);
				// For TOGGLE the listing expects bit 31 to be set with orr when the value is
				// nonzero and cleared with bic otherwise, with b 0x48 skipping the bic.
				host.BackEnd.CodeRegisterBitAccess(s, d, Access.TOGGLE, 31);
				host.BackEnd.FreeRegister(s);
				host.BackEnd.FreeRegister(d);
			}).Skip(3).Take(15));
		}

		/// <summary>
		/// SET in an exclusive load/store retry loop, TOGGLE of bit 40 in the upper word, GET of a
		/// WORD's bit from the loaded value.
		/// </summary>
		[Fact]
		public void MemoryBitAccess()
		{
			Host host = new Host();
			Host.AssertListing(@"
				mov r0, #1
				mov r1, #256
				cmp r0, #0
				beq 0x30
				ldrex r2, [r1]
				orr r2, r2, #32
				strex r3, r2, [r1]
				cmp r3, #0
				bne 0x1c
				add r1, r1, #4
				ldrex r2, [r1]
				cmp r0, #0
				orrne r2, r2, #256
				biceq r2, r2, #256
				strex r3, r2, [r1]
				cmp r3, #0
				bne 0x34
				mov r2, #512
				ldrh r2, [r2]
				and r2, r2, #512
				lsr r2, r2, #9", host.Compile(() =>
			{
				IRegister s = host.Constant(1), d = host.Constant(0x100, TypeClass.Pointer);
				// SET of bit 5 (mask 32) is skipped when the value is 0; otherwise ldrex/orr/strex
				// repeats from 0x1C for as long as strex reports a nonzero status.
				host.Arm.CodeMemoryBitAccess(s, d, Access.SET, 5, TypeClass.DWord);
				// Bit 40 of an LWORD is bit 8 (256) of the second word, so add r1, r1, #4 advances
				// d itself. The value then picks orrne or biceq inside one retry loop from 0x34.
				host.Arm.CodeMemoryBitAccess(s, d, Access.TOGGLE, 40, TypeClass.LWord);
				IRegister g = host.Constant(0x200, TypeClass.Pointer);
				// GET on a WORD loads a halfword with ldrh and extracts bit 9 with mask 512 and a
				// shift of 9.
				host.Arm.CodeMemoryBitAccess(s, g, Access.GET, 9, TypeClass.Word);
				foreach (IRegister reg in new[] { s, d, g })
					host.BackEnd.FreeRegister(reg);
			}).Skip(3).Take(21));
		}

		/// <summary>
		/// A string constant jumped over with BL (LR then points at it), then copied with its
		/// terminator, and four bytes copied, through the front end.
		/// </summary>
		[Fact]
		public void StringsAndMemoryAreCopied()
		{
			Host host = new Host();
			// SkipLast(2) drops the frame epilog and Where drops empty lines.
			Host.AssertListing(@"
				mov r1, lr
				bl 0x1c
				INVALID INSTRUCTION!
				andeq r0, r0, r5, rrx
				mov r0, lr
				mov lr, r1
				mov r1, #768
				mov r2, #10
				ldrb r3, [r0]
				strb r3, [r1]
				cmp r3, #0
				beq 0x58
				add r0, r0, #1
				add r1, r1, #1
				sub r2, r2, #1
				cmp r2, #0
				bne 0x2c
				mov r3, #0
				strb r3, [r1]
				mov r2, #4
				ldrb r3, [r0]
				strb r3, [r1]
				add r0, r0, #1
				add r1, r1, #1
				sub r2, r2, #1
				cmp r2, #0
				bne 0x5c", host.Compile(() =>
			{
				IRegister d = host.BackEnd.AllocateRegister(TypeClass.Pointer);
				// The string is placed right after bl 0x1c at 0x10, so lr points at 0x14; r1 keeps
				// the old lr across it and r0 receives the address. The six bytes are padded with
				// zeros to 8.
				host.Arm.CodeLoadStringByteArray("abcde", Encoding.ASCII.GetBytes("abcde\0"), TypeClass.String, d);
				IRegister s = host.Constant(0x300, TypeClass.Pointer);
				// The copy goes from d to s (0x300) byte by byte and stops after the terminator
				// (beq 0x58). After 10 bytes it stops too, and then stores a 0 at the next byte.
				host.BackEnd.CodeStringCopy(d, s, 10, TypeClass.String);
				// CodeMemcopy copies exactly 4 bytes with no terminator test, counting r2 down
				// from 4.
				host.BackEnd.CodeMemcopy(d, s, 4);
				host.BackEnd.FreeRegister(s);
				host.BackEnd.FreeRegister(d);
			}).Skip(3).SkipLast(2).Where(line => line.Length > 0));
			Assert.Equal("abcde\0\0\0", Encoding.ASCII.GetString(host.Code.Code, 0x14, 8));
		}
	}
}
