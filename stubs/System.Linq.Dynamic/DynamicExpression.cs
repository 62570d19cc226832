// Stand-in for the System.Linq.Dynamic package, which no registry here serves: only the member
// Gartabex calls, handing on to System.Linq.Dynamic.Core's parser.
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace System.Linq.Dynamic
{
    public static class DynamicExpression
    {
        public static Expression<Func<T, TResult>> ParseLambda<T, TResult>(string expression)
        {
            return DynamicExpressionParser.ParseLambda<T, TResult>(ParsingConfig.Default, false, expression);
        }
    }
}
