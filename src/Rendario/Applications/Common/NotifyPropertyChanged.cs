using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.Serialization;

namespace Rendario.Applications.Common
{
    /// <summary>
    /// Helper class available to simplify raising <see cref="NotifyPropertyChanged.PropertyChanged"/> event
    /// using property expressions. The event can be raised only by the containing type and its descendants.
    /// </summary>
    [DataContract(IsReference = true)]
    public class NotifyPropertyChanged : INotifyPropertyChanged
    {
        /// <summary>
        /// Raises <see cref="PropertyChanged"/> for the property referenced by <paramref name="propertyExpresion"/>.
        /// </summary>
        protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpresion)
        {
            // The cast throws when the lambda body is not a plain member access such as "() =>
            // Name".
            var memberExpression = (MemberExpression)propertyExpresion.Body;
            OnPropertyChanged(memberExpression.Member.Name);
        }

        protected void OnNestedPropertyChanged<T>(Expression<Func<T>> nestingObjectPropertyExpresion,
            PropertyChangedEventArgs nestedPropertyEventArgs)
        {
            var memberExpression = (MemberExpression)nestingObjectPropertyExpresion.Body;
            // The raised name is the nesting property and the nested name joined by a dot, e.g.
            // "Stage" and "X" give "Stage.X".
            OnNestedPropertyChanged(memberExpression.Member.Name + "." + nestedPropertyEventArgs.PropertyName,
                                    nestedPropertyEventArgs);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first avoids a race with a handler being removed between the
            // null check and the call.
            var propChange = PropertyChanged;
            propChange?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected void OnNestedPropertyChanged(string propertyName, PropertyChangedEventArgs nestedPropertyEventArgs)
        {
            var propChange = PropertyChanged;
            propChange?.Invoke(this, new NestedPropertyChangedEventArgs(propertyName, nestedPropertyEventArgs));
        }

        /// <summary>
        /// Raises the destination property change when args names the source property; the return
        /// value tells the caller whether it matched.
        /// </summary>
        protected bool ForwardPropertyChanged<T, U>(PropertyChangedEventArgs args,
            Expression<Func<T>> srcPropertyExpresion, Expression<Func<U>> destPropertyExpresion)
        {
            if (args.IsProperty(srcPropertyExpresion))
            {
                OnPropertyChanged(destPropertyExpresion);
                return true;
            }

            return false;
        }

        /// <summary>
        /// When a nested object reports a change of one of its properties, this method
        /// forwards the event copying everything after the nested object's name, e.g. when srcNestingPropertyExpresion
        /// is "() => a", destNestingPropertyExpresion is "() => b" and args.PropertyName == "a.nestedProperty",
        /// then the event is raised on this object as "b.nestedProperty".
        /// </summary>
        protected bool ForwardNestedPropertyChanged<T, U>(PropertyChangedEventArgs args,
            Expression<Func<T>> srcNestingPropertyExpresion, Expression<Func<U>> destNestingPropertyExpresion)
        {
            if (args.IsNestedPropertyOf(srcNestingPropertyExpresion))
            {
                // IsNestedPropertyOf has already required a dot after a non-empty first segment,
                // so the else branch only runs if that check changes.
                int firstDot = args.PropertyName.IndexOf(".");
                if (firstDot > 0) // can not be 0
                {
                    string propertyName = ((MemberExpression)destNestingPropertyExpresion.Body).Member.Name +
                                          args.PropertyName.Substring(firstDot);
                    // Nested args are passed on unchanged so listeners further up can still reach
                    // the innermost event.
                    if (args is NestedPropertyChangedEventArgs)
                    {
                        OnNestedPropertyChanged(propertyName, ((NestedPropertyChangedEventArgs)args).NestedArgs);
                    }
                    else
                    {
                        OnPropertyChanged(propertyName);
                    }

                    return true;
                }
                else
                {
                    throw new Exception("Cannot find '.' inside PropertyName: " + args.PropertyName);
                }
            }

            return false;
        }

        /// <summary>
        /// Raised when a property value changes.
        /// </summary>
        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;
    }

    public static class PropertyChangedExtensions
    {
        /// <summary>
        /// Checks whether <see cref="PropertyChangedEventArgs.PropertyName"/> equals the name of the property
        /// referenced by the property expression.
        /// </summary>
        public static bool IsProperty<T>(this PropertyChangedEventArgs args, Expression<Func<T>> propertyExpresion)
        {
            var memberExpression = (MemberExpression)propertyExpresion.Body;
            return memberExpression.Member.Name == args.PropertyName;
        }

        /// <summary>
        /// Seperates \PropertyName as [segment](\.[segment])*
        /// and checks that both statements are true
        /// <example>
        /// 1. property name has more than one segment.
        /// 2. first segment is equal to property name in expression.
        /// </example>
        /// </summary>
        public static bool IsNestedPropertyOf<T>(this PropertyChangedEventArgs args,
            Expression<Func<T>> nestingObjectPropertyExpresion)
        {
            // A leading dot gives 0 and no dot gives -1; both count as not nested.
            int firstDot = args.PropertyName?.IndexOf(".") ?? -1;
            if (firstDot > 0)
            {
                var memberExpression = (MemberExpression)nestingObjectPropertyExpresion.Body;
                // Only the first segment is compared, so "a.b.c" is nested in "a" but not in "b".
                return args.PropertyName.Substring(0, firstDot) ==
                       memberExpression.Member.Name; // compare first property in chain else ignore
            }

            // property names segment must be separated by '.' and first segment must equal to desired object name
            return false;
        }
    }

    /// <summary>
    /// Distinguish between ordinary <see cref="PropertyChangedEventArgs"/> and nesting type for giving an ability
    /// to invoke proper event forwarding overloads in <see cref="NotifyPropertyChanged"/>
    /// </summary>
    public class NestedPropertyChangedEventArgs : PropertyChangedEventArgs
    {
        /// <summary>
        /// Keeps the original nested event alongside the combined dotted name.
        /// </summary>
        public NestedPropertyChangedEventArgs(string propertyName, PropertyChangedEventArgs nestedArgs)
            : base(propertyName) { NestedArgs = nestedArgs; }

        public PropertyChangedEventArgs NestedArgs { get; private set; }
    }
}
