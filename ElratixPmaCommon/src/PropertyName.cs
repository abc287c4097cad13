/*
 * Turns a lambda such as () => Order.Customer.Name into a member name by walking the expression
 * body. By default the result is "Name". With compound set, nested member accesses are joined with
 * dots, giving "Order.Customer.Name".
 */
using System.Globalization;
using System.Linq.Expressions;

namespace Elratix.Pma.Common
{
	public static class PropertyName
	{
		public static string For<T>(Expression<System.Func<T>> expression, bool compound = false)
		{
			return GetMemberName(expression.Body, compound);
		}
		
		public static string For(Expression<System.Func<object>> expression, bool compound = false)
		{
			return GetMemberName(expression.Body, compound);
		}
		
		static string GetMemberName(Expression expression, bool compound)
		{
			var memberExpr = expression as MemberExpression;
			if (memberExpr != null)
			{
				// Recursion stops at a parent that is not a member access, such as the constant
				// for a captured instance, so that parent is left out of the name.
				if (compound && memberExpr.Expression != null && memberExpr.Expression.NodeType == ExpressionType.MemberAccess)
					return GetMemberName(memberExpr.Expression, true) + "." + memberExpr.Member.Name;
                return memberExpr.Member.Name;
            }

			var unaryExpr = expression as UnaryExpression;
			if (unaryExpr != null)
			{
				// Convert appears when a value-type property is boxed for Func<object>. The
				// operand is then read as the property itself.
				if (unaryExpr.NodeType != ExpressionType.Convert)
					throw new System.InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Cannot interpret member from {0}", expression));
				return GetMemberName(unaryExpr.Operand, compound);
			}
			// Any other body, such as a method call, throws.
			throw new System.InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Could not determine member from {0}", expression));
		}
	}
}
