using System;
using System.Linq;
using System.Linq.Expressions;

namespace ZalviRen.Redbox.Application.Helpers
{
    /// <summary>
    /// Adds extension methods to Expression that can be used for combining expressions
    /// with Or, And, and Not operators. This can be used for building complex predicates
    /// for expressions that have to be passed into LINQ methods because we can't dynamically
    /// add or remove operator expressions with the ifs.
    /// </summary>
    public static class PredicateBuilder
    {
        /// <summary>
        /// Gets an expression that always returns true.
        /// </summary>
        /// <typeparam name="T">The type of the function's input parameter.</typeparam>
        public static Expression<Func<T, bool>> True<T>() => param => true;

        /// <summary>
        /// Gets an expression that always returns false.
        /// </summary>
        /// <typeparam name="T">The type of the function's input parameter.</typeparam>
        public static Expression<Func<T, bool>> False<T>() => param => false;

        /// <summary>
        /// Creates a predicate expression from the specified lambda expression.
        /// </summary>
        /// <typeparam name="T">The type of the function's input parameter.</typeparam>
        /// <param name="predicate">e.g. x => 0 == x.Count.</param>
        public static Expression<Func<T, bool>> Create<T>(Expression<Func<T, bool>> predicate) => predicate;

        /// <summary>
        /// Combines the first predicate with the second predicate using the logical "or".
        /// </summary>
        /// <typeparam name="T">The type of the predicate's input parameter.</typeparam>
        /// <param name="expr1">The first predicate.</param>
        /// <param name="expr2">The second predicate.</param>
        public static Expression<Func<T, bool>> Or<T>(this Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            // Take the parameters of the first function as expressions
            var parameters = expr1.Parameters.Cast<Expression>();
            // Invoke the second function with the parameters of the first function
            var invokedExpression = Expression.Invoke(expr2, parameters);
            // Create a binary expression using the first function's body and the invoked second function
            var orExpression = Expression.OrElse(expr1.Body, invokedExpression);
            // Compile a lambda expression using the binary expression and the parameters
            // of the first function, which are also passed on to the second function.
            return Expression.Lambda<Func<T, bool>>(orExpression, expr1.Parameters);
        }

        /// <summary>
        /// Combines the first predicate with the second predicate using the logical "and".
        /// </summary>
        /// <typeparam name="T">The type of the predicate's input parameter.</typeparam>
        /// <param name="expr1">The first predicate.</param>
        /// <param name="expr2">The second predicate.</param>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            // Take the parameters of the first function as expressions
            var parameters = expr1.Parameters.Cast<Expression>();
            // Invoke the second function with the parameters of the first function
            var invokedExpression = Expression.Invoke(expr2, parameters);
            // Create a binary expression using the first function's body and the invoked second function
            var orExpression = Expression.AndAlso(expr1.Body, invokedExpression);
            // Compile a lambda expression using the binary expression and the parameters
            // of the first function, which are also passed on to the second function.
            return Expression.Lambda<Func<T, bool>>(orExpression, expr1.Parameters);
        }

        /// <summary>
        /// Negates the predicate.
        /// </summary>
        /// <typeparam name="T">The type of the predicate's input parameter.</typeparam>
        /// <param name="expression">The expression to negate.</param>
        public static Expression<Func<T, bool>> Not<T>(this Expression<Func<T, bool>> expression) => Expression.Lambda<Func<T, bool>>(Expression.Not(expression.Body), expression.Parameters);
    }
}
