/*
 * Wraps reflection lookups so each returns its match or throws DetourException naming what is
 * missing. Every member lookup uses All, which covers every visibility, both static and instance,
 * but only members the type declares itself.
 */
using System;
using System.Linq;
using System.Reflection;

namespace SpaceEngineers.RTHWAccel
{
  // Lookups into the game's assemblies that throw when what is looked up is missing
  internal static class GameReflection
  {
    /// <summary>
    /// DeclaredOnly keeps inherited members out of every lookup here.
    /// </summary>
    public const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly;

    /// <summary>
    /// The first loaded assembly whose simple name matches.
    /// </summary>
    public static Assembly Assembly(string name) => AppDomain.CurrentDomain.GetAssemblies()
      .FirstOrDefault(a => a.GetName().Name == name) ?? throw new DetourException("assembly " + name + " is not loaded");

    public static Type Type(Assembly assembly, string fullName) => assembly.GetType(fullName, false)
      ?? throw new DetourException("type " + fullName + " not found in " + assembly.GetName().Name);

    /// <summary>
    /// Takes the first overload whose parameter types match in exact order; with no types given,
    /// only a parameterless overload matches.
    /// </summary>
    public static MethodInfo Method(Type type, string name, params Type[] parameters) => type.GetMethods(All)
      .FirstOrDefault(m => m.Name == name && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(parameters))
      ?? throw new DetourException("method " + type.FullName + "::" + name + "(" + string.Join(", ", parameters.Select(p => p.Name)) + ") not found");

    public static FieldInfo Field(Type type, string name) => type.GetField(name, All)
      ?? throw new DetourException("field " + type.FullName + "::" + name + " not found");

    public static PropertyInfo Property(Type type, string name) => type.GetProperty(name, All)
      ?? throw new DetourException("property " + type.FullName + "::" + name + " not found");
  }
}
