/*
 * Treats a delegate as async void when its method returns void and carries
 * AsyncStateMachineAttribute, which marks methods declared async.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Utilities.Common.Extensions
{
    public static class DelegateExtensions
    {
        public static bool IsAsyncVoidHandler(this Delegate @delegate)
        {
            return @delegate.Method.ReturnType == typeof(void) && @delegate.Method.GetCustomAttribute(typeof(AsyncStateMachineAttribute)) != null;
        }

    }

}
