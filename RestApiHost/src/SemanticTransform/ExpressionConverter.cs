using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using ActiveReports.DataModel.SemanticModeling.Definition;
using System.Diagnostics;
using ActiveReports.Server.RestApi.Extensions;

using GrapeCity.Enterprise.Data.DataEngine;
using GrapeCity.Enterprise.Data.DataEngine.Expressions;

namespace ActiveReports.Server.RestApi.SemanticTransform
{
    static internal class ExpressionConverter
    {
        /// <summary>
        /// List of supported SemanticNames symbols
        /// </summary>
        private static readonly List<char> SimpleSymbols = new List<char>()
        {
            '@', '#', Space, Underscore
        };

        /// <summary>
        /// These are compile-time constants, so the SimpleSymbols initializer above can use Space
        /// and Underscore even though they are declared later.
        /// </summary>
        private const char At = '@';
        private const char Hash = '#';
        private const char Space = ' ';
        private const char Underscore = '_';

        #region Public

        /// <summary>
        /// Null or empty names throw, so every produced field expression has a non-empty name.
        /// </summary>
        public static ExpressionInfo MakeFieldExpressionInfo(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName))
                  throw new ArgumentNullException(nameof(fieldName));

            // Names of only letters, digits and underscores use the short bang form, so Sales_2020
            // gives Fields!Sales_2020.Value. Any other name, including bracketed or dotted paths
            // from FormatName, gives Fields.Item("Order Date").Value.
            return IsAlphanumericName(fieldName)
                ? string.Format("Fields!{0}.Value", fieldName)
                : string.Format("Fields.Item(\"{0}\").Value", fieldName);
        }

        public static bool IsSimpleFieldExpression(ExpressionInfo expressionInfo)
        {
            if (expressionInfo == null)
                throw new ArgumentNullException(nameof(expressionInfo));
            // Only the bang form counts as simple. Fields.Item("...") references from
            // MakeFieldExpressionInfo return false.
            return expressionInfo.Expression.StartsWith("Fields!");
        }

        /// <summary>
        /// Create an expression directly referencing a field.
        /// </summary>
        /// <param name="fieldName">
        /// The name of the field to reference.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="fieldName"/> is <see langword="null"/> or an empty string.
        /// </exception>
        /// <returns>
        /// An ExpressionInfo instance that references the specified field.
        /// </returns>
        public static ExpressionInfo MakeComplexFieldExpressionInfo(string fieldName)
        {
            // The Item form is produced regardless of the characters in the name, unlike
            // MakeFieldExpressionInfo.
            if (string.IsNullOrEmpty(fieldName))
                throw new ArgumentNullException(nameof(fieldName));

            return string.Format("Fields.Item(\"{0}\").Value", fieldName);
        }

        /// <summary>
        /// Create an expression directly referencing a parameter.
        /// </summary>
        /// <param name="parameterName">
        /// The name of the parameter to reference.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="parameterName"/> is <see langword="null"/> or an empty string.
        /// </exception>
        /// <returns>
        /// An ExpressionInfo instance that references the specified parameter.
        /// </returns>
        public static ExpressionInfo MakeParameterExpressionInfo(string parameterName)
        {
            if (string.IsNullOrEmpty(parameterName))
                  throw new ArgumentNullException(nameof(parameterName));

            // The parameter name is inserted unescaped in the bang form.
            return string.Format("Parameters!{0}.Value", parameterName);
        }

        public static string GetNameFromExpression(string expression)
        {
            if (string.IsNullOrEmpty(expression))
                throw new ArgumentNullException(nameof(expression));

            // The parser is always given a string starting with "=", so "Fields!A.Value" and
            // "=Fields!A.Value" resolve the same.
            string expr = expression.StartsWith("=") ? expression : string.Format("={0}", expression);
            string name = ExpressionInfo.FromString(expr).GetFieldName();
            return name;
        }

        /// <summary>
        /// This function should be applied to semantic QueryFilters.
        /// </summary>
        /// <param name="queryFilterExpression">
        /// The expression used in QueryFilter. Should be only of type <see cref="FunctionNode"/> and <see cref="LiteralNode"/> or <see cref="AttributeReferenceNode"/>.
        /// </param>
        /// <param name="baseEntity">
        /// Namespace entity for current query.
        /// </param>
        /// <returns>
        /// QueryFilter expression pre-processed for use in QueryDefinition.
        /// </returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="queryFilterExpression"/> or <paramref name="baseEntity"/> is <see langword="null"/>.
        /// </exception>
        public static string ConvertQueryFilter(Expression queryFilterExpression, Entity baseEntity)
        {
            if (queryFilterExpression == null)
                throw new ArgumentNullException(nameof(queryFilterExpression));
            if (baseEntity == null)
                throw new ArgumentNullException(nameof(baseEntity));

            return ConvertQueryFilterImpl(queryFilterExpression, baseEntity);
        }

        private static string ConvertQueryFilterImpl(Expression expression, Entity baseEntity)
        {
            // Function names in query filters are emitted unchanged with converted arguments.
            // SemanticRdlFunctionsMap is not applied here.
            var function = expression.Node as FunctionNode;
            if (function != null)
            {
                var args = function.Arguments;
                var arguments = args.Select(a => ConvertQueryFilterImpl(a, baseEntity));
                return string.Format("{0}({1})", function.FunctionName, string.Join(", ", arguments));
            }

            var attributeReference = expression.Node as AttributeReferenceNode;
            if (attributeReference != null)
            {
                var referencePath = new Collection<string>();
                var entity = baseEntity;
                // Each role is looked up on the entity reached by the previous step, not on the
                // base entity, so path order matters. With roles Customer then Address and
                // attribute City, the result is [Customer.Address.City].
                foreach (var roleItem in expression.Path)
                {
                    var role = entity.Roles.Find(roleItem.Role.Name);
                    // A role missing from the current entity stops the conversion instead of
                    // producing a reference to an unknown field.
                    if (role == null)
                        throw new Exception(
                            $"The Role {roleItem.Role.Name} is not found in the Entity {entity.Name}");
                    entity = role.RelatedEntity;
                    referencePath.Add(role.Name);
                }
                referencePath.Add(attributeReference.Attribute.Name);
                var path = JoinReferencePath(referencePath);
                // The whole joined path is wrapped in one pair of brackets. Segments that are not
                // simple names get their own inner brackets, as in [Customer.[Unit-Price]].
                return string.Format("[{0}]", path);
            }

            var parameterReference = expression.Node as ParameterReferenceNode;
            if (parameterReference != null)
            {
                // Parameters in query filters are written with an "@" prefix, unlike the
                // Parameters!Name.Value form used by ConvertImpl.
                return string.Format("@{0}", parameterReference.ParameterName);
            }

            var literal = expression.Node as LiteralNode;
            if (literal != null)
            {
                switch (literal.DataType)
                {
                    // Empty literals and NullNode both become the keyword null.
                    case DataType.Empty:
                        return "null";
                    case DataType.String:
                    case DataType.Boolean:
                    case DataType.Integer:
                    case DataType.Number:
                    case DataType.Datetime:
                    case DataType.Duration:
                        // Array values are joined with "," and no space here, while ConvertImpl
                        // joins with ", ".
                        return string.Join(",", PrepareValues(literal));
                    default:
                        throw new ArgumentException(string.Format("Data type '{0}' is not supported.", literal.DataType));
                }
            }

            var nullNode = expression.Node as NullNode;
            if (nullNode != null)
            {
                return "null";
            }

            // Any node type not handled above, such as an entity reference, throws.
            throw new NotImplementedException(string.Format("Processing node type '{0}' is not implemented.", expression.Node.GetType()));
        }

        private static string[] PrepareValues(LiteralNode literal)
        {
            if (literal == null)
                throw new ArgumentNullException(nameof(literal));

            // An array literal holding an object[] expands to one value per element. Any other
            // literal, including an array whose value is not an object[], is treated as a single
            // value.
            var values = literal.IsArray && literal.Value is object[] ? literal.Value as object[] : new[] { literal.Value };
            var prepVals = values.Select(val =>
            {
                // Only String and Duration values are quoted, and embedded double quotes are
                // doubled, so He said "hi" becomes "He said ""hi""". Other types
                // are formatted with the invariant culture, so 1.5 stays 1.5 and never becomes 1,5
                // under a comma-decimal culture. A null value yields an empty string, or "" for
                // quoted types.
                var prepVal =
                    string.Format(
                        literal.DataType == DataType.Duration || literal.DataType == DataType.String ? "\"{0}\"" : "{0}",
                        System.Convert.ToString(val, CultureInfo.InvariantCulture).Replace("\"", "\"\""));
                return prepVal;
            });
            return prepVals.ToArray();
        }

        /// <summary>
        /// Converts an expression from Semantic format to SSRS expression.
        /// </summary>
        /// <param name="expression">Expression being converted</param>
        /// <param name="baseEntity">Namespace entity for current report</param>
        /// <param name="semanticFieldAction">This delegate will be invoked for each converted reference to semantic
        /// field. The converted reference will be passed as a parameter to the delegate.</param>
        /// <returns>SSRS expression</returns>
        /// <exception cref="ArgumentNullException">
        /// <paramref name="expression"/> or <paramref name="baseEntity"/> or
        /// <paramref name="semanticFieldAction"/> is <see langword="null"/>.
        /// </exception>
        public static ExpressionInfo Convert(Expression expression, Entity baseEntity,
            Action<string> semanticFieldAction)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));
            if (baseEntity == null)
                throw new ArgumentNullException(nameof(baseEntity));
            if (semanticFieldAction == null)
                throw new ArgumentNullException(nameof(semanticFieldAction));

            // The overload without a parent path starts from the root context with an empty
            // prefix.
            ExpressionInfo info = ConvertImpl(expression, baseEntity, semanticFieldAction, Enumerable.Empty<string>());
            return info;
        }

        /// <summary>
        /// Converts an expression from Semantic format to SSRS expression.
        /// </summary>
        /// <param name="expression">Expression being converted</param>
        /// <param name="baseEntity">Namespace entity for current report</param>
        /// <param name="semanticFieldAction">This delegate will be invoked for each converted reference to semantic
        ///   field. The converted reference will be passed as a parameter to the delegate.</param>
        /// <param name="parentPath">Complete path to reference prefix that should be added</param>
        /// <returns>SSRS expression</returns>
        /// <exception cref="ArgumentNullException">
        ///   <paramref name="expression"/> or <paramref name="baseEntity"/> or
        ///   <paramref name="semanticFieldAction"/> or <paramref name="parentPath"/> is <see langword="null"/>.
        /// </exception>
        public static ExpressionInfo Convert(Expression expression, Entity baseEntity,
            Action<string> semanticFieldAction, IEnumerable<string> parentPath)
        {
            if (expression == null)
                throw new ArgumentNullException(nameof(expression));
            if (baseEntity == null)
                throw new ArgumentNullException(nameof(baseEntity));
            if (semanticFieldAction == null)
                throw new ArgumentNullException(nameof(semanticFieldAction));
            if (parentPath == null)
                   throw new ArgumentNullException(nameof(parentPath));

            ExpressionInfo info = ConvertImpl(expression, baseEntity, semanticFieldAction, parentPath);
            return info;
        }

        private static string JoinReferencePath(IEnumerable<string> path)
        {
            return string.Join(".", path.Select(FormatName));
        }

        /// <summary>
        /// Replaces semantic references with SSRS references.
        /// </summary>
        /// <param name="expression">Expression being converted</param>
        /// <param name="baseEntity">Namespace entity for current report</param>
        /// <param name="parentPath">
        /// This collection contains identifiers from top level semantic context to the current processing expression.
        /// Ordering: suppose node A is child of node B which is child of node C, then higher level nodes are first.
        /// </param>
        /// <returns>Converted expression.</returns>
        private static ExpressionInfo ConvertImpl(Expression expression, Entity baseEntity,
            Action<string> semanticFieldAction, IEnumerable<string> parentPath)
        {
            ExpressionNode node = expression.Node;

            var parameter = node as ParameterReferenceNode;
            if (parameter != null)
            {
                return MakeParameterExpressionInfo(parameter.ParameterName);
            }

            // getting path parts to form complete reference
            var path = new Collection<string>();
            // The parent path comes first and the node's own roles follow, so the outermost
            // context leads the reference.
            path.AddRange(parentPath);
            path.AddRange(node.Expression.Path.Select(pi => pi.Role.Name));

            var entityRef = node as EntityReferenceNode;
            if (entityRef != null)
            {
                // An empty role path means the node references an entity itself. That is accepted
                // only for the base entity instance, whose name then becomes the last segment.
                if (entityRef.Expression.Path.Count == 0)
                {
                    if (!ReferenceEquals(baseEntity, entityRef.Entity))
                        throw new InvalidDefinitionException(string.Format("Entity reference '{0}' should have path with BaseEntity root.", entityRef.Entity.Name));
                    path.Add(entityRef.Entity.Name);
                }

                string entityReference = JoinReferencePath(path);
                // The callback runs once for each entity or attribute reference, in the order
                // arguments are converted, before the field expression is built.
                semanticFieldAction(entityReference);
                return MakeFieldExpressionInfo(entityReference);
            }

            var attributeRef = node as AttributeReferenceNode;
            if (attributeRef != null)
            {
                path.Add(attributeRef.Attribute.Name);
                string attrReference = JoinReferencePath(path);
                semanticFieldAction(attrReference);
                return MakeFieldExpressionInfo(attrReference);
            }

            var functionNode = node as FunctionNode;
            if (functionNode != null)
            {
                // The path built so far, including this node's roles, becomes the parent path for
                // every argument.
                return ConvertFunction(functionNode, baseEntity, semanticFieldAction, path);
            }

            var literal = node as LiteralNode;
            if (literal != null)
            {
                var prepVals = PrepareValues(literal);
                // Literal values keep their quoting from PrepareValues. An array becomes a
                // comma-separated list that can sit directly inside a function's argument list.
                return string.Join(", ", prepVals);
            }

            // Any node type not handled above throws, rather than emitting text the report could
            // not evaluate.
            throw new NotImplementedException(string.Format("Semantic path for node type '{0}' is not implemented.", node.GetType()));
        }

        /// <summary>
        /// Set of functions that can't be converted.
        /// </summary>
        private static readonly string[] NotSupportedFunctions =
        {
            "Aggregate", "Binary16", "Filter", "GetUserValue", "GetUserValues", "Guid", "Switch"
        };

        private static bool IsFunctionSupported(string functionName)
        {
            // A function is mapped only if it is absent from NotSupportedFunctions and present in
            // the map. Anything else falls back to its semantic name called with the converted
            // arguments.
            return !NotSupportedFunctions.Contains(functionName) && SemanticRdlFunctionsMap.ContainsKey(functionName);
        }

        /// <summary>
        /// Map containing formatted strings for function names. Contains round brackets for them to work as a
        /// single argument.
        /// </summary>
        static readonly Dictionary<string, string> SemanticRdlFunctionsMap = new Dictionary
            <string, string>()
        {
            {"Add", "({0}) + ({1})"},
            {"And", "({0}) And ({1})"},
            {"Avg", "Avg({0})"},
            {"BeginsWith", "InStr({0}, {1}) = 1"},
            {"Between", "(({1}) <= ({0})) And (({0}) <= ({2}))"},
            {"Concat", "{0} & {1}"},
            {"Contains", "InStr({0}, {1}) > 0"},
            {"Count", "Count({0})"},
            {"CountDistinct", "CountDistinct({0})"},
            {"Date", "DateSerial({0}, {1}, {2})"},
            {"DateAdd", "DateAdd({0}, {1}, {2})"},
            {"DateDiff", "DateDiff({0}, {1}, {2})"},
            {"DateOnly", "FormatDateTime({0}, 2)"},
            {"Day", "Day({0})"},
            {"DayOfWeek", "Weekday({0})"},
            {"DayOfYear", "DatePart(\"y\", {0})"},
            {"Decimal", "ToDecimal({0})"},
            {"Divide", "({0}) / ({1})"},
            {"DoesNotBeginWith", "InStr({0}, {1}) <> 1"},
            {"DoesNotContain", "InStr({0}, {1}) = 0"},
            {"EqualTo", "({0}) = ({1})"},
            {"Exponential", "({0}) ^ ({1})"},
            {"Find", "InStr({0}, {1})"},
            {"Float", "ToSingle({0})"},
            {"GreaterThan", "({0}) > ({1})"},
            {"GreaterThanOrEqualTo", "({0}) >= ({1})"},
            {"Hour", "Hour({0})"},
            {"If", "IIF({0}, {1}, {2})"},
            {"In", "Code.InArray({0}, {1})"},
            {"Int", "ToInt32({0})"},
            {"Left", "Left({0}, {1})"},
            {"LeftTrim", "LTrim({0})"},
            {"Length", "Len({0})"},
            {"LessThan", "({0}) < ({1})"},
            {"LessThanOrEqualTo", "({0}) <= ({1})"},
            {"Lower", "LCase({0})"},
            {"Max", "Max({0})"},
            {"Min", "Min({0})"},
            {"Minute", "Minute({0})"},
            {"Mod", "({0}) Mod ({1})"},
            {"Month", "Month({0})"},
            {"Multiply", "({0}) * ({1})"},
            {"Negate", "-({0})"},
            {"Not", "Not ({0})"},
            {"NotEqualTo", "({0}) <> ({1})"},
            {"Now", "Now()"},
            {"Or", "({0}) Or ({1})"},
            {"Quarter", "DatePart(\"q\", {0})"},
            {"Replace", "Replace({0}, {1}, {2})"},
            {"Right", "Right({0}, {1})"},
            {"RightTrim", "RTrim({0})"},
            {"Round", "Round({0}, {1})"},
            {"Second", "Second({0})"},
            {"SqSum", "Sum(({0}) ^ 2)"},
            {"StDev", "StDev({0})"},
            {"StDevP", "StDevP({0})"},
            {"Substring", "Mid({0}, {1}, {2})"},
            {"Subtract", "({0}) - ({1})"},
            {"Sum", "Sum({0})"},
            {"Text", "ToString({0})"},
            {"Today", "Today()"},
            {"Trunc", "Trunc({0}, {1})"},
            {"Upper", "UCase({0})"},
            {"Var", "Var({0})"},
            {"VarP", "VarP({0})"},
            {"Week", "DatePart(\"ww\", {0})"},
            {"Year", "Year({0})"}
        };

        /// <summary>
        /// Formats a function call in report expression syntax.
        /// </summary>
        /// <param name="functionName">
        /// Name of the semantic function.
        /// </param>
        /// <param name="args">
        /// Already converted arguments of the function.
        /// </param>
        /// <returns>
        /// Converted expression.
        /// </returns>
        internal static string FormatFunction(string functionName, string[] args)
        {
            if (functionName == null)
                throw new ArgumentNullException("functionName");
            if (args == null)
                throw new ArgumentNullException("args");

            // Unsupported names are passed through as Name(arg1, arg2), so the output stays well
            // formed even without a mapping.
            if (!IsFunctionSupported(functionName))
                return string.Format("{0}({1})", functionName, string.Join(", ", args));

            string format = SemanticRdlFunctionsMap[functionName];
            // Arguments fill placeholders by position, so args must contain at least as many
            // entries as the highest placeholder index plus one. Otherwise string.Format throws
            // FormatException. Extra arguments are ignored. Between uses {0} twice, as in ((low)
            // <= (x)) And ((x) <= (high)). Add with "a + b" and "c" gives (a + b) + (c), so the
            // parentheses keep the operator precedence of the arguments.
            return string.Format(format, args);
        }

        private static ExpressionInfo ConvertFunction(FunctionNode function, Entity baseEntity, Action<string> semanticFieldAction, 
            IEnumerable<string> parentPath)
        {
            if (function == null)
                throw new ArgumentNullException(nameof(function));

            // Each argument is converted independently with the same parent path, then rendered to
            // text before formatting.
            IEnumerable<string> arguments = function.Arguments.Select(
                arg => ConvertImpl(arg, baseEntity, semanticFieldAction, parentPath).ToString());
            return FormatFunction(function.FunctionName, arguments.ToArray());
        }
        #endregion

        #region Names

        private static bool IsAlphanumericName(string name)
        {
            // This is stricter than IsSimpleName: '@', '#' and space make a name non-alphanumeric.
            // Such names therefore get the Item form even though FormatName leaves them
            // unbracketed. char.IsLetter and char.IsDigit accept Unicode letters and digits, not
            // only ASCII.
            return name.All(symbol => char.IsLetter(symbol) || char.IsDigit(symbol) || symbol == Underscore);
        }

        private static bool IsSimpleName(string name)
        {
            // Letters, digits and the SimpleSymbols characters '@', '#', space and '_' are allowed
            // without brackets.
            return name.All(symbol => char.IsLetter(symbol)
                                    || char.IsDigit(symbol)
                                    || SimpleSymbols.Contains(symbol));
        }

        public static string FormatName(string name)
        {
             if (string.IsNullOrEmpty(name))
                  throw new ArgumentNullException(nameof(name));

            // Names with any other character are bracketed, so Unit-Price becomes [Unit-Price]
            // while Order Date is returned as is. Null or empty names throw before this check.
            if (!IsSimpleName(name))
                return string.Format("[{0}]", name);
            else
                return name;
        }

        #endregion
    }
}
