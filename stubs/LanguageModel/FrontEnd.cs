// Stand-in for the host's front end, the part of the compiler that walks the expressions and calls
// the back end. It evaluates the expressions that the example and the tests hand in (constants,
// frame variables, assignments, call targets) and copies memory and strings, each by calling the
// back end's loads, stores and jumps.
namespace PELTELOR.ElreVia.Core.LanguageModel
{
	public interface IRiscFrontEnd2
	{
		IRiscCompiledCode CreateDefaultCompiledCode();
		IRegister Generate(IExpression expression);
		void CodeStringCopy(IRegister RegSrc, IRegister RegDest, uint uiSize, TypeClass tc);
		void CodeMemcopy(IRegister RegSrc, IRegister RegDest, uint count);
	}

	public class RiscFrontEnd : IRiscFrontEnd2
	{
		private int m_nLabel;

		public IRiscBackEnd13 BackEnd { get; set; }

		public IRiscCompiledCode CreateDefaultCompiledCode()
		{
			return new CompiledCode(BackEnd);
		}

		public IRegister Generate(IExpression expression)
		{
			switch (expression)
			{
				case ConstantExpression constant:
				{
					IRegister reg = BackEnd.AllocateRegister(constant.TypeClass);
					BackEnd.CodeLoadConstant(constant.Value, constant.TypeClass, reg);
					return reg;
				}
				case VariableExpression variable:
				{
					TypeClass tc = variable.Variable.CompiledType.Class;
					IRegister reg = BackEnd.AllocateRegister(tc);
					BackEnd.CodeLoad(tc, BackEnd.FramePointer, null, variable.Variable.DataLocation.Offset, reg);
					return reg;
				}
				case AssignmentExpression assign:
				{
					IRegister reg = GenerateRValue(assign);
					if (assign.LValue is VariableExpression lvalue)
						BackEnd.CodeStore(lvalue.Variable.CompiledType.Class, BackEnd.FramePointer, null, lvalue.Variable.DataLocation.Offset, reg);
					return reg;
				}
			}
			return null;
		}

		public IRegister GenerateRValue(IAssignmentExpression assign)
		{
			return Generate(((AssignmentExpression)assign).RValue);
		}

		/// <summary>Copies count bytes, one at a time, and leaves both pointers past the copy.</summary>
		public void CodeMemcopy(IRegister RegSrc, IRegister RegDest, uint count)
		{
			if (count == 0)
				return;
			IRegister regCount = BackEnd.AllocateRegister(TypeClass.DInt);
			IRegister regByte = BackEnd.AllocateRegister(TypeClass.Byte);
			BackEnd.CodeLoadConstant(count, TypeClass.DInt, regCount);
			string stLoop = BackEnd.DefineLabel("__memcopy" + (m_nLabel++));
			BackEnd.CodeLoad(TypeClass.Byte, RegSrc, null, 0, regByte);
			BackEnd.CodeStore(TypeClass.Byte, RegDest, null, 0, regByte);
			BackEnd.CodeIncrement(RegSrc, 1);
			BackEnd.CodeIncrement(RegDest, 1);
			BackEnd.CodeOperatorConst(Operator.Add, TypeClass.DInt, regCount, -1, ref regCount, false);
			BackEnd.CodeJump(Operator.NE, TypeClass.DInt, regCount, 0, stLoop);
			BackEnd.FreeRegister(regByte);
			BackEnd.FreeRegister(regCount);
		}

		/// <summary>Copies a zero-terminated string of at most uiSize characters and terminates it.</summary>
		public void CodeStringCopy(IRegister RegSrc, IRegister RegDest, uint uiSize, TypeClass tc)
		{
			IRegister regCount = BackEnd.AllocateRegister(TypeClass.DInt);
			IRegister regByte = BackEnd.AllocateRegister(TypeClass.Byte);
			string stEnd = "__strcopyend" + m_nLabel;
			BackEnd.CodeLoadConstant(uiSize, TypeClass.DInt, regCount);
			string stLoop = BackEnd.DefineLabel("__strcopy" + (m_nLabel++));
			BackEnd.CodeLoad(TypeClass.Byte, RegSrc, null, 0, regByte);
			BackEnd.CodeStore(TypeClass.Byte, RegDest, null, 0, regByte);
			BackEnd.CodeJump(regByte, stEnd, true);
			BackEnd.CodeIncrement(RegSrc, 1);
			BackEnd.CodeIncrement(RegDest, 1);
			BackEnd.CodeOperatorConst(Operator.Add, TypeClass.DInt, regCount, -1, ref regCount, false);
			BackEnd.CodeJump(Operator.NE, TypeClass.DInt, regCount, 0, stLoop);
			BackEnd.CodeLoadConstant(0, TypeClass.Byte, regByte);
			BackEnd.CodeStore(TypeClass.Byte, RegDest, null, 0, regByte);
			BackEnd.DefineLabel(stEnd);
			BackEnd.FreeRegister(regByte);
			BackEnd.FreeRegister(regCount);
		}
	}
}
