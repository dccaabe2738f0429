/*
 * Holds IRiscOptions settings: a byte-order flag and a write-only array of reserved register
 * numbers, which IsReservedRegister scans one by one.
 */
using System;

namespace PELTELOR.ElreVia.CodeARM
{
	public class Options : PELTELOR.ElreVia.Core.LanguageModel.IRiscOptions
	{
		bool m_bMotorolaByteOrder = false;
		public bool MotorolaByteOrder
		{
			get => m_bMotorolaByteOrder;
			set => m_bMotorolaByteOrder = value;
		}
		uint[] m_arReservedRegisters;
		public uint[] ReservedRegisters
		{
			set => m_arReservedRegisters = value;
		}
		public bool IsReservedRegister(uint uiRegister)
		{
			// Before any array is assigned, no register counts as reserved, and an empty array
			// gives the same result.
			if (m_arReservedRegisters == null)
				return false;

			foreach (UInt32 uiReservedRegister in m_arReservedRegisters)
			{
				if (uiReservedRegister == uiRegister)
					return true;
			}
			return false;
		}
	}
}
