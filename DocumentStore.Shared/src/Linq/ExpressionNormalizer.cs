using System.Linq.Expressions;

namespace CaltaBex.Linq
{
    /// <summary>
    /// Rewrites a predicate into the shapes FilterTranslator reads: a negated equality becomes the
    /// opposite comparison, so !(x.Name == "a") gives {"Name": {"$ne": "a"}}.
    /// </summary>
    internal static class ExpressionNormalizer
    {
        public static Expression Normalize(Expression expression)
        {
            return new Normalizer().Visit(expression);
        }

        private sealed class Normalizer : ExpressionVisitor
        {
            protected override Expression VisitUnary(UnaryExpression node)
            {
                var operand = node.Operand as BinaryExpression;
                if (node.NodeType == ExpressionType.Not && operand != null)
                {
                    switch (operand.NodeType)
                    {
                        case ExpressionType.Equal:
                            return Visit(Expression.NotEqual(operand.Left, operand.Right, operand.IsLiftedToNull, operand.Method == null ? null : operand.Method.DeclaringType.GetMethod("op_Inequality")));
                        case ExpressionType.NotEqual:
                            return Visit(Expression.Equal(operand.Left, operand.Right, operand.IsLiftedToNull, operand.Method == null ? null : operand.Method.DeclaringType.GetMethod("op_Equality")));
                    }
                }
                return base.VisitUnary(node);
            }
        }
    }

    /// <summary>
    /// Writes an expression for an error message.
    /// </summary>
    internal static class ExpressionFormatter
    {
        public static string ToString(Expression expression)
        {
            return expression == null ? string.Empty : expression.ToString();
        }
    }
}
