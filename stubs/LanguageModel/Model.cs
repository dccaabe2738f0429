// Stand-in for the host's language model: POUs, scopes, signatures, variables, types and the
// expressions that the front end hands to the back end. Plain data holders that the host fills.
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.Components;

namespace PELTELOR.ElreVia.Core.LanguageModel
{
	public interface ISourcePosition
	{
	}

	public interface ILMPreCompileSet
	{
	}

	public interface ICompiledPOU
	{
		int SignatureId { get; }
		ISourcePosition GetSourcePositionOfBreakpoint(IBreakpoint bp);
	}

	public interface ICompiledPOU5 : ICompiledPOU
	{
		int CodeGeneratorStackSize { get; set; }
	}

	public interface IScope
	{
		ISignature this[int iSignatureId] { get; }
	}

	public interface ISignature
	{
		string Name { get; }
		Operator POUType { get; }
		IVariable[] Outputs { get; }
		IVariable[] AllInputs { get; }
		bool HasAttribute(string stAttribute);
		bool GetFlag(SignatureFlag flag);
	}

	public interface IType
	{
		TypeClass Class { get; }
	}

	public interface IUserdefType : IType
	{
		int SignatureId { get; }
	}

	public interface ICompiledType
	{
		TypeClass Class { get; }
		ICompiledType BaseType { get; }
		ICompiledType DeRefType { get; }
		int Size(IScope scope);
	}

	public interface IVariable
	{
		IType Type { get; }
		ICompiledType CompiledType { get; }
		DataLocation DataLocation { get; }
	}

	public interface IExpression
	{
	}

	public interface ICallExpression : IExpression
	{
		IAssignmentExpression[] InputAssigns { get; }
	}

	public interface IAssignmentExpression : IExpression
	{
		IExpression LValue { get; }
		IType Type { get; }
	}

	public interface IVariableExpression2 : IExpression
	{
		IVariable GetVariable(IScope scope);
	}

	public interface ICompoAccessExpression : IExpression
	{
		IExpression Left { get; }
	}

	public class SourcePosition : ISourcePosition
	{
		public SourcePosition(int nPosition)
		{
			Position = nPosition;
		}

		public int Position { get; }
		public override bool Equals(object obj) => obj is SourcePosition sp && sp.Position == Position;
		public override int GetHashCode() => Position;
	}

	public class CompiledPOU : ICompiledPOU5
	{
		public CompiledPOU(int iSignatureId)
		{
			SignatureId = iSignatureId;
		}

		public int SignatureId { get; }
		public int CodeGeneratorStackSize { get; set; }

		public ISourcePosition GetSourcePositionOfBreakpoint(IBreakpoint bp)
		{
			return ((bp as Breakpoint)?.Expression as Expression)?.SourcePosition;
		}
	}

	public class Scope : Dictionary<int, ISignature>, IScope
	{
		ISignature IScope.this[int iSignatureId] => TryGetValue(iSignatureId, out ISignature sign) ? sign : null;
	}

	public class Signature : ISignature
	{
		public string Name { get; set; }
		public Operator POUType { get; set; } = Operator.FuncBlock;
		public IVariable[] Outputs { get; set; } = new IVariable[0];
		public IVariable[] AllInputs { get; set; } = new IVariable[0];
		public List<string> Attributes { get; } = new List<string>();
		public bool CPPUnion { get; set; }

		public bool HasAttribute(string stAttribute) => Attributes.Contains(stAttribute);
		public bool GetFlag(SignatureFlag flag) => flag == SignatureFlag.CPPUnion && CPPUnion;
	}

	/// <summary>A type as the language model and as the compiled code see it.</summary>
	public class DataType : IUserdefType, ICompiledType
	{
		public DataType(TypeClass tc, int nSize = 0, ICompiledType baseType = null, int iSignatureId = -1)
		{
			Class = tc;
			m_nSize = nSize;
			BaseType = baseType;
			SignatureId = iSignatureId;
		}

		private readonly int m_nSize;
		public TypeClass Class { get; }
		public ICompiledType BaseType { get; }
		public int SignatureId { get; }
		/// <summary>A reference or VAR_IN_OUT stands for the type it refers to.</summary>
		public ICompiledType DeRefType => (Class == TypeClass.Reference || Class == TypeClass.InOutType) ? BaseType : this;
		public int Size(IScope scope) => m_nSize;
	}

	public class DataLocation
	{
		public int Offset { get; set; }
	}

	public class Variable : IVariable
	{
		public Variable(string stName, DataType type, int nOffset)
		{
			Name = stName;
			Type = type;
			CompiledType = type;
			DataLocation = new DataLocation { Offset = nOffset };
		}

		public string Name { get; }
		public IType Type { get; }
		public ICompiledType CompiledType { get; }
		public DataLocation DataLocation { get; }
	}

	/// <summary>An expression generated at a source position, where the host's service finds it.</summary>
	public abstract class Expression : IExpression
	{
		protected Expression(int nSourcePosition)
		{
			if (nSourcePosition >= 0)
			{
				SourcePosition = new SourcePosition(nSourcePosition);
				LMServiceProvider.PreCompileSmartCodingService.Register(SourcePosition, this);
			}
		}

		public SourcePosition SourcePosition { get; }
	}

	public class ConstantExpression : Expression
	{
		public ConstantExpression(long lValue, TypeClass tc, int nSourcePosition = -1) : base(nSourcePosition)
		{
			Value = lValue;
			TypeClass = tc;
		}

		public long Value { get; }
		public TypeClass TypeClass { get; }
		public override string ToString() => Value.ToString();
	}

	/// <summary>A variable in the POU's frame (DataLocation.Offset is relative to the frame pointer).</summary>
	public class VariableExpression : Expression, IVariableExpression2
	{
		public VariableExpression(Variable variable, int nSourcePosition = -1) : base(nSourcePosition)
		{
			Variable = variable;
		}

		public Variable Variable { get; }
		public IVariable GetVariable(IScope scope) => Variable;
		public override string ToString() => Variable.Name;
	}

	public class AssignmentExpression : Expression, IAssignmentExpression
	{
		public AssignmentExpression(IExpression lValue, IExpression rValue, IType type, int nSourcePosition = -1) : base(nSourcePosition)
		{
			LValue = lValue;
			RValue = rValue;
			Type = type;
		}

		public IExpression LValue { get; }
		public IExpression RValue { get; }
		public IType Type { get; }
		public override string ToString() => LValue + " := " + RValue;
	}

	public class CallExpression : Expression, ICallExpression
	{
		public CallExpression(string stName, IAssignmentExpression[] inputAssigns, int nSourcePosition = -1) : base(nSourcePosition)
		{
			Name = stName;
			InputAssigns = inputAssigns;
		}

		public string Name { get; }
		public IAssignmentExpression[] InputAssigns { get; }
		public override string ToString() => Name + "(" + string.Join(", ", (object[])InputAssigns) + ")";
	}
}
