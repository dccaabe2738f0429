// Stand-in for the host compiler's language-model enumerations and constants that the back end
// reads (type classes, operators, register kinds, bit access kinds, code-generator properties).
// Only the names that the back end uses are here.
namespace PELTELOR.ElreVia.Core.LanguageModel
{
	public enum TypeClass
	{
		Void, Bool, Bit, Byte, Word, DWord, LWord, SInt, Int, DInt, LInt, USInt, UInt, UDInt, ULInt,
		Real, LReal, String, Time, LTime, Date, DateAndTime, TimeOfDay, Pointer, Reference, Enum,
		UserDefined, InOutType, Alias
	}

	/// <summary>Expression operators, and the kinds of program organisation units.</summary>
	public enum Operator
	{
		Add, EQ, NE, LT, LE, GT, GE, CFunction, COMBlock, FuncBlock
	}

	public enum RegisterType
	{
		GPR, FPU
	}

	/// <summary>Register usage is a use count; these are its named values.</summary>
	public static class RegisterUsage
	{
		public const int Idle = 0;
	}

	public enum Access
	{
		GET, SET, RESET, TOGGLE, READ
	}

	public enum CodegeneratorProperties
	{
		CGPROP_CDECL, CGPROP_SETNEXT, CPG_ALLOW_USERINPUT_AS_TYPE, CGPROP_CPPCOMPATIBLE, CGPROP_MISALIGNEDACCESS
	}

	public static class CodegeneratorConstants
	{
		/// <summary>Marks a stack frame that the exception handling of the runtime walks.</summary>
		public const uint STACKMARKER32 = 0xDEADBEEF;
	}

	public static class CompileAttributes
	{
		public const string ATTRIBUTE_CPPCOMPATIBLE = "cpp_compatible";
		public const string ATTRIBUTE_CPPEXTERNAL = "cpp_external";
	}

	public enum SignatureFlag
	{
		CPPUnion
	}

	public enum WhatToFind
	{
		expression
	}
}
