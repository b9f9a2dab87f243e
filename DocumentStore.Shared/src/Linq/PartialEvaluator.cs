/*
 * Replaces each sub-tree that does not depend on a query parameter with a constant holding its
 * computed value. A Nominator driven by CanBeEvaluatedLocally collects candidate nodes.
 * SubtreeEvaluator then walks from the root and, at the first candidate on each path, compiles and
 * runs that sub-tree instead of descending further. For x => x.Name == name, the captured name is
 * read at this point and becomes a constant, while x.Name stays because it rests on the parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace CaltaBex.Linq
{
    /// <summary>
    /// Performs evaluation and replacement of independent sub-trees.
    /// </summary>
    public static class PartialEvaluator
    {
        /// <summary>
        /// Performs evaluation and replacement of independent sub-trees.
        /// </summary>
        public static Expression Evaluate(Expression expression)
        {
            return Evaluate(expression, null);
        }

        /// <summary>
        /// Performs evaluation and replacement of independent sub-trees.
        /// </summary>
        public static Expression Evaluate(Expression expression, IQueryProvider queryProvider)
        {
            return new SubtreeEvaluator(new Nominator(e => CanBeEvaluatedLocally(e, queryProvider)).Nominate(expression)).Evaluate(expression);
        }

        /// <summary>
        /// Determines whether the expression can be evaluated locally.
        /// </summary>
        private static bool CanBeEvaluatedLocally(Expression expression, IQueryProvider queryProvider)
        {
            var queryable = expression is ConstantExpression ? ((ConstantExpression)expression).Value as IQueryable : null;
            if (queryable != null)
            {
                if (queryProvider == null || queryable.Provider == queryProvider)
                {
                    return false;
                }
            }

            var call = expression as MethodCallExpression;
            if (call != null)
            {
                Type declaringType = call.Method.DeclaringType;
                if (declaringType == typeof(Queryable) || declaringType == typeof(Enumerable))
                {
                    return false;
                }
            }

            if ((expression.NodeType == ExpressionType.Convert) && (expression.Type == typeof (object)))
            {
                return true;
            }

            if ((expression.NodeType == ExpressionType.Parameter) || (expression.NodeType == ExpressionType.Lambda))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs expression tree subtree evaluation.
        /// </summary>
        private class SubtreeEvaluator : ExpressionVisitor
        {
            private HashSet<Expression> _candidates;

            internal SubtreeEvaluator(HashSet<Expression> candidates)
            {
                _candidates = candidates;
            }

            internal Expression Evaluate(Expression exp)
            {
                return Visit(exp);
            }

            public override Expression Visit(Expression exp)
            {
                if (exp == null)
                {
                    return null;
                }

                if (_candidates.Contains(exp))
                {
                    return EvaluateSubtree(exp);
                }

                return base.Visit(exp);
            }

            /// <summary>
            /// Constant nodes are returned without compiling. Other results are typed with the
            /// original expression type, not the runtime value type, so a null or derived value
            /// keeps the operators above it well typed.
            /// </summary>
            private Expression EvaluateSubtree(Expression expression)
            {
                if (expression.NodeType == ExpressionType.Constant)
                {
                    return expression;
                }

                return Expression.Constant(
                    Expression.Lambda(expression).Compile().DynamicInvoke(),
                    expression.Type);
            }
        }
    }
}
