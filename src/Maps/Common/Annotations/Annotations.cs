using System;

namespace Maps.Common.Annotations
{
    /// <summary>
    /// Indicates that the marked parameter takes the name of a parameter of the calling method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InvokerParameterNameAttribute : Attribute 
    {
    }

    /// <summary>
    /// Indicates that the marked symbol is required to be localized - that it should have non-empty value.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizationRequiredAttribute : Attribute 
    {
        /// <summary>
        /// Construct a required localization attribute.
        /// </summary>
        public LocalizationRequiredAttribute() 
            : this(true)
        {
        }

        /// <summary>
        /// Construct a required localization attribute.
        /// </summary>
        /// <param name="required">Whether localization is required.</param>
        public LocalizationRequiredAttribute(bool required)
        {
            // The parameterless constructor passes true, so marking a symbol without an argument
            // means localization is required.
            Required = required;
        }

        /// <summary>
        ///     Specify whether localization for the symbol is required.
        /// </summary>
        public bool Required {get; private set;}
    }

    /// <summary>
    /// Indicates that the equality operator should not be applied to values of the marked type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public sealed class CannotApplyEqualityOperatorAttribute : Attribute
    {
    }

    /// <summary>
    /// When applied to a target attribute, specifies a requirement for any type marked
    /// with the target attribute to implement or inherit specific type or types.
    /// </summary>
    /// <example>
    /// [BaseTypeRequired(typeof(IComponent))] // Specify requirement
    /// public class ComponentAttribute : Attribute
    /// {}
    /// 
    /// [Component] // ComponentAttribute requires implementing IComponent interface
    /// public class MyComponent : IComponent
    /// {}
    /// </example>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    [BaseTypeRequired(typeof(Attribute))]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
        /// <summary>
        /// Construct a base type required attribute.
        /// </summary>
        /// <param name="baseType">The required base type.</param>
        public BaseTypeRequiredAttribute([NotNull] Type baseType)
        {
            // The BaseTypeRequired attribute marks the class as usable only on attribute types.
            BaseType = baseType;
        }

        /// <summary>
        ///     The base type.
        /// </summary>
        [NotNull]
        public Type BaseType { get; private set; }
    }

    /// <summary>
    /// Indicates that the value of the marked element can never be null.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
        AttributeTargets.Delegate | AttributeTargets.Field | AttributeTargets.Event)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the marked parameter is fully handled while the invoked method is running.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InstantHandleAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the marked method does not make observable state changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PureAttribute : Attribute
    {
    }
    /// <summary>
    /// Indicates that the marked method is a source template.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SourceTemplateAttribute : Attribute
    {
    }
}
