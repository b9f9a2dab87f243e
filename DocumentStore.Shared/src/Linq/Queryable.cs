/*
 * Query object over a provider. It holds only an expression tree and the provider, so LINQ
 * operators chain through Provider.CreateQuery and nothing runs until the query is enumerated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace CaltaBex.Linq
{
    internal sealed class Queryable<T> : IOrderedQueryable<T>
    {
        public Queryable(IQueryProvider provider)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            Provider = provider;
            // The root query refers to itself as a constant. Operators stacked on it wrap this
            // node, and PartialEvaluator sees it as an IQueryable constant.
            Expression = Expression.Constant(this);
        }

        public Queryable(IQueryProvider provider, Expression expression)
        {
            if (provider == null)
            {
                throw new ArgumentNullException("provider");
            }

            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // The expression must produce an IQueryable<T>, the same check
            // QueryProvider.CreateQuery makes.
            if (!typeof (IQueryable<T>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }

            Provider = provider;
            Expression = expression;
        }

        /// <summary>
        /// Each enumeration calls Provider.Execute on the full expression again and expects an
        /// IEnumerable&lt;T&gt; back.
        /// </summary>
        public IEnumerator<T> GetEnumerator()
        {
            return ((IEnumerable<T>)Provider.Execute(Expression)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Expression Expression { get; private set; }

        public Type ElementType
        {
            get { return typeof(T); }
        }

        public IQueryProvider Provider { get; private set; }
    }
}
