/*
 * A Json.NET contract resolver that limits serialization to properties with a public setter.
 * Fields, and properties whose setter is private, non-public or absent, are dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Serialization;

namespace Core.Shared.Utilities.Json
{
	public class JsonSkipPrivateSetters : DefaultContractResolver
	{
		protected override List<MemberInfo> GetSerializableMembers(Type objectType)
		{
			return base.GetSerializableMembers(objectType).Where(HasPublicSetter).ToList();
		}

		private static bool HasPublicSetter(MemberInfo member)
		{
			if (member.MemberType == MemberTypes.Property)
			{
				return ((PropertyInfo) member).SetMethod?.IsPublic ?? false;	
			}

			return false;
		}
	}
}
