/*
 * Treats two constant table entries as equal when their type class, value, relocation flag, area
 * and relocation signature id all match. The hash XORs the same five parts, so equal entries
 * always hash alike.
 */
using PELTELOR.ElreVia.Core.LanguageModel;
using PELTELOR.ElreVia.Utilities;
using System.Collections.Generic;

namespace PELTELOR.ElreVia.CodeARM
{
  internal class ConstantTableEntryEqualityComparer : IEqualityComparer<ConstantTableEntry>
  {
    public bool Equals(ConstantTableEntry x, ConstantTableEntry y)
    {
      return x.GetTypeClass() == y.GetTypeClass()
      && x.ConstValue == y.ConstValue
      && x.Relocate == y.Relocate
      && x.Area == y.Area
      && x.SignatureIdReloc == y.SignatureIdReloc;
    }

    public int GetHashCode(ConstantTableEntry obj)
    {
      int hash = obj.GetTypeClass().GetHashCode();
      hash ^= obj.ConstValue.GetHashCode();
      hash ^= obj.Relocate.GetHashCode();
      hash ^= obj.Area.GetHashCode();
      hash ^= obj.SignatureIdReloc;
      return hash;
    }
  }
}
