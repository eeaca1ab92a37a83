// Stand-in for the maker's Obrabex.Sdx.Client.Tray.RegisteredApp and UserLoginEventsArgs: a program registered with the tray for login notices, and the notice's event data.
using System;
using System.Runtime.Serialization;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.Client.Tray
{
    /// <summary>
    /// Sent by value to IApplication.RegisterApp; Callback stays a reference to the registering program.
    /// </summary>
    [Serializable]
    public class RegisteredApp
    {
        public Guid Id { get; set; }
        public ILoginCallback Callback { get; set; }

        /// <summary>
        /// Under Mono a proxy to a class that this process can't load takes on the callback's
        /// interface only at a cast, and the formatter sets the property without one: the first
        /// call would jump to an empty slot and crash the process.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext context)
        {
            Callback = (ILoginCallback)(object)Callback;
        }

        public override string ToString()
        {
            return "RegisteredApp " + Id;
        }
    }

    [Serializable]
    public class UserLoginEventsArgs : EventArgs
    {
        public UserLoginEventsArgs()
        {
        }

        public UserLoginEventsArgs(UserAccountInfo info, bool loggedIn)
        {
            Info = info;
            LoggedIn = loggedIn;
        }

        public UserAccountInfo Info { get; set; }
        public bool LoggedIn { get; set; }
    }
}
