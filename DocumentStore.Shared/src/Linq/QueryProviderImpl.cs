/*
 * Runs a query against one document collection. The expression is evaluated and normalised, and
 * the predicate of a top-level Where call becomes a JSON filter. The collection's Find then
 * returns documents, whose values are projected out with Select.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Newtonsoft.Json.Linq;
using CaltaBex.Common;

namespace CaltaBex.Linq
{
	internal sealed class QueryProviderImpl<T> : QueryProvider
	{
		private readonly IDocumentCollection<T> _collection;

		public QueryProviderImpl(IDocumentCollection<T> collection)
		{
			if (collection == null)
			{
				throw new ArgumentNullException("collection");
			}

			_collection = collection;
		}

		public override object Execute(Expression expression)
		{
			if (expression == null)
			{
				throw new ArgumentNullException("expression");
			}

			expression = PartialEvaluator.Evaluate(expression);
			expression = ExpressionNormalizer.Normalize(expression);

			JObject filter = Translate(expression);

			return _collection.Find(filter).Select(d => d.Value);
		}

		/// <summary>
		/// Only the outermost call is examined, and only when it is named Where; its Arguments[1]
		/// is the quoted predicate. Any other shape gives a null filter.
		/// </summary>
		private JObject Translate(Expression expression)
		{
			if (expression.NodeType == ExpressionType.Call)
			{
				MethodCallExpression methodCall = (MethodCallExpression)expression;
				if (methodCall.Method.Name == "Where")
				{
					return FilterTranslator.Translate(methodCall.Arguments[1]);
				}
			}

			return null;
		}
	}
}
