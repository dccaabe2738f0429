// Stand-in for the host's service provider, of which the back end uses the smart-coding service
// that finds the expression generated at a source position.
using System.Collections.Generic;
using PELTELOR.ElreVia.Core.LanguageModel;

namespace PELTELOR.ElreVia.Core.Components
{
	public static class LMServiceProvider
	{
		public static PreCompileSmartCodingService PreCompileSmartCodingService { get; } = new PreCompileSmartCodingService();
	}

	public class PreCompileSmartCodingService
	{
		private readonly Dictionary<ISourcePosition, IExpression> m_expressions = new Dictionary<ISourcePosition, IExpression>();

		public void Register(ISourcePosition position, IExpression expression)
		{
			m_expressions[position] = expression;
		}

		public IExpression FindExpressionAtSourcePosition(ISourcePosition position, WhatToFind flags, out ILMPreCompileSet precompileset)
		{
			precompileset = null;
			if (position == null || flags != WhatToFind.expression)
				return null;
			return m_expressions.TryGetValue(position, out IExpression expression) ? expression : null;
		}
	}
}
