/*
 * Reads a non-public instance field by name through reflection and casts its value to TResult.
 */
using System;
using System.Reflection;

public static class ReflectionExtensions
{
    public static TResult GetPrivateFieldValue<TInstance, TResult>(this TInstance instance, string fieldName) where TInstance : class
    {
        // The lookup uses the compile-time type TInstance, not the runtime type. A field that is
        // not found throws ArgumentException, and a value of the wrong type throws
        // InvalidCastException on the cast.
        var fieldInfo = typeof(TInstance).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
        if (fieldInfo == null)
            throw new ArgumentException($"Field {fieldName} can not be retrieved", nameof(fieldName));

        return (TResult)fieldInfo.GetValue(instance);
    }
}
