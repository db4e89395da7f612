/*
 * Extracts the property or field name from a lambda such as x => x.Title, for use when turning
 * filter and sort expressions into column names.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace DorbeRex.Search.DataAccess.Filtering
{
	public static class ExpressionUtils
	{
		/// <summary>
		/// Gets the name of the member from expression.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="memberExpr">The member expr.</param>
		/// <returns></returns>
		public static string GetMemberNameFromExpression<T>(Expression<Func<T, object>> memberExpr)
		{
			MemberExpression memberExpression = null;
			// Value-type members are boxed to object, so x => x.Id appears as a Convert unary node
			// wrapping the member access, and its operand gives "Id". Method calls or constants
			// leave no member expression and throw.
			if (memberExpr.Body is MemberExpression)
				memberExpression = (MemberExpression)memberExpr.Body;
			else if (memberExpr.Body is UnaryExpression)
				memberExpression = ((UnaryExpression)memberExpr.Body).Operand as MemberExpression;

			if (memberExpression == null
				|| memberExpression.NodeType != ExpressionType.MemberAccess)
				throw new InvalidOperationException("One or more lambda expressions passed in filters are invalid");

			return memberExpression.Member.Name;
		}

	}
}
