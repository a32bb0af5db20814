using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Runtime.Serialization;

namespace Elvatra.Common.Utility;

/// <summary>
///   Provides methods for accessing attribute values on enumerations.
/// </summary>
public static class EnumUtility
{
   private static class EnumValuesHolder<T>
      where T : struct, Enum
   {
      /// <summary>
      /// Enum.GetValues is computed once per enum type and cached by the static generic class.
      /// </summary>
      private static ReadOnlyCollection<T> GetValues()
      {
         return new ReadOnlyCollection<T>(Enum.GetValues<T>());
      }

      public static ReadOnlyCollection<T> Values { get; } = GetValues();
   }

   /// <summary>
   ///   Gets all the enum values of the given enum type.
   /// </summary>
   /// <typeparam name="T">Type of enum to parse</typeparam>
   /// <returns>Read-only collection with all values of enum type T</returns>
   public static IReadOnlyList<T> GetValues<T>() where T : struct, Enum
   {
      return EnumValuesHolder<T>.Values;
   }

   /// <summary>
   ///   Parses given enum value from string representation of the enumeration.
   /// </summary>
   /// <typeparam name="T">Type of enumeration to parse.</typeparam>
   /// <param name="value">String representation of the enumeration.</param>
   /// <returns>Enum value matching given string representation.</returns>
   /// <exception cref="ArgumentException">
   ///   enumeration value could not be resolved.
   /// </exception>
   /// <exception cref="OverflowException">
   ///   enumeration value was out of underlying enumeration enumeration type.
   /// </exception>
   public static T Parse<T>(string value) where T : struct, Enum
   {
      return Parse<T>(value, false);
   }

   /// <summary>
   ///   Parses given enum value from string representation of the enumeration.
   /// </summary>
   /// <typeparam name="T">Type of enumeration to parse.</typeparam>
   /// <param name="value">String representation of the enumeration.</param>
   /// <param name="ignoreCase">
   ///   Indicates whether parsing should be done using a case sensitive or insensitive way.
   /// </param>
   /// <returns>Enum value matching given string representation.</returns>
   /// <exception cref="ArgumentException">
   ///   enumeration value could not be resolved.
   /// </exception>
   /// <exception cref="OverflowException">
   ///   enumeration value was out of underlying enumeration enumeration type.
   /// </exception>
   public static T Parse<T>(string value, bool ignoreCase) where T : struct, Enum
   {
      return Enum.Parse<T>(value, ignoreCase);
   }

   /// <summary>
   ///   Gets specified attribute value associated with given enum value.
   /// </summary>
   /// <typeparam name="TAttribute">Type of attribute to retrieve.</typeparam>
   /// <param name="enumValue">Enum value to get attribute for.</param>
   /// <returns>
   ///   Attribute value of the given type associated with the given enumuration value.
   ///   Null if the attribute wasn't found.
   /// </returns>
   /// <exception cref="ArgumentException">
   ///   Passed in value was not an enum.
   /// </exception>
   /// <exception cref="ArgumentNullException">
   ///   <paramref name="enumValue"/> is null.
   /// </exception>
   public static TAttribute? GetAttributeForUntypedEnumValue<TAttribute>(object enumValue) where TAttribute : Attribute
   {
      Param.RequireNotNull(enumValue, nameof(enumValue));

      var enumType = enumValue.GetType();

      if (!enumType.IsEnum)
      {
         throw new ArgumentException("Argument is not an enum");
      }

      // SingleOrDefault throws if two enum names share this value.
      var field = enumType.GetTypeInfo()
         .DeclaredFields
            .Where(fi => fi.IsPublic && fi.IsStatic && Equals(fi.GetValue(null), enumValue))
            .SingleOrDefault();

      // A value with no named member, such as an undefined or combined flags value, gives null.
      return field is not null ? field.GetCustomAttribute<TAttribute>(false) : null;
   }

   // Provides enumeration values to TAttribute dictionary for a given enum value.
   private static class EnumAttributeHolder<TEnum, TAttribute>
      where TEnum : struct, Enum
      where TAttribute : Attribute
   {
      public static TAttribute? GetAttributeByEnumValue(TEnum value) => attributesByEnumValue.GetValueOrDefault(value);

      private static Dictionary<TEnum, TAttribute> GetAttributesByEnumValue()
      {
         // ToDictionary throws if two names share a value and both carry the attribute, making the
         // holder's type initializer fail for that enum.
         return typeof(TEnum)
            .GetTypeInfo()
               .DeclaredFields
               .Where(fi => fi.IsPublic && fi.IsStatic)
            .Select(fi => (Value: (TEnum)fi.GetValue(null)!, Attribute: fi.GetCustomAttribute<TAttribute>(false)))
            .Where(i => i.Attribute is not null)
            .ToDictionary(i => i.Value, i => i.Attribute!);
      }

      /// <summary>
      /// Built once per enum and attribute type pair, on first use.
      /// </summary>
      private static readonly Dictionary<TEnum, TAttribute> attributesByEnumValue = GetAttributesByEnumValue();
   }

   /// <summary>
   ///   Gets specified attribute value associated with given enum value.
   /// </summary>
   /// <typeparam name="TAttribute">Type of attribute to retrieve.</typeparam>
   /// <param name="value">Enum value to get attribute from.</param>
   /// <returns>
   ///   Attribute value of the given type associated with the given enumuration value.
   ///   Null if the attribute wasn't found.
   /// </returns>
   public static TAttribute? GetAttribute<T, TAttribute>(T value)
      where T : struct, Enum
      where TAttribute : Attribute
   {
      return EnumAttributeHolder<T, TAttribute>.GetAttributeByEnumValue(value);
   }

   /// <summary>
   ///   Gets description attribute value for given enum value.
   /// </summary>
   /// <typeparam name="T">Type of enum whose value is resolved.</typeparam>
   /// <param name="value">Enum whose value is resolved.</param>
   /// <returns>
   ///   Description attribute associated with the given enum value.
   ///   Null if no attribute was found.
   /// </returns>
   public static DescriptionAttribute? GetDescriptionAttribute<T>(T value) where T : struct, Enum
   {
      return GetAttribute<T, DescriptionAttribute>(value);
   }

   /// <summary>
   ///   Returns the value of the <see cref="EnumMemberAttribute"/> applied to an enumeration value or null if enumeration has no <see cref="EnumMemberAttribute"/>.
   /// </summary>
   /// <typeparam name="T">Type of enum whose value is resolved.</typeparam>
   /// <param name="value">Enum whose value is resolved</param>
   /// <returns>
   ///   EnumMemberAttribute associated with the given enum value.
   ///   Null if no attribute was found.
   /// </returns>
   public static EnumMemberAttribute? GetEnumMemberAttribute<T>(T value) where T : struct, Enum
   {
      return GetAttribute<T, EnumMemberAttribute>(value);
   }

   /// <summary>
   ///   Provides enumeration values to string dictionary for a given enum value.
   /// </summary>
   private static class EnumToStringHolder<TEnum>
       where TEnum : struct, Enum
   {
      /// <summary>
      /// Values that are not defined members, such as combined flags, are not in the cache and give
      /// null instead of Enum.ToString.
      /// </summary>
      public static string? GetStringByEnumValue(TEnum value) => stringsByEnumValue.GetValueOrDefault(value);

      /// <summary>
      /// If two names share a value, Enum.GetValues lists it twice, so the values are made distinct
      /// first and the value gets the one name Enum.ToString gives it.
      /// </summary>
      private static readonly Dictionary<TEnum, string> stringsByEnumValue = GetValues<TEnum>().Distinct().ToDictionary(value => value, value => value.ToString());
   }

   /// <summary>
   ///   Converts enum value to string using cached string representations.
   /// </summary>
   /// <typeparam name="T">Enum type</typeparam>
   /// <param name="value">Enum value</param>
   /// <returns>String representation of the value</returns>
   public static string? ToString<T>(T value) where T : struct, Enum
   {
      return EnumToStringHolder<T>.GetStringByEnumValue(value);
   }
}
