/*
 * Declares an empty, sealed marker attribute that may be applied to assemblies, modules, types,
 * methods and fields; it holds no data or logic.
 */
using System;

namespace SmartAssembly.Attributes
{
	[AttributeUsage(AttributeTargets.Delegate | AttributeTargets.Interface | AttributeTargets.Field | AttributeTargets.Method | AttributeTargets.Enum | AttributeTargets.Struct | AttributeTargets.Class | AttributeTargets.Module | AttributeTargets.Assembly)]
	public sealed class DoNotObfuscateAttribute : Attribute
	{
	}
}
