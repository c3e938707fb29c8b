/*
 * Copies property values by name through reflection: CloneTo fills a new T from any object, and
 * UpdateWith overwrites a target from a source, both through Copy.
 */
using System.Linq;

namespace Core.Shared.Extensions
{
    /// <summary>
    /// Copies the values of public properties between objects, by property name.
    /// </summary>
    public static class Mapper
    {
        public static T CloneTo<T>(this object source) where T : new()
        {
            var target = new T();
            Copy(source, target);
            return target;
        }

        public static void UpdateWith<T>(this T target, T source) => Copy(source, target);

        private static void Copy(object source, object target)
        {
            // Only readable source properties without index parameters are keyed by name.
            var sourceProperties = source.GetType().GetProperties().Where(x => x.CanRead && x.GetIndexParameters().Length == 0).ToDictionary(x => x.Name);
            foreach (var property in target.GetType().GetProperties().Where(x => x.GetSetMethod() != null))
            {
                // A target property with a public setter is set only when the source has a
                // property of the same name whose type it can hold; every other target property
                // keeps its value.
                if (sourceProperties.TryGetValue(property.Name, out var sourceProperty) && property.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                {
                    property.SetValue(target, sourceProperty.GetValue(source));
                }
            }
        }
    }
}
