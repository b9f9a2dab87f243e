/*
 * Shared boolean constant expressions, used as seeds when combining filter expressions.
 */
using System.Linq.Expressions;

namespace CaltaBex.Impl
{
    internal static class ExpressionConst
    {
        public static readonly Expression True = Expression.Constant(true);
        public static readonly Expression False = Expression.Constant(false);
    }
}
