/*
 * Implements IQueryProvider for the Queryable<T> wrapper. CreateQuery builds a new Queryable
 * around an extended expression, and Execute hands the expression to a subclass. Subclasses supply
 * only the untyped Execute.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace CaltaBex.Linq
{
    // Binds query expressions to query processors.
    internal abstract class QueryProvider : IQueryProvider
    {
        public IQueryable CreateQuery(Expression expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // The non-generic path finds the element type from the expression type and builds
            // Queryable<elementType> by reflection. TargetInvocationException is unwrapped so the
            // constructor's own checks surface as their real exception.
            Type elementType = expression.Type.GetSequenceElementType();

            try
            {
                return (IQueryable)Activator.CreateInstance(typeof(Queryable<>).MakeGenericType(elementType), new object[] { this, expression });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }

        public IQueryable<TElement> CreateQuery<TElement>(Expression expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // The same assignability check the Queryable constructor makes, done early so the
            // exception comes from the provider.
            if (!typeof(IQueryable<TElement>).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentOutOfRangeException("expression");
            }

            return new Queryable<TElement>(this, expression);
        }

        /// <summary>
        /// The expression type must be assignable to TResult. A null result from Execute becomes
        /// default(TResult), for example null for a reference type or 0 for int.
        /// </summary>
        public TResult Execute<TResult>(Expression expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            if (!typeof(TResult).IsAssignableFrom(expression.Type))
            {
                throw new ArgumentException("Argument expression is not valid.");
            }

            object result = Execute(expression);
            if (result != null)
            {
                return (TResult) result;
            }

            return default(TResult);
        }

        public abstract object Execute(Expression expression);
    }
}
