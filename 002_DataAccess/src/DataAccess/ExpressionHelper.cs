/*
 * Turns a LINQ expression tree into a SQL-style condition string. WalkExpression recurses through
 * the tree. It writes each binary node as parenthesised infix text, using the operator table built
 * once in the static constructor. Member accesses on the lambda parameter are written as their
 * path text, and constants or captured values become literals through Normalize. Node kinds it
 * does not handle add no text.
 */
using System;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using System.Collections.Generic;
namespace Phoenix.DataAccess
{
	public static class ExpressionHelper
	{
		/// <summary>
		/// Maps node types to SQL operator text. The static constructor fills it once and it is
		/// only read afterwards; GetOperator throws KeyNotFoundException for any node type missing
		/// here.
		/// </summary>
		private static Dictionary<ExpressionType, string> _operators;
		 
		static ExpressionHelper()
		{
			_operators = new Dictionary<ExpressionType, string>();
			BuildOperators();
		}

		private static void BuildOperators()
		{
			_operators[ExpressionType.Add] = "+";
			_operators[ExpressionType.And] = "&";
			_operators[ExpressionType.AndAlso] = "AND";
			_operators[ExpressionType.Or] = "|";
			_operators[ExpressionType.OrElse] = "OR";
			_operators[ExpressionType.Multiply] = "*";
			_operators[ExpressionType.Divide] = "/";
			_operators[ExpressionType.Subtract] = "-";
			_operators[ExpressionType.LessThan] = "<";
			_operators[ExpressionType.LessThanOrEqual] = "<=";
			_operators[ExpressionType.GreaterThan] = ">";
			_operators[ExpressionType.GreaterThanOrEqual] = ">=";
			_operators[ExpressionType.Equal] = "=";
			_operators[ExpressionType.Not] = "NOT";
			_operators[ExpressionType.NotEqual] = "<>";
			_operators[ExpressionType.LeftShift] = "<<";
			_operators[ExpressionType.RightShift] = ">>";
		}

		private static string GetOperator(ExpressionType expressionType)
		{
			return _operators[expressionType];
		}

		/// <summary>
		/// Formats a value as a literal. Null becomes NULL and true/false become 1/0. Strings and
		/// Guids are single-quoted with embedded quotes doubled, so O'Neil gives 'O''Neil'.
		/// DateTime uses an invariant ISO-like pattern with milliseconds, and everything else uses
		/// invariant-culture text so decimals keep a dot.
		/// </summary>
		private static Object Normalize(Object value)
		{
			if (value == null)
				return "NULL";
			if (typeof(Boolean) == value.GetType())
				return ((Boolean)value) ? "1" : "0";
			else if (typeof(String) == value.GetType() || typeof(Guid) == value.GetType())
				return String.Format("'{0}'", value.ToString().Replace("'", "''"));
			else if (typeof(DateTime) == value.GetType())
				return String.Format(CultureInfo.InvariantCulture, "'{0:yyyy-MM-ddTHH:mm:ss.fff}'", value);
			else
				return Convert.ToString(value, CultureInfo.InvariantCulture);			
		}

		internal static void WalkExpression(this Expression expression, StringBuilder builder)
		{
			if (expression as BinaryExpression != null)
			{
				var binaryexpression = expression as BinaryExpression;
				// Wrapping each binary node in parentheses keeps the tree's grouping, so a && (b
				// || c) stays nested.
				bool parentheses = binaryexpression.Left != null && binaryexpression.Right != null;
				if (parentheses) builder.Append("(");
				WalkExpression(binaryexpression.Left, builder);
				// The right side is rendered into its own builder first so its text can be checked
				// for NULL before the operator is chosen; x.Name == null yields (x.Name IS NULL)
				// rather than = NULL.
				var right = new StringBuilder();
				WalkExpression(binaryexpression.Right, right);
				var isNull = right.ToString() == "NULL";
				builder.AppendFormat(" {0} ", isNull && binaryexpression.NodeType == ExpressionType.Equal ? "IS" : isNull && binaryexpression.NodeType == ExpressionType.NotEqual ? "IS NOT" : GetOperator(binaryexpression.NodeType));
				builder.Append(right);
				if (parentheses) builder.Append(")");
			}
			else if (expression as MemberExpression != null)
			{
				var memberexpression = expression as MemberExpression;
				// Members not rooted in the parameter, such as captured locals or fields, are
				// evaluated here by compiling and invoking a lambda around them, so their current
				// value is written as a literal.
				if (!(memberexpression.Expression is ParameterExpression))
					builder.Append(Normalize(Expression.Lambda(memberexpression).Compile().DynamicInvoke()));
				else
					builder.Append(memberexpression.ToString());
			}
			else if (expression as ConstantExpression != null)				
				builder.Append(Normalize((expression as ConstantExpression).Value));
			else if (expression as ParameterExpression != null)
				builder.Append((expression as ParameterExpression).Name);				
			else if (expression as UnaryExpression != null)
			{
				// Not writes NOT and Negate writes a minus sign, while other unary nodes such as
				// conversions emit only their operand.
				if (expression.NodeType == ExpressionType.Not)
					builder.AppendFormat("{0} ", GetOperator(expression.NodeType));
				else if (expression.NodeType == ExpressionType.Negate)
					builder.Append("-");
				WalkExpression((expression as UnaryExpression).Operand, builder);
			}
		}
	}
}
