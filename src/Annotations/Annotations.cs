using System;

namespace Rendario.Applications.Perseus.Plugin.LA.ViewModels.Annotations
{
    /// <summary>
    /// Indicates that marked element should be localized or not.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// Initializes new instance of LocalizationRequiredAttribute.
        /// </summary>
        public LocalizationRequiredAttribute() : this(true)
        {            
        }

        /// <summary>
        /// Initializes new instance of LocalizationRequiredAttribute.
        /// </summary>
        /// <param name="required"><c>true</c> if element should be localized; otherwise, <c>false</c>.</param>
        public LocalizationRequiredAttribute(bool required)
        {
            // The single-parameter constructor is the one that sets this value; the parameterless
            // constructor passes true.
            Required = required;
        }

        /// <summary>
        /// Indicates that marked element should be localized or not.
        /// </summary>
        public bool Required { get; private set; }
    }

    /// <summary>
    /// Indicates that the marked parameter is used only during the call of the method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
    public sealed class InstantHandleAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the marked method has no side effects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public sealed class PureAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that an attribute may only be applied to types derived from the given base type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    [BaseTypeRequired(typeof(Attribute))]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
        /// <summary>
        /// Stores the base type that any attribute marked with this one must derive from.
        /// </summary>
        public BaseTypeRequiredAttribute([NotNull] Type baseType)
        {
            BaseType = baseType;
        }

        [NotNull] public Type BaseType { get; private set; }
    }

    /// <summary>
    /// Indicates that the value of the marked element could never be <c>null</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property | AttributeTargets.Delegate | AttributeTargets.Field, AllowMultiple = false, Inherited = true)]
    public sealed class NotNullAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that a parameter is a path to a file or a folder within a web project.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class PathReferenceAttribute : Attribute
    {
    }

    /// <summary>
    /// A flags enum, so values combine bitwise. Default is Access, Assign and
    /// InstantiatedWithFixedConstructorSignature, which is 7.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Default is defined before its members, which C# allows for enum constants.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,

        /// <summary>Targeted element was Accessed.</summary>
        Access = 1,

        /// <summary>Targeted element was Assigned, Sets or otherwise Initialized.</summary>
        Assign = 2,

        /// <summary>
        /// Targeted element was Instantiated using a fixed constructor signature.
        /// </summary>
        InstantiatedWithFixedConstructorSignature = 4,

        /// <summary>
        /// Targeted element was Instantiated without a fixed constructor signature.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8
    }

    /// <summary>
    /// Specifies which elements are considered to be used implicitly.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Default equals Itself, which is 1. WithMembers is 3.
        /// </summary>
        Default = Itself,

        /// <summary>
        /// The marked element itself.
        /// </summary>
        Itself = 1,

        /// <summary>
        /// The members of the marked element.
        /// </summary>
        Members = 2,

        /// <summary>
        /// The marked element and its members.
        /// </summary>
        WithMembers = Itself | Members
    }

    /// <summary>
    /// Marks a parameter that is meant to receive the name of the calling member's parameter.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
    public sealed class InvokerParameterNameAttribute : Attribute
    {
    }

    /// <summary>
    /// ASP.Net MVC attribute. When applied to a parameter or property,
    /// indicates that it is an MVC action selector.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public sealed class AspMvcActionSelectorAttribute : Attribute { }

    /// <summary>
    /// ASP.Net MVC attribute. Indicates that a parameter is an MVC partial view name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcPartialViewAttribute : PathReferenceAttribute { }

    /// <summary>
    /// ASP.Net MVC attribute. Allows disabling inconsistent action view name warnings for an action.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class)]
    public sealed class AspMvcSupressViewErrorAttribute : Attribute { }

    /// <summary>
    /// ASP.Net MVC attribute. Indicates that a parameter is an MVC display template name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcDisplayTemplateAttribute : Attribute { }

    /// <summary>
    /// ASP.Net MVC attribute. Indicates that a parameter is an MVC editor template name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcEditorTemplateAttribute : Attribute { }

    /// <summary>
    /// ASP.Net MVC attribute. Indicates that a parameter is an MVC template name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcTemplateAttribute : Attribute { }

    /// <summary>
    /// ASP.Net MVC attribute. Indicates that a parameter is an MVC view name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcViewAttribute : PathReferenceAttribute { }

    /// <summary>
    /// ASP.Net MVC attribute. Indicates that a parameter is an MVC master page name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcMasterAttribute : Attribute { }

    /// <summary>
    /// ASP.Net MVC attribute. Indicates that a parameter is an MVC model type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcModelTypeAttribute : Attribute { }

    /// <summary>
    /// Razor attribute. Indicates that a parameter or a method is a Razor section name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = true)]
    public sealed class RazorSectionAttribute : Attribute { }

    /// <summary>
    /// ASP.Net MVC attribute. Specifies a format used to locate views.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AspMvcViewLocationFormatAttribute : Attribute
    {
        /// <summary>
        /// The format argument is accepted but not stored.
        /// </summary>
        public AspMvcViewLocationFormatAttribute(string format) { }
    }

    /// <summary>
    /// ASP.Net MVC attribute. Specifies a format used to locate master pages.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AspMvcMasterLocationFormatAttribute : Attribute
    {
        public AspMvcMasterLocationFormatAttribute(string format) { }
    }

    /// <summary>
    /// ASP.Net MVC attribute. Specifies a format used to locate partial views.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AspMvcPartialViewLocationFormatAttribute : Attribute
    {
        public AspMvcPartialViewLocationFormatAttribute(string format) { }
    }

    /// <summary>
    /// ASP.Net MVC attribute. Specifies a format used to locate views in areas.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AspMvcAreaViewLocationFormatAttribute : Attribute
    {
        public AspMvcAreaViewLocationFormatAttribute(string format) { }
    }

    /// <summary>
    /// ASP.Net MVC attribute. Specifies a format used to locate master pages in areas.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AspMvcAreaMasterLocationFormatAttribute : Attribute
    {
        public AspMvcAreaMasterLocationFormatAttribute(string format) { }
    }

    /// <summary>
    /// ASP.Net MVC attribute. Specifies a format used to locate partial views in areas.
    /// </summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class AspMvcAreaPartialViewLocationFormatAttribute : Attribute
    {
        public AspMvcAreaPartialViewLocationFormatAttribute(string format) { }
    }

    /// <summary>
    /// Indicates that the marked method builds a string from a format pattern and arguments.
    /// The name of the parameter holding the format string is passed to the constructor.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class StringFormatMethodAttribute : Attribute
    {
        /// <summary>
        /// Records the name of the format-string parameter so tooling can check the arguments
        /// against it.
        /// </summary>
        public StringFormatMethodAttribute(string formatParameterName) =>
            FormatParameterName = formatParameterName;

        public string FormatParameterName { get; private set; }
    }
}
