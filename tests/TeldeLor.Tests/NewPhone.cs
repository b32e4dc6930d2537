using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldeLor.Tests
{
    /// <summary>
    /// Each test starts as a new phone: an empty isolated store under a temporary XDG_DATA_HOME
    /// and the app's static fields back at their defaults.
    /// </summary>
    public abstract class NewPhone
    {
        [ModuleInitializer]
        internal static void UseTemporaryStore()
        {
            string home = Path.Combine(Path.GetTempPath(), "teldelor-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        }

        protected NewPhone()
        {
            StandIn.Phone.Reset();
            IsolatedStorageFile.GetUserStoreForApplication().Remove();
            foreach (Type type in typeof(App).Assembly.GetTypes())
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsLiteral && !field.IsInitOnly && !type.ContainsGenericParameters)
                    {
                        field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                    }
                }
            }
        }

        protected static bool StoreHas(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return store.FileExists(path);
            }
        }
    }
}
