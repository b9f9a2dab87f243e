/*
 * Declares two sealed marker attributes with no members, so only their presence carries meaning.
 * The first may be placed on assemblies, modules, classes, structs, enums, methods, fields,
 * interfaces and delegates. The second may be placed only on classes, structs, enums and
 * interfaces.
 */
namespace SmartAssembly.Attributes {
	using System;

	[global::System.AttributeUsage(global::System.AttributeTargets.Assembly | global::System.AttributeTargets.Module | global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Method | global::System.AttributeTargets.Field | global::System.AttributeTargets.Interface | global::System.AttributeTargets.Delegate)]
	public sealed class DoNotObfuscateAttribute : global::System.Attribute 
	{
	}

	[global::System.AttributeUsage(global::System.AttributeTargets.Class | global::System.AttributeTargets.Struct | global::System.AttributeTargets.Enum | global::System.AttributeTargets.Interface)]
	public sealed class DoNotObfuscateTypeAttribute : global::System.Attribute 
	{
	}
}
