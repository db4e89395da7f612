/*
 * Extension helpers for log output. One names the target framework an assembly was built for, and
 * the other renders any object as text, recursing into collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;

namespace DorbeRex.Search.Logging
{
  public static class ExtensionMethods
  {
    public static string GetFrameworkVersion(this Assembly assembly)
    {
      TargetFrameworkAttribute attribute = assembly.GetCustomAttributes(true).OfType<TargetFrameworkAttribute>().FirstOrDefault();
      if (attribute == null)
      {
        // Assemblies that lack the attribute are reported as built for the older frameworks that
        // predate it.
        return ".NET 2, 3 or 3.5";
      }

      // For example, ".NETFramework,Version=v4.7.2" becomes ".NET Framework 4.7.2": a space goes
      // after ".NET" and the version marker becomes a space.
      return attribute.FrameworkName.Replace(".NET", ".NET ").Replace(",Version=v", " ");
    }

    public static string ToStringEx(this object obj)
    {
      // Each element is rendered by this same method and joined with ", " inside braces, so a list
      // of 1, null and 3 gives "{1, <null>, 3}", and nested collections nest their braces.
      if (obj != null && obj is ICollection)
      {
        var sb = new StringBuilder();
        foreach (var o in (ICollection)obj)
        {
          if (sb.Length > 0)
            sb.Append(", ");
          sb.Append(o.ToStringEx());
        }
        return "{" + sb.ToString() + "}";
      }
      return (obj == null
        ? "<null>"
        : (obj is DateTime ? ((DateTime)obj).ToString("o") : obj.ToString()));
    }
  }
}
