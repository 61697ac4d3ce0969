// ReSharper disable All
// ReSharper disable CheckNamespace

using System;

namespace SitStand.Annotations
{
	/// <summary>
	///     ImplicitUseKindFlags modifiers.
	/// </summary>
	[Flags]
	public enum ImplicitUseKindFlags
	{
		/// <summary>
		/// Default is declared before the flags it combines, which C# allows. Its value is 1 | 2 |
		/// 4 = 7, so flag 8 is not part of the default.
		/// </summary>
		Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

		/// <summary>
		///     Only entity marked with attribute considered used.
		/// </summary>
		Access = 1,

		/// <summary>
		///     Indicates implicit assignment to a member.
		/// </summary>
		Assign = 2,

		/// <summary>
		///     Indicates implicit instantiation of a type with fixed constructor signature.
		///     That means any unused constructor parameters won't be reported as such.
		/// </summary>
		InstantiatedWithFixedConstructorSignature = 4,

		/// <summary>
		///     Indicates implicit instantiation of a type.
		/// </summary>
		InstantiatedNoFixedConstructorSignature = 8
	}

	/// <summary>
	///     Specify what is considered to be used implicitly when marked
	///     with MeansImplicitUseAttribute or UsedImplicitlyAttribute.
	/// </summary>
	[Flags]
	public enum ImplicitUseTargetFlags
	{
		/// <summary>
		/// Default is just Itself, value 1, so members are not covered unless Members or
		/// WithMembers, value 3, is chosen.
		/// </summary>
		Default = Itself,

		/// <summary>
		///     Mark attribute's target type as used when it's used.
		/// </summary>
		Itself = 1,

		/// <summary>
		///     Members of entity marked with attribute are considered used.
		/// </summary>
		Members = 2,

		/// <summary>
		///     Entity marked with attribute and all its members considered used.
		/// </summary>
		WithMembers = Itself | Members
	}

	/// <summary>
	///     The marked symbol is used implicitly (by reflection or by an outside library).
	/// </summary>
	[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
	public sealed class UsedImplicitlyAttribute : Attribute
	{
	}

	/// <summary>
	///     Symbols marked with the marked attribute are used implicitly.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.GenericParameter, AllowMultiple = false, Inherited = true)]
	public sealed class MeansImplicitUseAttribute : Attribute
	{
	}

	/// <summary>
	///     The marked parameter or member is a path to a file or folder.
	/// </summary>
	[AttributeUsage(AttributeTargets.Parameter | AttributeTargets.Method)]
	public class PathReferenceAttribute : Attribute
	{
	}

	/// <summary>
	///     The value of the marked element can never be null.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
	public sealed class NotNullAttribute : Attribute
	{
	}

	/// <summary>
	///     The method raises PropertyChanged for the property named in its string parameter.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method)]
	public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
	{
	}
}
