using System;

// ReSharper disable once CheckNamespace
namespace Maps.Common.Annotations {
    
    #region MVC attributes

    /// <summary>
    /// ASP.NET MVC attribute. If applied to a parameter, indicates that the value of the parameter
    /// is an URL of an area which points to a Master page.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcMasterAttribute : Attribute { }
    
    /// <summary>
    /// ASP.NET MVC attribute. Indicates that a parameter is an MVC model type. Use this attribute
    /// for custom wrappers similar to <c>System.Web.Mvc.Controller.View(String, Object)</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcModelTypeAttribute : Attribute { }
    
    /// <summary>
    /// ASP.NET MVC attribute. If applied to a parameter, indicates that the value of the parameter
    /// is an URL of an area which points to a Partial view.
    /// Use this attribute for custom wrappers similar to 
    /// <c>System.Web.Mvc.Controller.PartialView(String)</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcPartialViewAttribute : Attribute { }

    /// <summary>
    /// ASP.NET MVC attribute. Allows disabling inspections for MVC views within a class or a method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class AspMvcSuppressViewErrorAttribute : Attribute { }

    /// <summary>
    /// ASP.NET MVC attribute. Indicates that a parameter is an MVC display template.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcDisplayTemplateAttribute : Attribute { }

    /// <summary>
    /// ASP.NET MVC attribute. Indicates that a parameter is an MVC editor template. 
    /// Use this attribute for custom wrappers similar to 
    /// <c>System.ComponentModel.DataAnnotations.UIHintAttribute(System.String)</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcEditorTemplateAttribute : Attribute { }

    /// <summary>
    /// ASP.NET MVC attribute. Indicates that a parameter is an MVC template. 
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcTemplateAttribute : Attribute { }

    /// <summary>
    /// ASP.NET MVC attribute. If applied to a parameter, indicates that the value of the parameter
    /// is an URL of an area which points to a View.
    /// Use this attribute for custom wrappers similar to 
    /// <c>System.Web.Mvc.Controller.View(Object)</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcViewAttribute : Attribute { }

    /// <summary>    
    /// ASP.NET MVC attribute. When applied to a parameter of a method, indicates that this parameter 
    /// is an MVC view component name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcViewComponentAttribute : Attribute { }
 
    /// <summary>
    /// ASP.NET MVC attribute. When applied to a parameter of a method, indicates that this parameter 
    /// is an MVC view component view. 
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcViewComponentViewAttribute : Attribute { }
    
    /// <summary>    
    /// ASP.NET MVC attribute. When applied to a parameter of an attribute, 
    /// indicates that this parameter is an MVC action name.
    /// </summary>
    /// <example><code>
    /// [ActionName("Foo")]
    /// public ActionResult Login(string returnUrl) {
    ///   ViewBag.ReturnUrl = Url.Action("Foo"); // OK
    ///   return RedirectToAction("Bar"); // Error: Cannot resolve action
    /// }</code></example>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public sealed class AspMvcActionSelectorAttribute : Attribute { }
   
    #endregion
    
    #region Braces

    /// <summary>    
    /// Razor attribute. Indicates that the marked parameter or method is a Razor section. 
    /// Use this attribute for custom wrappers similar to
    /// <c>System.Web.WebPages.WebPageBase.RenderSection(String)</c>.
    /// </summary>    
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class RazorSectionAttribute : Attribute { }

    /// <summary>
    /// Indicates how a method, constructor or property accesses the content of a collection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Constructor |
                    AttributeTargets.Method |
                    AttributeTargets.Property)]
    public sealed class CollectionAccessAttribute : Attribute
    {
        /// <summary>
        /// Initializes the <see cref="CollectionAccessAttribute" /> instance.
        /// </summary>
        /// <param name="collectionAccessType">Specifies a type of access to collection content.</param>
        public CollectionAccessAttribute(CollectionAccessType collectionAccessType) {
            // Assigned only here; the private setter means nothing outside the class can change
            // the value afterwards.
            CollectionAccessType = collectionAccessType;
        }

        /// <summary>
        /// Holds a combination of CollectionAccessType flags, so test it with bitwise checks rather
        /// than equality with a single member.
        /// </summary>
        public CollectionAccessType CollectionAccessType {
            get; private set;
        }
    }

    /// <summary>
    /// Describes the kind of access to a collection's content.
    /// </summary>
    [Flags]
    public enum CollectionAccessType
    {
        /// <summary>
        /// Zero means no flag bit is set. HasFlag(None) is true for every value, so test for None
        /// with ==.
        /// </summary>
        None = 0,
        /// <summary>
        /// Each base member takes its own bit (1, 2, 4), so flags can be combined without clashing.
        /// </summary>
        Read = 1,
        ModifyExistingContent = 2,
        /// <summary>
        /// Includes the ModifyExistingContent bit: 2 | 4 = 6. A check for ModifyExistingContent
        /// therefore also matches UpdatedContent.
        /// </summary>
        UpdatedContent = ModifyExistingContent | 4
    }

    /// <summary>
    /// Indicates that the marked method is an assertion method.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class AssertionMethodAttribute : Attribute { }

    /// <summary>
    /// Indicates the condition parameter of the assertion method. 
    /// The method itself should be marked by <see cref="AssertionMethodAttribute" />.
    /// The mandatory argument of the attribute is the assertion type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AssertionConditionAttribute : Attribute
    {
        /// <summary>
        /// Initializes new instance of <see cref="AssertionConditionAttribute" /> 
        /// </summary>
        /// <param name="conditionType">Specifies condition type</param>
        public AssertionConditionAttribute(AssertionConditionType conditionType) {
            // Assigned only here; the private setter keeps the condition fixed once the attribute
            // is built.
            ConditionType = conditionType;
        }

        /// <summary>
        /// Names the kind of check that the marked parameter takes part in.
        /// </summary>
        public AssertionConditionType ConditionType {
            get; private set;
        }
    }

    /// <summary>
    /// Describes a type of condition expression for the <see cref="AssertionConditionAttribute" />.
    /// </summary>
    public enum AssertionConditionType
    {
        /// <summary>
        /// No explicit values, so they count up from 0 in declaration order (IS_TRUE 0 to
        /// IS_NOT_NULL 3). Reordering changes the numbers.
        /// </summary>
        IS_TRUE,
        IS_FALSE,
        IS_NULL,
        IS_NOT_NULL
    }

    /// <summary>
    /// Indicates that the marked method unconditionally terminates control flow execution.
    /// For example, it could unconditionally throw an exception.
    /// </summary>
    [Obsolete("Use [ContractAnnotation('=> halt')] instead")]
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class TerminatesProgramAttribute : Attribute { }

    /// <summary>
    /// Indicates that the marked method builds a LINQ-like query and passes its input through.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class LinqTunnelAttribute : Attribute { }

    #endregion

    /// <summary>
    /// Describes how a symbol is implicitly used.
    /// </summary>
    [Flags]
    public enum ImplicitUseKindFlags
    {
        /// <summary>
        /// Refers to members declared after it, which C# allows for enum constants. Its value is 1
        /// | 2 | 4 = 7, so it leaves out InstantiatedNoFixedConstructorSignature.
        /// </summary>
        Default = Access | Assign | InstantiatedWithFixedConstructorSignature,
        Access = 1,
        Assign = 2,
        InstantiatedWithFixedConstructorSignature = 4,
        /// <summary>
        /// Bit 8 is the only flag outside Default. It has to be added explicitly where it is
        /// wanted.
        /// </summary>
        InstantiatedNoFixedConstructorSignature = 8
    }

    /// <summary>
    /// Describes which parts of a symbol are implicitly used.
    /// </summary>
    [Flags]
    public enum ImplicitUseTargetFlags
    {
        /// <summary>
        /// Same value as Itself (1). WithMembers below is 1 | 2 = 3.
        /// </summary>
        Default = Itself,
        Itself = 1,
        Members = 2,
        WithMembers = Itself | Members
    }

    /// <summary>
    /// Parameter-only marker with no state. It has an effect only through tools that look for it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class NoEnumerationAttribute : Attribute { }

    /// <summary>
    /// Indicates that the marked parameter is a regular expression pattern.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RegexPatternAttribute : Attribute { }

    /// <summary>
    /// XAML attribute. Indicates the type that has <c>ItemsSource</c> property and should be treated
    /// as <c>ItemsControl</c>-derived type, to enable inner control properties resolving and 
    /// <c>ItemsSource</c> enumerable type inference accordingly.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class XamlItemsControlAttribute : Attribute { }

    /// <summary>
    /// XAML attribute. Indicates the property of some <c>BindingBase</c>-derived type, that 
    /// is used to bind some item of <c>ItemsControl</c>-derived type. This annotation will 
    /// enable the <c>DataContext</c> type resolving for XAML bindings for such properties.
    /// </summary>
    /// <remarks>
    /// Property should have the tree ancestor of the <c>ItemsControl</c> type or 
    /// marked with the <see cref="XamlItemsControlAttribute"/> attribute.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class XamlItemBindingOfItemsControlAttribute : Attribute { }

    /// <summary>
    /// Marker with no state, valid on methods and properties.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class AspDataFieldAttribute : Attribute { }

    /// <summary>
    /// Same targets as AspDataFieldAttribute and also without state; the two are separate types, so
    /// tools can tell them apart.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property)]
    public sealed class AspDataFieldsAttribute : Attribute { }

    /// <summary>
    /// Property-only marker with no state.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AspMethodPropertyAttribute : Attribute { }

    /// <summary>
    /// Property-only. Unlike most markers here, it carries one value, fixed at construction.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AspTypePropertyAttribute : Attribute
    {
        /// <summary>
        /// There is no parameterless constructor, so every use has to state the flag.
        /// </summary>
        public AspTypePropertyAttribute(bool createConstructorReferences) {
            CreateConstructorReferences = createConstructorReferences;
        }

        /// <summary>
        /// Private setter: the value stays as passed to the constructor.
        /// </summary>
        public bool CreateConstructorReferences {
            get; private set;
        }
    }

    /// <summary>
    /// Razor attribute. Indicates that the marked method declares a Razor helper. Use this attribute
    /// for custom wrappers similar to 
    /// <c>System.Web.WebPages.WebPageBase.RenderSection(String)</c> or 
    /// <c>System.Web.WebPages.HtmlHelper.RenderPartial(String)</c>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorHelperCommonAttribute : Attribute { }   

    /// <summary>
    /// Razor attribute. Indicates that the property which holds the attributed value is a Razor layout page.
    /// Use this attribute for custom wrappers similar to
    /// <c>System.Web.WebPages.WebPage.Layout</c>
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RazorLayoutAttribute : Attribute { }
    
    /// <summary>
    /// Method-only marker with no state.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorWriteLiteralMethodAttribute : Attribute { }

    /// <summary>
    /// Method-only marker with no state, separate from RazorWriteLiteralMethodAttribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RazorWriteMethodAttribute : Attribute { }

    /// <summary>
    /// Parameter-only counterpart of the two method markers above.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class RazorWriteMethodParameterAttribute : Attribute { }
}
