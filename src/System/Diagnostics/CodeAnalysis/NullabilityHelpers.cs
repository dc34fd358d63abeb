using System;
using System.Diagnostics.CodeAnalysis;


namespace System.Diagnostics.CodeAnalysis
{
    /// <summary>Specifies that an output will not be null even if the corresponding type allows it.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, AllowMultiple = true)]
    sealed class NotNullAttribute : Attribute
    {
        /// <summary>Initializes the attribute.</summary>
        public NotNullAttribute()
        {
        }
    }

    /// <summary>Specifies that when a method returns <see cref="ReturnValue"/>, the parameter will not be null even if the corresponding type allows it.</summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    sealed class NotNullWhenAttribute : Attribute
    {
        /// <summary>Initializes the attribute.</summary>
        /// <param name="returnValue">The return value condition.</param>
        public NotNullWhenAttribute(bool returnValue) => ReturnValue = returnValue;

        /// <summary>Gets the return value condition.</summary>
        public bool ReturnValue { get; }
    }

    /// <summary>Specifies that the output may be null even if the corresponding type disallows it.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter | AttributeTargets.ReturnValue, Inherited = false)]
    sealed class MaybeNullAttribute : Attribute
    {
        /// <summary>Initializes the attribute.</summary>
        public MaybeNullAttribute()
        {
        }
    }

    /// <summary>Specifies that the input value should be considered not null even if the type allows it.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Parameter, Inherited = false)]
    sealed class AllowNullAttribute : Attribute
    {
        /// <summary>Initializes the attribute.</summary>
        public AllowNullAttribute()
        {
        }
    }

    /// <summary>Specifies that execution does not continue if the method returns.</summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = false)]
    class DoesNotReturnIfAttribute : Attribute
    {
        /// <summary>Initializes the attribute.</summary>
        /// <param name="parameterValue">The condition parameter value. Code after the method will only execute there is another parameter value.</param>
        public DoesNotReturnIfAttribute(bool parameterValue) => ParameterValue = parameterValue;

        /// <summary>Gets the condition parameter value.</summary>
        public bool ParameterValue { get; }
    }
}
