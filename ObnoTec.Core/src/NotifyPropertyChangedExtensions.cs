/*
 * Gets a property's name from a lambda such as () => Name or x => x.Name, and tests
 * PropertyChanged arguments against it, so callers need no string literals.
 */
using System.ComponentModel;
using System.Linq.Expressions;

namespace ObnoTec;

public static class NotifyPropertyChangedExtensions
{
    public static string GetPropertyName<T>(Expression<Func<T>> property) => GetMemberName(property.Body);

    public static string GetPropertyName<T>(Expression<Func<T, object>> property) => GetMemberName(property.Body);

    public static bool Is<T>(this PropertyChangedEventArgs e, Expression<Func<T, object>> property)
    {
        return e.PropertyName == GetPropertyName(property);
    }

    private static string GetMemberName(Expression body)
    {
        // A value-type property is wrapped in a Convert to object.
        if (body is UnaryExpression unary)
        {
            body = unary.Operand;
        }
        // A body that is not a member access, such as x => x.ToString(), makes this cast throw
        // InvalidCastException.
        return ((MemberExpression)body).Member.Name;
    }
}
