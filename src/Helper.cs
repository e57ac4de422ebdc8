/*
 * Generic extension methods: a null check for reference types, and a loop that runs an action on
 * each element.
 */
using System;
using System.Collections.Generic;

namespace USBFM
{
    public static class Helper
    {
        public static bool IsInDefaultValue<T>(this T obj) where T : class
        {
            return obj == default(T);
        }
		public static void Apply<T>(this IEnumerable<T> obj, Action<T> action)
		{
			foreach (T t in obj)
			{
				action(t);
			}
		}
    }
}
