// The host example: plays the application server's part. It loads the log-service assembly, creates the named
// class, builds the Context from settings.json, calls the method and prints what it returns as JSON.
//   mono Host.exe [--stay SECONDS] <class> <method> [argument ...]
// An argument is JSON, or @file for JSON in a file. Where the parameter is object, the argument names its type:
// TypeName:JSON or List<TypeName>:JSON (the JSON part may be @file too); inside an object member, by "$type".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using Kingdee.BOS;
using Kingdee.BOS.Stubs;
using Newtonsoft.Json;

namespace Kingdee.BOS.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var list = args.ToList();
            int stay = 0;
            int at = list.IndexOf("--stay");
            if (at >= 0) { stay = int.Parse(list[at + 1]); list.RemoveRange(at, 2); }
            if (list.Count < 2)
            {
                Console.Error.WriteLine("usage: mono Host.exe [--stay SECONDS] <class> <method> [argument ...]");
                return 2;
            }
            AppDomain.CurrentDomain.SetData(".appVPath", "/");
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));

            Assembly asm = Assembly.Load("Kingdee.BOS.App.LogService");
            Type type = asm.GetType(list[0]) ?? asm.GetTypes().FirstOrDefault(t => t.Name == list[0]);
            if (type == null)
            {
                Console.Error.WriteLine("The class " + list[0] + " is not in the build of " + asm.GetName().Name);
                return 2;
            }
            string[] values = list.Skip(2).ToArray();
            MethodInfo method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .Where(m => m.Name == list[1])
                .FirstOrDefault(m => m.GetParameters().Length - (TakesContext(m) ? 1 : 0) == values.Length);
            if (method == null)
            {
                Console.Error.WriteLine("No public method " + type.Name + "." + list[1] + " with " + values.Length + " argument(s) after the Context");
                return 2;
            }
            Context ctx = ContextFactory.FromSettings();
            var call = new List<object>();
            if (TakesContext(method)) call.Add(ctx);
            ParameterInfo[] ps = method.GetParameters().Skip(call.Count).ToArray();
            for (int i = 0; i < ps.Length; i++) call.Add(Convert(values[i], ps[i].ParameterType));
            object target = method.IsStatic ? null : Activator.CreateInstance(type);
            object result;
            try
            {
                result = method.Invoke(target, call.ToArray());
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException);
                return 1;
            }
            Console.WriteLine(method.ReturnType == typeof(void) ? "null" : JsonConvert.SerializeObject(result, Formatting.Indented));
            if (stay > 0) System.Threading.Thread.Sleep(stay * 1000);
            return 0;
        }

        private static bool TakesContext(MethodInfo m)
        {
            ParameterInfo[] ps = m.GetParameters();
            return ps.Length > 0 && ps[0].ParameterType == typeof(Context);
        }

        private static object Convert(string value, Type type)
        {
            if (type == typeof(object))
            {
                int colon = value.IndexOf(':');
                type = TypeOf(value.Substring(0, colon));
                value = value.Substring(colon + 1);
            }
            if (value.StartsWith("@")) value = File.ReadAllText(value.Substring(1));
            if (type == typeof(string) && !value.TrimStart().StartsWith("\"")) return value;
            return JsonConvert.DeserializeObject(value, type, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto, SerializationBinder = new ShortNames() });
        }

        private static Type TypeOf(string name)
        {
            bool isList = name.StartsWith("List<") && name.EndsWith(">");
            Type element = FindType(isList ? name.Substring(5, name.Length - 6) : name);
            return isList ? typeof(List<>).MakeGenericType(element) : element;
        }

        // A typed value inside an object member: {"$type":"TypeName",...} or {"$type":"List<TypeName>","$values":[...]}.
        private class ShortNames : Newtonsoft.Json.Serialization.DefaultSerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName) => TypeOf(typeName);
        }

        private static Type FindType(string name)
        {
            Assembly[] asms = { Assembly.Load("Kingdee.BOS.App.LogService"), typeof(Context).Assembly };
            Type t = asms.SelectMany(a => a.GetTypes()).FirstOrDefault(x => x.FullName == name || x.Name == name);
            if (t == null) throw new ArgumentException("Unknown type " + name);
            return t;
        }
    }
}
