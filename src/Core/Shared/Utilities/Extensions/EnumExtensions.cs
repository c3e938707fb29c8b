/*
 * Turns enum values into display text. The Description attribute's text is used if the field has
 * one, else the value's name. That text is then looked up as a resource key in Strings, falling
 * back to the text itself.
 */
using System;
using System.ComponentModel;
using Core.Shared.Translations;

namespace Core.Shared.Utilities.Extensions {
	public static class EnumExtensions {
		public static string GetDescription(this Enum value) {
			// GetField returns null for values with no single named member, such as combined flags
			// or undefined numbers, so those fall back to ToString.
			var attributes = (DescriptionAttribute[])value.GetType().GetField(value.ToString())?.GetCustomAttributes(typeof(DescriptionAttribute), false);
			if (attributes == null || attributes.Length == 0)
				return value.ToString();
			return attributes[0].Description;
		}

		public static bool IsPartOfEnum(this Enum value, Type enumType) {
			// Enum.Equals also requires the same enum type, so a value of another enum with an
			// equal number does not match.
			foreach (var item in Enum.GetValues(enumType)) {
				if (item.Equals(value))
					return true;
			}
			return false;
		}

		public static string ToLocalizedString(this Enum value) {
			var description = value.GetDescription();
			try {
				return Strings.ResourceManager.GetString(description) ?? description;
			}
			catch (Exception) {
				return description;
			}
		}
	}
}
