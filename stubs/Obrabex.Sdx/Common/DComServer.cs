// Stand-in for the maker's Obrabex.Sdx.Common.DComServer: stands in for the COM runtime (Mono has no COM): registers ProgId/CLSID entries under HKCU and serves the classes to other processes through a class factory over .NET Remoting.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using Microsoft.Win32;

namespace Obrabex.Sdx.Common
{
    /// <summary>
    /// Register/Unregister write or remove HKCU\Software\Classes\&lt;ProgId&gt;\CLSID and
    /// HKCU\Software\Classes\CLSID\{guid} (ProgId, LocalServer32) for each class. Run publishes a
    /// ClassFactory as "ComClassFactory.rem" on the process's registered IPC channel; CreateObject
    /// is the client's CoCreateInstance. The classes must be MarshalByRefObject, so every call runs
    /// in the serving process.
    /// </summary>
    public class DComServer : IDisposable
    {
        public const string FactoryUri = "ComClassFactory.rem";
        private const string ClassesKey = @"Software\Classes\";

        private readonly Type[] _types;
        private ClassFactory _factory;

        public DComServer(params Type[] types)
        {
            _types = types ?? new Type[0];
        }

        public void Register()
        {
            string server = ServerPath();
            foreach (Type type in _types)
            {
                string progId = GetProgId(type);
                string clsid = GetClsid(type);
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassesKey + progId))
                {
                    key.SetValue(string.Empty, type.FullName);
                    using (RegistryKey sub = key.CreateSubKey("CLSID"))
                        sub.SetValue(string.Empty, clsid);
                }
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassesKey + @"CLSID\" + clsid))
                {
                    key.SetValue(string.Empty, type.FullName);
                    using (RegistryKey sub = key.CreateSubKey("ProgId"))
                        sub.SetValue(string.Empty, progId);
                    using (RegistryKey sub = key.CreateSubKey("LocalServer32"))
                        sub.SetValue(string.Empty, server);
                }
                Trace.WriteLine("[DComServer] registered " + progId + " " + clsid);
            }
        }

        public void Unregister()
        {
            foreach (Type type in _types)
            {
                Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + GetProgId(type), false);
                Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + @"CLSID\" + GetClsid(type), false);
                Trace.WriteLine("[DComServer] unregistered " + GetProgId(type));
            }
        }

        /// <summary>
        /// Publishes the class factory; the IPC channel must already be registered in this process.
        /// A second call does nothing.
        /// </summary>
        public void Run(RegistrationConnectionType connectionType)
        {
            if (_factory != null)
                return;
            if (ChannelServices.RegisteredChannels.Length == 0)
                Trace.WriteLine("[DComServer] no remoting channel registered: the classes are not reachable");
            _factory = new ClassFactory(_types);
            RemotingServices.Marshal(_factory, FactoryUri, typeof(ClassFactory));
            Trace.WriteLine("[DComServer] serving " + _types.Length + " classes (" + connectionType + ")");
        }

        /// <summary>
        /// Creates a registered class in the running tray. Throws InvalidOperationException when the
        /// ProgId is not registered or no tray serves it.
        /// </summary>
        public static object CreateObject(string progId)
        {
            if (string.IsNullOrEmpty(progId))
                throw new ArgumentNullException("progId");
            string clsid;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(ClassesKey + progId + @"\CLSID"))
                clsid = key == null ? null : key.GetValue(string.Empty) as string;
            if (string.IsNullOrEmpty(clsid))
                throw new InvalidOperationException("Class not registered: " + progId);

            ClientServices.EnsureChannel();
            ClassFactory factory = (ClassFactory)Activator.GetObject(typeof(ClassFactory),
                "ipc://" + ClientServices.PortName + "/" + FactoryUri);
            try
            {
                return factory.CreateInstance(progId);
            }
            catch (RemotingException ex)
            {
                throw new InvalidOperationException("The server for " + progId + " is not running", ex);
            }
        }

        public void Dispose()
        {
            if (_factory != null)
            {
                RemotingServices.Disconnect(_factory);
                _factory = null;
            }
        }

        internal static string GetProgId(Type type)
        {
            ProgIdAttribute attr = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
            return attr != null ? attr.Value : type.FullName;
        }

        internal static string GetClsid(Type type)
        {
            GuidAttribute attr = (GuidAttribute)Attribute.GetCustomAttribute(type, typeof(GuidAttribute));
            Guid guid = attr != null ? new Guid(attr.Value) : type.GUID;
            return guid.ToString("B").ToUpperInvariant();
        }

        private static string ServerPath()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            return entry != null ? entry.Location : Process.GetCurrentProcess().MainModule.FileName;
        }

        /// <summary>
        /// Served by the tray: creates an instance of one of the server's classes by ProgId.
        /// </summary>
        public sealed class ClassFactory : MarshalByRefObject
        {
            private readonly Type[] _types;

            internal ClassFactory(Type[] types)
            {
                _types = types;
            }

            public object CreateInstance(string progId)
            {
                foreach (Type type in _types)
                {
                    if (string.Equals(GetProgId(type), progId, StringComparison.OrdinalIgnoreCase))
                        return Activator.CreateInstance(type);
                }
                throw new InvalidOperationException("Class not registered: " + progId);
            }

            public override object InitializeLifetimeService()
            {
                return null;
            }
        }
    }
}
