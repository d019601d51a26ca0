/*
 * Creates objects of a type through its public parameterless constructor, compiling a factory
 * delegate per type and caching it so later calls skip reflection. The public New overloads go
 * through the expression-tree builder. The IL-emitting builder produces an equivalent delegate and
 * shares the same cache, so whichever runs first for a type supplies that type's delegate
 * afterward.
 */
using System;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;

namespace Phoenix.ReflectionExtensions
{
	public static class ILHelper
	{
		private static readonly ConcurrentDictionary<Type, Func<Object>> CachedDictFuncNew = new ConcurrentDictionary<Type, Func<Object>>();

		private static Func<Object> ILNew<T>() 
                    where T : class
		{
			return ExpressionNew(typeof(T));
		}


		public static Object New(Type type)
		{
			return ExpressionNew(type)();
		}

		public static TClass New<TClass>() where TClass : class
		{
			return ExpressionNew(typeof(TClass))() as TClass;
		}		

		private static Func<Object> ExpressionNew<T>() where T : class
		{
			return ExpressionNew(typeof(T));
		}

		/// <summary>
		/// Checks the cache first. On a miss, GetConstructor returns null for types lacking a
		/// public parameterless constructor, and Expression.New then throws.
		/// </summary>
		private static Func<Object> ExpressionNew(Type type)
		{
			if (CachedDictFuncNew.ContainsKey(type)) return CachedDictFuncNew[type];
			Func<Object> funcNew = Expression.Lambda<Func<Object>>(Expression.New(type.GetConstructor(Type.EmptyTypes))).Compile();
			CachedDictFuncNew[type] = funcNew;
			return funcNew;
		}

		private static Func<Object> ILNew(Type type)
		{
			if (CachedDictFuncNew.ContainsKey(type)) return CachedDictFuncNew[type];

			// Associating the dynamic method with the target type lets its IL reach that type's
			// members.
			var getter = new DynamicMethod("dynamicMethod"+ type.FullName,typeof(Object),null , type);

			var gen = getter.GetILGenerator();

			gen.Emit(OpCodes.Newobj, type.GetConstructor(Type.EmptyTypes));


			gen.Emit(OpCodes.Ret);
			Func<Object> funcNew = (Func<Object>)(getter.CreateDelegate(typeof(Func<Object>)));

			CachedDictFuncNew[type] = funcNew;
			
			return funcNew;			
		}
	}
}
