using System;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace global.helper
{
    public enum CallByType
    {
        Method
    }

    public static class Utils
    {
        //Llama por nombre al metodo del objeto, su propia excepcion llega al llamador
        public static object CallByName(object ObjectRef, string ProcName, CallByType UseCallType, object[] Args)
        {
            MethodInfo method = ObjectRef.GetType().GetMethod(ProcName);
            try
            {
                return method.Invoke(method.IsStatic ? null : ObjectRef, Args);
            }
            catch (TargetInvocationException Ex)
            {
                ExceptionDispatchInfo.Capture(Ex.InnerException).Throw();
                throw;
            }
        }

        //Devuelve los ultimos caracteres de un texto
        public static string GetRight(string text, int length)
        {
            if (text == null || length >= text.Length)
            {
                return text;
            }
            return text.Substring(text.Length - length);
        }
    }
}
