// The typed commands that drive the player: page address, keys, mouse, page messages, frames, dump, quit.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Spark.Host
{
    public sealed class Commands
    {
        /// <summary>
        /// Receives every reply the commands produce: error notes, "no object" messages and the
        /// text that dump builds.
        /// </summary>
        readonly TextWriter _out;

        public Commands(TextWriter output)
        {
            _out = output;
        }

        /// <summary>
        /// Parses with the invariant culture, so "1.5" reads the same under any locale; text that
        /// is not a number throws FormatException, which Run reports as a bad command.
        /// </summary>
        static float F(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        // Runs one command line; false once the player has quit.
        public bool Run(string line)
        {
            // Splits on any whitespace and drops the empty pieces, so "  key  A down " gives
            // ["key", "A", "down"].
            string[] a = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped but still return true, so a
            // command script can hold comments.
            if (a.Length == 0 || a[0].StartsWith("#"))
                return true;
            try
            {
                switch (a[0])
                {
                    case "url":
                        Application.absoluteURL = a.Length > 1 ? a[1] : "";
                        break;
                    case "key":
                        // The key name is matched case-insensitively, and any state word other
                        // than "down" releases the key; a missing word raises
                        // IndexOutOfRangeException, which the catch below reports.
                        Keyboard.current.SetKey((Key)Enum.Parse(typeof(Key), a[1], true), a[2] == "down");
                        break;
                    case "mouse":
                        Mouse.current.SetPosition(new Vector2(F(a[1]), F(a[2])));
                        break;
                    case "button":
                        // The button's index is its position in this list: left 0, right 1, middle
                        // 2.
                        Mouse.current.SetButton(Array.IndexOf(new[] { "left", "right", "middle" }, a[1]), a[2] == "down");
                        break;
                    case "wheel":
                        Mouse.current.AddScroll(F(a[1]));
                        break;
                    case "send":
                        // An object name may hold spaces ("Main Camera"): the longest leading words that name one.
                        int n = Math.Max(1, a.Length - 2);
                        // Worked example: "send Main Camera Foo bar" has 5 words, so n starts at 3
                        // and tries "Main Camera Foo"; if no object has that name, n drops to 2,
                        // "Main Camera" is found, a[3] "Foo" is the method and "bar" its argument.
                        while (n > 1 && GameObject.Find(string.Join(" ", a.Skip(1).Take(n))) == null)
                            n--;
                        GameObject target = GameObject.Find(string.Join(" ", a.Skip(1).Take(n)));
                        if (target == null)
                            _out.WriteLine("no object " + a[1]);
                        else
                            target.SendMessage(a[n + 1], a.Length > n + 2 ? string.Join(" ", a.Skip(n + 2)) : null, SendMessageOptions.RequireReceiver);
                        break;
                    case "frames":
                        EngineHost.Frames(int.Parse(a[1], CultureInfo.InvariantCulture));
                        break;
                    case "run":
                        EngineHost.Run(F(a[1]));
                        break;
                    case "dump":
                        // With a name, only that object's subtree is dumped, and the whole rest of
                        // the line is its name; GameObject.Find returns only active objects, which
                        // is why Dump says "no active object".
                        _out.Write(a.Length > 1 ? Dump(GameObject.Find(string.Join(" ", a.Skip(1))), a[1]) : DumpScene());
                        break;
                    case "quit":
                        EngineHost.Quit();
                        // Returning false tells the caller's read loop to stop.
                        return false;
                    default:
                        _out.WriteLine("unknown command " + a[0] + " (url, key, mouse, button, wheel, send, frames, run, dump, quit)");
                        break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                _out.WriteLine("bad command: " + line + " (" + e.Message + ")");
            }
            return true;
        }

        public static string DumpScene()
        {
            var sb = new StringBuilder();
            foreach (Transform t in EngineHost.RootTransforms.ToArray())
                DumpTree(sb, t, 0);
            return sb.ToString();
        }

        public static string Dump(GameObject go, string name)
        {
            if (go == null)
                return "no active object " + name + "\n";
            var sb = new StringBuilder();
            DumpTree(sb, go.transform, 0);
            return sb.ToString();
        }

        static void DumpTree(StringBuilder sb, Transform t, int depth)
        {
            // Each level indents two spaces, and component lines sit one step further under their
            // object.
            string pad = new string(' ', depth * 2);
            GameObject go = t.gameObject;
            sb.Append(pad).Append(go.name).Append(go.activeSelf ? "" : " [inactive]")
                .Append(" pos ").Append(t.position).Append(" rot ").Append(t.eulerAngles).Append(" scale ").Append(t.localScale).Append('\n');
            foreach (Component c in go.GetComponents<Component>())
            {
                // The Transform is skipped because its position, rotation and scale are already on
                // the object's own line.
                if (c is Transform)
                    continue;
                sb.Append(pad).Append("  - ").Append(c.GetType().Name).Append(State(c)).Append('\n');
            }
            for (int i = 0; i < t.childCount; i++)
                DumpTree(sb, t.GetChild(i), depth + 1);
        }

        // Public state of a component: fields and properties of plain types declared on its own class.
        static string State(Component c)
        {
            var sb = new StringBuilder();
            Type type = c.GetType();
            // DeclaredOnly leaves out inherited members, so base-class state appears only through
            // the text and color check below.
            foreach (MemberInfo m in type.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                // Reading these would make per-object copies, as in Unity.
                if (m.Name == "mesh" || m.Name == "material" || m.Name == "materials")
                    continue;
                object v;
                try
                {
                    if (m is FieldInfo f)
                        v = f.GetValue(c);
                    else if (m is PropertyInfo p && p.CanRead && p.GetIndexParameters().Length == 0)
                        v = p.GetValue(c);
                    else
                        continue;
                }
                catch (Exception)
                {
                    // A getter that throws just leaves that member out of the line.
                    continue;
                }
                // Only simple values are printed; null values and other reference types are
                // skipped.
                if (v == null || !(v is string || v is bool || v is Enum || v.GetType().IsPrimitive || v is Vector2 || v is Vector3 || v is Color || v is Quaternion))
                    continue;
                // Floats use at most three decimals, so 2.5f prints "2.5" and 1f/3 prints "0.333".
                sb.Append(' ').Append(m.Name).Append('=').Append(v is float fv ? fv.ToString("0.###", CultureInfo.InvariantCulture) : v.ToString());
            }
            foreach (string shown in new[] { "text", "color" })
            {
                PropertyInfo p = type.GetProperty(shown);
                // Prints text or color only when they come from a base class, because a declared
                // one was already printed in the loop above.
                if (p != null && p.DeclaringType != type && p.GetIndexParameters().Length == 0)
                    sb.Append(' ').Append(shown).Append('=').Append(p.GetValue(c));
            }
            if (c is Behaviour b && !b.enabled)
                sb.Append(" [disabled]");
            return sb.ToString();
        }
    }
}
