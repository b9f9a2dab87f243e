/*
 * Marks the sub-expressions that satisfy a predicate and whose whole subtree satisfies it too.
 * Visit handles children first, and a node is added only if no descendant failed. A failure sets
 * _isBlocked, so every ancestor is excluded as well. The flag is saved and reset for each node and
 * OR-ed back afterwards, so one failing child blocks its parent but not its siblings.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace CaltaBex.Linq
{
    internal class Nominator : ExpressionVisitor
    {
        private bool _isBlocked;
        private Func<Expression, bool> _predicate;
        private HashSet<Expression> _candidates;

        internal Nominator(Func<Expression, bool> predicate)
        {
            if (predicate == null)
            {
                throw new ArgumentNullException("predicate");
            }

            _predicate = predicate;
        }

        /// <summary>
        /// A new set is made on every call, so a Nominator can be reused. The set holds nested
        /// candidates as well as their roots.
        /// </summary>
        internal HashSet<Expression> Nominate(Expression expression)
        {
            _candidates = new HashSet<Expression>();

            Visit(expression);
            return _candidates;
        }

        public override Expression Visit(Expression expression)
        {
            if (expression != null)
            {
                bool saveIsBlocked = _isBlocked;
                _isBlocked = false;

                base.Visit(expression);
                if (!_isBlocked)
                {
                    if (_predicate(expression))
                    {
                        _candidates.Add(expression);
                    }
                    else
                    {
                        _isBlocked = true;
                    }
                }

                _isBlocked |= saveIsBlocked;
            }

            return expression;
        }
    }
}
