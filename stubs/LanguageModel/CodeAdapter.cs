// Stand-in for the host's code adapter: the type rules of the language and the POU being compiled.
namespace PELTELOR.ElreVia.Core.LanguageModel
{
	public interface ICodeAdapter
	{
		bool IsLType(TypeClass tc);
		bool IsReal(TypeClass tc);
		bool IsScalar(TypeClass tc);
		bool IsSigned(TypeClass tc);
		bool IsString(TypeClass tc);
		bool IsLInteger(TypeClass tc);
		int GetTypeSize(TypeClass tc);
		string MakeUniqueLabel(string stPrefix);
		ICompiledPOU CurrentPOU { get; }
	}

	public interface ICodeAdapter4 : ICodeAdapter
	{
		bool IsLikeScalar(ICompiledType type);
	}

	public class CodeAdapter : ICodeAdapter4
	{
		private int m_nLabel;

		public ICompiledPOU CurrentPOU { get; set; }

		public int GetTypeSize(TypeClass tc)
		{
			switch (tc)
			{
				case TypeClass.Void:
					return 0;
				case TypeClass.Bool: case TypeClass.Bit: case TypeClass.Byte: case TypeClass.SInt: case TypeClass.USInt: case TypeClass.String:
					return 1;
				case TypeClass.Word: case TypeClass.Int: case TypeClass.UInt:
					return 2;
				case TypeClass.LWord: case TypeClass.LInt: case TypeClass.ULInt: case TypeClass.LReal: case TypeClass.LTime:
					return 8;
				default:
					return 4;
			}
		}

		public bool IsLType(TypeClass tc) => GetTypeSize(tc) == 8;
		public bool IsReal(TypeClass tc) => tc == TypeClass.Real || tc == TypeClass.LReal;
		public bool IsString(TypeClass tc) => tc == TypeClass.String;
		public bool IsLInteger(TypeClass tc) => IsLType(tc) && !IsReal(tc);

		public bool IsScalar(TypeClass tc)
		{
			return tc != TypeClass.Void && tc != TypeClass.String && tc != TypeClass.UserDefined && tc != TypeClass.Alias;
		}

		public bool IsSigned(TypeClass tc)
		{
			return tc == TypeClass.SInt || tc == TypeClass.Int || tc == TypeClass.DInt || tc == TypeClass.LInt || IsReal(tc);
		}

		/// <summary>A user-defined type that fits a register is handled like a scalar.</summary>
		public bool IsLikeScalar(ICompiledType type)
		{
			int nSize = type.Size(null);
			return type.Class == TypeClass.UserDefined && (nSize == 1 || nSize == 2 || nSize == 4);
		}

		public string MakeUniqueLabel(string stPrefix)
		{
			return stPrefix + (m_nLabel++);
		}
	}
}
