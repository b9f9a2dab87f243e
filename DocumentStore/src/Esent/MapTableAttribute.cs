/*
 * Attaches a name string to a class or struct; the constructor stores it unchecked, and it stays
 * read-only afterward.
 */
using System;

namespace CaltaBex.Esent
{
    [AttributeUsage (AttributeTargets.Class | AttributeTargets.Struct)]
    internal class MapTableAttribute : Attribute
    {
        public string Name { get; private set; }

        public MapTableAttribute (string name)
        {
            Name = name;
        }
    }
}
