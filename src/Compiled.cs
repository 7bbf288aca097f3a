/*
 * Builds compiled delegates that read a chain of fields or properties named by a dot-separated
 * path, including non-public ones. Getter casts an object argument to the root type and walks the
 * path from it, while StaticGetter starts from a static member. To adds a cast only when the final
 * type differs from T.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace SpaceEngineers.RTHWAccel {
  internal static class Compiled
  {
    public static Func<object, T> Getter<T>(Type root, string path)
    {
      // The cast to root fails when the delegate is invoked with an instance of another type.
      var o = Expression.Parameter(typeof(object), "o");
      return Expression.Lambda<Func<object, T>>(
        To<T>(Path(Expression.Convert(o, root), path)),
        o
      ).Compile();
    }

    public static Func<T> StaticGetter<T>(Type root, string path)
    {
      string[] split = path.Split('.');

      // Only the first segment must be static; the rest resolve on the type of its value.
      Expression target = StaticMember(root, split[0]);
      foreach (string name in split.Skip(1))
        target = Member(target, name);

      return Expression.Lambda<Func<T>>(To<T>(target)).Compile();
    }

    public static Expression Path(Expression start, string path)
    {
      Expression target = start;
      foreach (string name in path.Split('.'))
        target = Member(target, name);
      return target;
    }

    public static Expression To<T>(Expression body)
    {
      if (body.Type != typeof(T))
        return Expression.Convert(body, typeof(T));
      return body;
    }

    public static Expression Member(Expression target, string name)
    {
      Type type = target.Type;
      BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

      // DeclaredOnly limits each lookup to one class, so the loop climbs base types itself and can
      // reach private members of ancestors; fields win over properties at each level.
      while (type != null)
      {
        FieldInfo field = type.GetField(name, flags);
        if (field != null)
          return Expression.Field(target, field);

        PropertyInfo prop = type.GetProperty(name, flags);
        if (prop != null)
          return Expression.Property(target, prop);

        type = type.BaseType;
      }

      // Interfaces are tried only after the class chain fails, and the cast lets explicitly
      // implemented properties resolve.
      foreach (Type iface in target.Type.GetInterfaces())
      {
        PropertyInfo prop = iface.GetProperty(name, flags);
        if (prop != null)
          return Expression.Property(Expression.Convert(target, iface), prop);
      }

      throw new DetourException("member " + target.Type.FullName + "::" + name + " not found");
    }

    public static Expression StaticMember(Type type, string name)
    {
      BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

      FieldInfo field = type.GetField(name, flags);
      if (field != null && field.IsStatic)
        return Expression.Field(null, field);

      PropertyInfo prop = type.GetProperty(name, flags);
      // Staticness is judged by the getter, so a set-only property is rejected.
      if (prop != null && prop.GetMethod != null && prop.GetMethod.IsStatic)
        return Expression.Property(null, prop);

      throw new DetourException("static member " + type.FullName + "::" + name + " not found");
    }
  }
}
