using System.Reflection;
using Microsoft.Extensions.Configuration;

namespace CyteVel.Common;

/// <summary>
/// Binds a configuration section onto an options object and refuses keys the object has no
/// property for, so a mistyped setting fails loudly instead of being ignored.
/// </summary>
public static class ConfigBinding
{
	/// <exception cref="FormatException">A key has no matching property, or a value doesn't convert.</exception>
	public static void BindStrict(IConfiguration section, object target)
	{
		CheckKeys(section, target.GetType());
		try
		{
			section.Bind(target);
		}
		catch (InvalidOperationException ex)
		{
			throw new FormatException(ex.Message, ex);
		}
	}

	/// <summary>Walks the section against the type: objects by property, lists by item type, dictionaries freely.</summary>
	private static void CheckKeys(IConfiguration section, Type type)
	{
		type = Nullable.GetUnderlyingType(type) ?? type;
		if (type == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal)) return;

		var dictionary = type.GetInterfaces().Append(type)
			.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
		if (dictionary is not null)
		{
			foreach (var child in section.GetChildren()) CheckKeys(child, dictionary.GetGenericArguments()[1]);
			return;
		}

		var item = type.IsArray ? type.GetElementType()
			: type.GetInterfaces().Append(type)
				.FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
		if (item is not null)
		{
			foreach (var child in section.GetChildren()) CheckKeys(child, item);
			return;
		}

		foreach (var child in section.GetChildren())
		{
			var property = type.GetProperty(child.Key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
			if (property is null || !property.CanWrite)
			{
				var where = child.Path.Contains(':') ? child.Path.Replace(':', '.') : child.Key;
				throw new FormatException($"Unknown setting \"{where}\": {type.Name} has no {child.Key}.");
			}
			CheckKeys(child, property.PropertyType);
		}
	}
}
