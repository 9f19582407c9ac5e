namespace System.Diagnostics.CodeAnalysis;

/// <summary>Specifies that the method will not return if the associated <see cref="bool"/> parameter is passed the specified value.</summary>
/// <remarks>
/// <para>
/// The method or property can be annotated with either <see cref="DoesNotReturnIfAttribute"/> or <see cref="DoesNotReturnAttribute"/>
/// but not both.
/// </para>
/// <para>
/// Annotating a method or property with these attributes only has an impact on source code that consumes the annotated APIs,
/// providing more information to the compiler so that it may reason better about the program's behavior.
/// It has no impact on the actual annotated code itself, which is unaffected; the workload therefore assumes no responsibility
/// for validating that annotated members never return or don't return.
/// </para>
/// </remarks>
[AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
internal class DoesNotReturnIfAttribute : Attribute
{
    /// <summary>Initializes the attribute with the specified parameter value.</summary>
    /// <param name="parameterValue">
    /// The condition parameter value. Code after the method will be considered unreachable by diagnostics if the argument
    /// to the associated parameter matches this value.
    /// </param>
    public DoesNotReturnIfAttribute(bool parameterValue) => ParameterValue = parameterValue;

    /// <summary>Gets the condition parameter value.</summary>
    public bool ParameterValue { get; }
}
