using System.Text;
using Xunit;

namespace PELTELOR.ElreVia.CodeARM.Tests
{
  public class ARMDisassemblerTests
  {
    private static string Disassemble(uint uiInstruction, uint uiAddress)
    {
      StringBuilder sb = new StringBuilder();
      Assert.True(ARMDisassembler.DisassembleInstruction(uiInstruction, uiAddress, sb));
      return sb.ToString();
    }

    /// <summary>
    /// Rotated immediates (non-canonical rotations as "#imm8, rot"), shifts (MOV with a shift is the
    /// shift itself, lsr #0 is lsr #32, ror #0 is rrx), S and condition suffixes.
    /// </summary>
    [Theory]
    [InlineData(0x60000000u, 0u, "andvs\tr0, r0, r0")]
    [InlineData(0xE3A00B01u, 0u, "mov\tr0, #1024\t@ 0x400")]
    [InlineData(0xE3A004FFu, 0u, "mov\tr0, #-16777216\t@ 0xff000000")]
    [InlineData(0xE3A00F01u, 0u, "mov\tr0, #1, 30")]
    [InlineData(0xE1A001A0u, 0u, "lsr\tr0, r0, #3")]
    [InlineData(0xE1A00020u, 0u, "lsr\tr0, r0, #32")]
    [InlineData(0x01B00060u, 0u, "rrxseq\tr0, r0")]
    [InlineData(0xE0900132u, 0u, "adds\tr0, r0, r2, lsr r1")]
    [InlineData(0xE0800061u, 0u, "add\tr0, r0, r1, rrx")]
    [InlineData(0xE3500000u, 0u, "cmp\tr0, #0")]
    [InlineData(0xE1A00000u, 0u, "nop")]
    public void DataProcessing(uint uiInstruction, uint uiAddress, string stExpected)
    {
      Assert.Equal(stExpected, Disassemble(uiInstruction, uiAddress));
    }

    /// <summary>
    /// Offsets (negative, shifted register), pre/post-indexing, writeback, pc-relative targets,
    /// the halfword/signed/doubleword forms and the single-register push.
    /// </summary>
    [Theory]
    [InlineData(0xE51B0008u, 0u, "ldr\tr0, [fp, #-8]")]
    [InlineData(0xE59F000Cu, 0x100u, "ldr\tr0, [pc, #12]\t@ 0x114")]
    [InlineData(0xE5300004u, 0u, "ldr\tr0, [r0, #-4]!")]
    [InlineData(0xE4900004u, 0u, "ldr\tr0, [r0], #4")]
    [InlineData(0xE7100101u, 0u, "ldr\tr0, [r0, -r1, lsl #2]")]
    [InlineData(0xE5D01001u, 0u, "ldrb\tr1, [r0, #1]")]
    [InlineData(0xE1F000B4u, 0u, "ldrh\tr0, [r0, #4]!")]
    [InlineData(0xE1D000D1u, 0u, "ldrsb\tr0, [r0, #1]")]
    [InlineData(0xE19000F1u, 0u, "ldrsh\tr0, [r0, r1]")]
    [InlineData(0xE1CD20F8u, 0u, "strd\tr2, [sp, #8]")]
    [InlineData(0xE52DB004u, 0u, "push\t{fp}")]
    public void LoadStore(uint uiInstruction, uint uiAddress, string stExpected)
    {
      Assert.Equal(stExpected, Disassemble(uiInstruction, uiAddress));
    }

    /// <summary>
    /// push/pop for stmdb/ldmia sp! (stmfd with a single register, as objdump), the other modes,
    /// writeback and ^.
    /// </summary>
    [Theory]
    [InlineData(0xE92D4800u, 0u, "push\t{fp, lr}")]
    [InlineData(0xE8BD8800u, 0u, "pop\t{fp, pc}")]
    [InlineData(0x092D4800u, 0u, "pusheq\t{fp, lr}")]
    [InlineData(0xE92D0001u, 0u, "stmfd\tsp!, {r0}")]
    [InlineData(0xE8900006u, 0u, "ldm\tr0, {r1, r2}")]
    [InlineData(0xE9900006u, 0u, "ldmib\tr0, {r1, r2}")]
    [InlineData(0xE8A00006u, 0u, "stmia\tr0!, {r1, r2}")]
    [InlineData(0xE8F08006u, 0u, "ldm\tr0!, {r1, r2, pc}^")]
    public void LoadStoreMultiple(uint uiInstruction, uint uiAddress, string stExpected)
    {
      Assert.Equal(stExpected, Disassemble(uiInstruction, uiAddress));
    }

    /// <summary>
    /// Target = address + 8 + (signed imm24 << 2), wrapping around 32 bits.
    /// </summary>
    [Theory]
    [InlineData(0xEAFFFFFEu, 0x50u, "b\t0x50")]
    [InlineData(0xEB000002u, 0u, "bl\t0x10")]
    [InlineData(0x1AFFFFF0u, 0x240u, "bne\t0x208")]
    [InlineData(0xDA7FFFFFu, 0u, "ble\t0x2000004")]
    [InlineData(0xEB800000u, 0x1000u, "bl\t0xfe001008")]
    public void Branch(uint uiInstruction, uint uiAddress, string stExpected)
    {
      Assert.Equal(stExpected, Disassemble(uiInstruction, uiAddress));
    }

    /// <summary>
    /// Loads show Rt and the base; stores show the status register Rd first. The D forms name Rt only.
    /// </summary>
    [Theory]
    [InlineData(0xE1910F9Fu, 0u, "ldrex\tr0, [r1]")]
    [InlineData(0xE1810F92u, 0u, "strex\tr0, r2, [r1]")]
    [InlineData(0xE1B20F9Fu, 0u, "ldrexd\tr0, [r2]")]
    [InlineData(0xE1A10F92u, 0u, "strexd\tr0, r2, [r1]")]
    [InlineData(0x01D10F9Fu, 0u, "ldrexbeq\tr0, [r1]")]
    [InlineData(0xE1E10F92u, 0u, "strexh\tr0, r2, [r1]")]
    public void Exclusive(uint uiInstruction, uint uiAddress, string stExpected)
    {
      Assert.Equal(stExpected, Disassemble(uiInstruction, uiAddress));
    }

    /// <summary>
    /// Core/VFP transfers, s and d register numbering (d16 from the D bit), loads and stores,
    /// register lists, arithmetic with condition, compares, VMRS and the conversions.
    /// </summary>
    [Theory]
    [InlineData(0xEE101A90u, 0u, "vmov\tr1, s1")]
    [InlineData(0xEE300B10u, 0u, "vmov.32\tr0, d0[1]")]
    [InlineData(0xEC410B10u, 0u, "vmov\td0, r0, r1")]
    [InlineData(0xEEB00B41u, 0u, "vmov.f64\td0, d1")]
    [InlineData(0xED1F0B02u, 0x20u, "vldr\td0, [pc, #-8]\t@ 0x20")]
    [InlineData(0xEDD00B01u, 0u, "vldr\td16, [r0, #4]")]
    [InlineData(0xED2D8B10u, 0u, "vpush\t{d8-d15}")]
    [InlineData(0xECBD8A01u, 0u, "vpop\t{s16}")]
    [InlineData(0xED300B04u, 0u, "vldmdb\tr0!, {d0-d1}")]
    [InlineData(0x1E300A01u, 0u, "vaddne.f32\ts0, s0, s2")]
    [InlineData(0xEE800B01u, 0u, "vdiv.f64\td0, d0, d1")]
    [InlineData(0xEEB50AC0u, 0u, "vcmpe.f32\ts0, #0.0")]
    [InlineData(0xEEF1FA10u, 0u, "vmrs\tAPSR_nzcv, fpscr")]
    [InlineData(0xEEB70BC0u, 0u, "vcvt.f32.f64\ts0, d0")]
    [InlineData(0xEEB80BC0u, 0u, "vcvt.f64.s32\td0, s0")]
    [InlineData(0xAEBD0B40u, 0u, "vcvtrge.s32.f64\ts0, d0")]
    public void Vfp(uint uiInstruction, uint uiAddress, string stExpected)
    {
      Assert.Equal(stExpected, Disassemble(uiInstruction, uiAddress));
    }

    /// <summary>
    /// udf, an undefined media word, MOV with Rn set, cdp p0, the unconditional space, FSTMX, and
    /// what the back end never emits: MLA, SDIV, VMLA, VMSR, LDRT.
    /// </summary>
    [Fact]
    public void UndecodableWordsAppendNothing()
    {
      StringBuilder sb = new StringBuilder("x");
      foreach (uint uiInstruction in new uint[] { 0xE7F000F0, 0xE6000010, 0xE1A10000, 0xEE000000, 0xF57FF01F, 0xED2D8B11, 0xE0201392, 0xE710F211, 0xEE000A01, 0xEEE10A10, 0xE4B10004 })
        Assert.False(ARMDisassembler.DisassembleInstruction(uiInstruction, 0, sb));
      Assert.Equal("x", sb.ToString());
    }
  }
}
