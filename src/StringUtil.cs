/*
 * String helpers used to name generated code.
 */
using System;
using System.Linq;

namespace StarterKitDevelopment;

public static class StringUtil
{
  public static string PascalToCamel(this string value)
  {
    return value[..1].ToLower() + value[1..];
  }
  
  public static string CamelToPascal(string value)
  {
    return value[..1].ToUpper() + value[1..];
  }
  
  /// <summary>
  /// Example: "ORDER_STATUS" is lowered to "order_status", split into order and status, and joined
  /// as "OrderStatus".
  /// </summary>
  public static string CapitalizeToPascal(string value)
  {
    var words = value.ToLowerInvariant()
      .Split('_')
      .Select(x => 
        x[..1].ToUpperInvariant() + x[1..].ToLowerInvariant()
      );

    return string.Join("", words);
  }
  
  private static string[] ES_PLURAL_ENDS = { "s", "sh", "ch", "x", "z" };
  
  /// <summary>
  /// Adds "es" after the listed endings, compared case-insensitively, otherwise "s": "box" becomes
  /// "boxes", "order" becomes "orders".
  /// </summary>
  public static string Pluralize(this string value)
  {
    return ES_PLURAL_ENDS.Any(x => value.EndsWith(x, StringComparison.InvariantCultureIgnoreCase)) ? value + "es" : value + "s";
  }
}
