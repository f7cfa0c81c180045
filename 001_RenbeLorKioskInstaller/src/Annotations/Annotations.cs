using System;
using System.Diagnostics.CodeAnalysis;

namespace RenbeLor.KioskInstaller.Annotations
{
    /// <summary>
    /// Indicates that marked element should be localized or not.
    /// </summary>
    /// <example>
    /// <code>
    /// [LocalizationRequiredAttribute(true)]
    /// class Foo {
    ///   string str = "my string"; // Warning: Localizable string
    /// }
    /// </code>
    /// </example>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// A bare [LocalizationRequired] means localization is required.
        /// </summary>
        public LocalizationRequiredAttribute() : this(true)
        {
        }

        public LocalizationRequiredAttribute(bool required) => Required = required;

        public bool Required { get; }
    }


    /// <summary>
    /// Indicates that the value of the marked type (or its derivatives)
    /// cannot be compared using '==' or '!=' operators and <c>Equals()</c>
    /// should be used instead. However, using '==' or '!=' for comparison
    /// with <c>null</c> is always permitted.
    /// </summary>
    /// <example><code>
    /// [CannotApplyEqualityOperator]
    /// class NoEquality { }
    /// class UsesNoEquality {
    ///   void Test() {
    ///     var ca1 = new NoEquality();
    ///     var ca2 = new NoEquality();
    ///     if (ca1 != null) { // OK
    ///       bool condition = ca1 == ca2; // Warning
    ///     }
    ///   }
    /// }
    /// </code></example>
    [AttributeUsage(
        AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Struct)]
    public sealed class CannotApplyEqualityOperatorAttribute : Attribute { }

    /// <summary>
    /// When applied to a target attribute, specifies a requirement for any type marked
    /// with the target attribute to implement or inherit specific type or types.
    /// </summary>
    /// <example><code>
    /// [BaseTypeRequired(typeof(IComponent)] // Specify requirement
    /// public class ComponentAttribute : Attribute { }
    /// 
    /// [Component] // ComponentAttribute requires implementing IComponent interface
    /// public class MyComponent : IComponent { }
    /// </code></example>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    [BaseTypeRequired(typeof(Attribute))]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
        /// <summary>
        /// The attribute is applied to itself with typeof(Attribute), so any class it marks must
        /// derive from Attribute.
        /// </summary>
        public BaseTypeRequiredAttribute([NotNull] Type baseType) =>
            BaseType = baseType;

        [NotNull]
        public Type BaseType { get; }
    }

#pragma warning disable CS1591
    /// <summary>
    /// CS1591 is disabled so these undocumented members raise no missing-XML-doc warning. These
    /// attributes have no runtime behaviour; they only add metadata that tooling can read.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InstantHandleAttribute : Attribute
    {
        public InstantHandleAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PureAttribute : Attribute
    {
        public PureAttribute() { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SourceTemplateAttribute : Attribute
    {
        public SourceTemplateAttribute() { }
    }

    /// <summary>
    /// AllowMultiple lets one parameter, property or field name several value providers.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = true)]
    public sealed class ValueProviderAttribute : Attribute
    {
        /// <summary>
        /// Name is marked NotNull, but the constructor does not check it, so a null argument is
        /// stored as is.
        /// </summary>
        public ValueProviderAttribute([NotNull] string name) => Name = name;

        [NotNull]
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class InvokerParameterNameAttribute : Attribute
    {
        public InvokerParameterNameAttribute() { }
    }

    /// <summary>
    /// The six AspMvc location-format attributes share one shape. Each holds a single format string
    /// and can be repeated on an assembly, property or field.
    /// </summary>
    [AttributeUsage(
        AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = true)]
    public sealed class AspMvcAreaMasterLocationFormatAttribute : Attribute
    {
        /// <summary>
        /// Format is stored unchecked. Nothing here validates its contents.
        /// </summary>
        public AspMvcAreaMasterLocationFormatAttribute([NotNull] string format) =>
            Format = format;

        [NotNull]
        public string Format { get; }
    }

    [AttributeUsage(
        AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = true)]
    public sealed class AspMvcAreaPartialViewLocationFormatAttribute : Attribute
    {
        public AspMvcAreaPartialViewLocationFormatAttribute([NotNull] string format) =>
            Format = format;

        [NotNull]
        public string Format { get; }
    }

    [AttributeUsage(
        AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = true)]
    public sealed class AspMvcAreaViewLocationFormatAttribute : Attribute
    {
        public AspMvcAreaViewLocationFormatAttribute([NotNull] string format) =>
            Format = format;

        [NotNull]
        public string Format { get; }
    }

    [AttributeUsage(
        AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = true)]
    public sealed class AspMvcMasterLocationFormatAttribute : Attribute
    {
        public AspMvcMasterLocationFormatAttribute([NotNull] string format) =>
            Format = format;

        [NotNull]
        public string Format { get; }
    }

    [AttributeUsage(
        AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = true)]
    public sealed class AspMvcPartialViewLocationFormatAttribute : Attribute
    {
        public AspMvcPartialViewLocationFormatAttribute(
            [NotNull] string format) => Format = format;

        [NotNull]
        public string Format { get; }
    }

    [AttributeUsage(
        AttributeTargets.Assembly | AttributeTargets.Property | AttributeTargets.Field,
        AllowMultiple = true)]
    public sealed class AspMvcViewLocationFormatAttribute : Attribute
    {
        public AspMvcViewLocationFormatAttribute([NotNull] string format) =>
            Format = format;

        [NotNull]
        public string Format { get; }
    }
#pragma warning restore 1591
}
