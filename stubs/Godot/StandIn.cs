// A plain stand-in for the Godot engine: the host's handles on the engine (internal) and the small
// helpers the stand-in's own parts share (calls by name, argument conversion, error printing).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Godot
{
    internal static class StandIn
    {
        /// <summary>The project folder (the host's --path); res:// maps here.</summary>
        internal static string ResourceRoot = Directory.GetCurrentDirectory();

        /// <summary>The game's own arguments (after the host's `--`): OS.GetCmdlineUserArgs.</summary>
        internal static string[] UserArgs = Array.Empty<string>();

        /// <summary>Set for an exported-game run: OS.HasFeature("template") answers true.</summary>
        internal static bool Export;

        /// <summary>The project's name when project.godot gives none (application/config/name).</summary>
        internal static string ProjectName = "Talvizo";

        /// <summary>When set, user:// maps here instead of the engine's per-user folder (tests).</summary>
        internal static string UserDataDir;

        /// <summary>When set, OS.GetExecutablePath answers this (tests; the exported game's folder).</summary>
        internal static string ExecutablePath;

        internal const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Prints an exception a script callback threw, as the engine does, and carries on.</summary>
        internal static void ReportException(Exception e)
        {
            if (e is TargetInvocationException { InnerException: { } inner })
                e = inner;
            Console.Error.WriteLine("ERROR: " + e);
        }

        /// <summary>"process_frame" -> "ProcessFrame"; names already in C# form stay as they are.</summary>
        internal static string Pascal(string name)
        {
            if (string.IsNullOrEmpty(name) || (name.IndexOf('_') < 0 && char.IsUpper(name[0])))
                return name;
            var sb = new StringBuilder(name.Length);
            foreach (string part in name.Split('_'))
            {
                if (part.Length == 0)
                    continue;
                sb.Append(char.ToUpperInvariant(part[0])).Append(part, 1, part.Length - 1);
            }
            return sb.ToString();
        }

        private static readonly ConcurrentDictionary<(Type, string), MethodInfo[]> _methods = new();

        /// <summary>The methods of that name (public or not, up the hierarchy), the most derived first.</summary>
        internal static MethodInfo[] MethodsNamed(Type type, string name)
        {
            return _methods.GetOrAdd((type, name), key =>
            {
                var found = new List<MethodInfo>();
                foreach (string candidate in new[] { key.Item2, Pascal(key.Item2) }.Distinct())
                {
                    for (Type t = key.Item1; t != null && found.Count == 0; t = t.BaseType)
                        found.AddRange(t.GetMethods(AnyInstance | BindingFlags.DeclaredOnly)
                            .Where(m => m.Name == candidate && !m.IsGenericMethodDefinition));
                    if (found.Count > 0)
                        break;
                }
                return found.ToArray();
            });
        }

        /// <summary>Picks the overload that takes that many arguments (trailing defaults allowed).</summary>
        internal static MethodInfo Pick(MethodInfo[] methods, int argc)
        {
            foreach (MethodInfo m in methods)
            {
                ParameterInfo[] ps = m.GetParameters();
                int required = ps.Count(p => !p.IsOptional && !IsParams(p));
                bool hasParams = ps.Length > 0 && IsParams(ps[^1]);
                if (argc >= required && (argc <= ps.Length || hasParams))
                    return m;
            }
            return null;
        }

        private static bool IsParams(ParameterInfo p) => p.IsDefined(typeof(ParamArrayAttribute), false);

        /// <summary>Turns Variant arguments into the parameter types of the method (defaults filled in).</summary>
        internal static object[] ConvertArgs(ParameterInfo[] ps, Variant[] args)
        {
            args ??= Array.Empty<Variant>();
            var result = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                ParameterInfo p = ps[i];
                if (i == ps.Length - 1 && IsParams(p))
                {
                    Type element = p.ParameterType.GetElementType();
                    int count = Math.Max(0, args.Length - i);
                    var rest = Array.CreateInstance(element, count);
                    for (int j = 0; j < count; j++)
                        rest.SetValue(args[i + j].ConvertTo(element), j);
                    result[i] = rest;
                }
                else if (i < args.Length)
                    result[i] = args[i].ConvertTo(p.ParameterType);
                else if (p.IsOptional)
                    result[i] = p.DefaultValue is DBNull ? null : p.DefaultValue;
                else
                    result[i] = p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null;
            }
            return result;
        }

        /// <summary>Calls a method by name with Variant arguments, as GodotObject.Call does.</summary>
        internal static Variant CallByName(object target, string method, Variant[] args)
        {
            MethodInfo m = Pick(MethodsNamed(target.GetType(), method), args?.Length ?? 0);
            if (m == null)
            {
                Console.Error.WriteLine($"ERROR: Method not found: '{method}' on {target.GetType().Name}.");
                return default;
            }
            object result = m.Invoke(target, ConvertArgs(m.GetParameters(), args));
            return m.ReturnType == typeof(void) ? default : Variant.FromObject(result);
        }

        /// <summary>Invokes a delegate with Variant arguments converted to its parameter types.</summary>
        internal static object InvokeDelegate(Delegate d, Variant[] args)
        {
            ParameterInfo[] ps = d.Method.GetParameters();
            // A closed static delegate (extension method) carries its first parameter in Target.
            if (d.Method.IsStatic && d.Target != null && ps.Length > 0)
                ps = ps[1..];
            return d.DynamicInvoke(ConvertArgs(ps, args));
        }

        /// <summary>Maps res:// and user:// to folders on this machine; other paths stay as they are.</summary>
        internal static string Globalize(string path)
        {
            if (path == null)
                return null;
            if (path.StartsWith("res://", StringComparison.Ordinal))
                return Path.Combine(ResourceRoot, path.Substring(6));
            if (path.StartsWith("user://", StringComparison.Ordinal))
                return Path.Combine(OS.GetUserDataDir(), path.Substring(7));
            return path;
        }
    }
}
