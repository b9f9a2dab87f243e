/*
 * Turns binding strings of the form "[METHOD] Element[.Name]" into one binding per HTTP method
 * when the attribute is built. GetBinding then resolves a parameter's source by trying the exact
 * method first, then "*", and finally a default. For example, "POST Form.user" maps POST to Form
 * with name "user", and "Query" maps "*" to Query with no name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Owin.Routing
{
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class BindingsAttribute : Attribute
    {
        /// <summary>
        /// Keys are HTTP methods compared case-insensitively, with "*" standing for any method.
        /// </summary>
        private readonly IDictionary<string, ParameterBinding> _bindings = new Dictionary<string, ParameterBinding>(StringComparer.OrdinalIgnoreCase);

        public BindingsAttribute(params string[] bindings)
        {
            foreach (var source in bindings)
            {
                if (String.IsNullOrWhiteSpace(source))
                    continue;

                // A null separator splits on whitespace. Two or more tokens give a method and a
                // value, and any tokens after the second are ignored.
                var tokens = source.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                    continue;

                string method = tokens.Length > 1 ? tokens[0] : "*";
                string value = tokens.Length > 1 ? tokens[1] : tokens[0];

                tokens = value.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
                RequestElement element;
                // An entry whose element part fails the case-insensitive enum parse is skipped.
                if (!Enum.TryParse<RequestElement>(tokens[0], true, out element))
                    continue;

                string name = tokens.Length > 1 ? tokens[1] : String.Empty;

                var binding = new ParameterBinding(method, element, name);
                // When a method repeats, the first entry wins.
                if (!_bindings.ContainsKey(method))
                    _bindings.Add(method, binding);
            }
        }

        internal ParameterBinding GetBinding(string method, string parameterName)
        {
            ParameterBinding binding;

            if (method != null && this._bindings.TryGetValue(method, out binding))
            {
                // An empty name means the parameter is bound by its own name, so a new binding
                // carries parameterName.
                if (!String.IsNullOrWhiteSpace(binding.Name))
                    return binding;

                else return new ParameterBinding(method, binding.Source, parameterName);
            }

            if (this._bindings.TryGetValue("*", out binding))
            {
                if (!String.IsNullOrWhiteSpace(binding.Name))
                    return binding;

                else return new ParameterBinding(method, binding.Source, parameterName);
            }

            // When no entry matches, POST reads from Form and every other method reads from Query.
            var source = method.Equals("POST", StringComparison.OrdinalIgnoreCase) ?
                RequestElement.Form : RequestElement.Query;

            return new ParameterBinding(method, source, parameterName);
        }

        public override string ToString()
        {
            return String.Join(";", _bindings.Select(e => e.Value.ToString()).ToArray());
        }
    }
}
