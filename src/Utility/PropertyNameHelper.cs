using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;

namespace Elvatra.Common.Utility;

/// <summary>
/// Extensions to support getting the name of properties generically (for things like INotifyPropertyChanged).
/// </summary>
public static partial class PropertyNameHelper
{
	/// <summary>
	/// Gets the name of the dependency property specified by an expression.
	/// </summary>
	/// <typeparam name="TObject">The type that owns the property specified by <paramref name="expression"/>.</typeparam>
	/// <typeparam name="TReturn">The return type of the property specified by <paramref name="expression"/>.</typeparam>
	/// <param name="obj">this object, not strictly needed, just here to get the calling convenience.</param>
	/// <param name="expression">A MemberExpression that specifies the dependency property.</param>
	/// <returns>The name of the dependency property specified by <paramref name="expression"/>.</returns>
	public static string GetPropertyName<TObject, TReturn>(this TObject obj, Expression<Func<TObject, TReturn>> expression)
	{
		// The obj argument is unused; it only lets the call read as an extension on an instance.
		return GetPropertyNameUntyped(expression);
	}

	/// <summary>
	/// Determines whether the property name represented by an expression matches the given property name.
	/// </summary>
	/// <typeparam name="TObject">The owner of the property expressed by the expression.</typeparam>
	/// <typeparam name="TReturn">The return type of the property.</typeparam>
	/// <param name="obj">The object to apply this operation to.</param>
	/// <param name="expression">An expression that represents the get of a property.</param>
	/// <param name="propertyName">A property name to test against the name of the property <paramref name="expression"/> is based on.</param>
	/// <returns><c>true</c> if <paramref name="propertyName"/> is equal to the name of the property that <paramref name="expression"/> is based on; otherwise, <c>false</c>.</returns>
	[Obsolete("Use nameof()")]
	public static bool PropertyNameMatches<TObject, TReturn>(this TObject obj, Expression<Func<TObject, TReturn>> expression, string propertyName)
	{
		return IsMatchUntyped(expression, propertyName);
	}

	/// <summary>
	/// Determines whether the specified <see cref="PropertyChangedEventArgs"/> instance was created for the specified property.
	/// </summary>
	/// <typeparam name="TObject">The type that owns the property.</typeparam>
	/// <param name="args">A <see cref="PropertyChangedEventArgs"/> instance that contain the property name.</param>
	/// <param name="expression">A property expression.</param>
	/// <returns><c>true</c> if <paramref name="args"/> matches the specified property; otherwise, <c>false</c>.</returns>
	[Obsolete("Use nameof()")]
	public static bool IsFor<TObject>(this PropertyChangedEventArgs args, Expression<Func<TObject, object>> expression)
	{
		// Throws before the expression is inspected, so a null args never reaches the name
		// comparison.
		Param.RequireNotNull(args, nameof(args));

		// A null or empty PropertyName is compared as given; no shortcut treats it as matching
		// every property.
		return IsMatch(expression, args.PropertyName);
	}

	/// <summary>
	/// Determines whether the property name represented by an expression matches the given property name.
	/// </summary>
	/// <typeparam name="TObject">The owner of the property expressed by the expression.</typeparam>
	/// <param name="expression">An expression that represents the get of a property.</param>
	/// <param name="propertyName">A property name to test against the name of the property <paramref name="expression"/> is based on.</param>
	/// <returns><c>true</c> if <paramref name="propertyName"/> is equal to the name of the property that <paramref name="expression"/> is based on; otherwise, <c>false</c>.</returns>
	[Obsolete("Use nameof()")]
	public static bool IsMatch<TObject>(Expression<Func<TObject, object>> expression, string propertyName)
	{
		return IsMatchUntyped(expression, propertyName);
	}

	/// <summary>
	/// Gets property info represented by an expression.
	/// </summary>
	/// <typeparam name="TObject">The owner of the property expressed by the expression.</typeparam>
	/// <typeparam name="TProp">Return type of the property.</typeparam>
	/// <param name="expression">An expression that represents the get of a property.</param>
	/// <returns>The property info.</returns>
	public static PropertyInfo GetPropertyInfo<TObject, TProp>(Expression<Func<TObject, TProp>> expression)
	{
		// Typed overloads only forward to the untyped helpers, so all shape checks on the
		// expression live there.
		return GetPropertyInfoUntyped(expression);
	}

	/// <summary>
	/// Gets the name of a property based on the expression overload.
	/// </summary>
	/// <typeparam name="TObject">The type that owns the property contained in this expression.</typeparam>
	/// <typeparam name="TProp">The return type of the property in this expression.</typeparam>
	/// <param name="expression">An expression that represents a property.</param>
	/// <returns>The name of the property.</returns>
	public static string GetPropertyName<TObject, TProp>(Expression<Func<TObject, TProp>> expression)
	{
		return GetPropertyNameUntyped(expression);
	}

	/// <summary>
	/// Gets property info represented by an expression.
	/// </summary>
	/// <typeparam name="TObject">The owner of the property expressed by the expression.</typeparam>
	/// <param name="expression">An expression that represents the get of a property.</param>
	/// <returns>The property info.</returns>
	public static PropertyInfo GetPropertyInfo<TObject>(Expression<Func<TObject, object>> expression)
	{
		// With an object return type, value-type properties arrive wrapped in a conversion node,
		// which the untyped helper has to accept.
		return GetPropertyInfoUntyped(expression);
	}

	/// <summary>
	/// Gets the name of a property based on the expression overload.
	/// </summary>
	/// <typeparam name="TObject">The type that owns the property contained in this expression.</typeparam>
	/// <param name="expression">An expression that represents a property.</param>
	/// <returns>The name of the property.</returns>
	public static string GetPropertyName<TObject>(Expression<Func<TObject, object>> expression)
	{
		return GetPropertyNameUntyped(expression);
	}

	/// <summary>
	/// The member access that the lambda's body is, with any conversion around it removed.
	/// </summary>
	/// <exception cref="ArgumentException">The body is not a property access.</exception>
	public static MemberExpression ExtractMemberExpression(LambdaExpression expression)
	{
		Param.RequireNotNull(expression, nameof(expression));

		Expression body = expression.Body;
		while (body is UnaryExpression unary && (unary.NodeType == ExpressionType.Convert || unary.NodeType == ExpressionType.ConvertChecked))
		{
			body = unary.Operand;
		}

		if (body is MemberExpression memberExpression && memberExpression.Member is PropertyInfo)
		{
			return memberExpression;
		}

		throw new ArgumentException("The expression must be a property access: " + expression, nameof(expression));
	}

	public static string GetPropertyName(MemberExpression memberExpression)
	{
		Param.RequireNotNull(memberExpression, nameof(memberExpression));

		return memberExpression.Member.Name;
	}

	private static string GetPropertyNameUntyped(LambdaExpression expression)
	{
		return GetPropertyName(ExtractMemberExpression(expression));
	}

	private static PropertyInfo GetPropertyInfoUntyped(LambdaExpression expression)
	{
		return (PropertyInfo)ExtractMemberExpression(expression).Member;
	}

	private static bool IsMatchUntyped(LambdaExpression expression, string propertyName)
	{
		return GetPropertyNameUntyped(expression) == propertyName;
	}
}
