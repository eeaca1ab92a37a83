// Stand-in for the maker's Obrabex.Sdx.Common.CommandLineParser: splits /switch:arg,arg style command lines and hands each command to OnProcessCmd.
using System;
using System.Collections.Generic;

namespace Obrabex.Sdx.Common
{
    /// <summary>
    /// An argument starting with '/' or '-' is a command; its name is lower-cased and ends at ':'.
    /// Text after ':' is split on ',' into its arguments, and following non-switch arguments are
    /// added to them. A '/' argument whose name holds another '/' is a Unix path, not a switch,
    /// and "--" alone is an argument.
    /// </summary>
    public class CommandLineParser
    {
        /// <summary>
        /// Returns false when any OnProcessCmd returned false. Never throws for unknown commands.
        /// </summary>
        public bool Parse(string[] args)
        {
            bool ok = true;
            string cmd = null;
            List<string> cmdArgs = new List<string>();
            if (args == null)
                return ok;

            foreach (string arg in args)
            {
                if (string.IsNullOrEmpty(arg))
                    continue;
                if (IsSwitch(arg))
                {
                    if (cmd != null)
                        ok &= OnProcessCmd(cmd, cmdArgs.ToArray());
                    string body = SwitchBody(arg);
                    int colon = body.IndexOf(':');
                    cmd = (colon < 0 ? body : body.Substring(0, colon)).ToLowerInvariant();
                    cmdArgs.Clear();
                    if (colon >= 0)
                        cmdArgs.AddRange(body.Substring(colon + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries));
                }
                else if (cmd != null)
                {
                    cmdArgs.Add(arg);
                }
            }
            if (cmd != null)
                ok &= OnProcessCmd(cmd, cmdArgs.ToArray());
            return ok;
        }

        /// <summary>
        /// Called for each command, in command-line order. The base accepts every command.
        /// </summary>
        protected virtual bool OnProcessCmd(string cmd, string[] arguments)
        {
            return true;
        }

        private static bool IsSwitch(string arg)
        {
            if (arg[0] != '/' && arg[0] != '-')
                return false;
            string body = SwitchBody(arg);
            int colon = body.IndexOf(':');
            string name = colon < 0 ? body : body.Substring(0, colon);
            return name.Length > 0 && name.IndexOf('/') < 0;
        }

        /// <summary>
        /// The argument without its leading '/' or dashes ("--name" is "name").
        /// </summary>
        private static string SwitchBody(string arg)
        {
            return arg[0] == '/' ? arg.Substring(1) : arg.TrimStart('-');
        }
    }
}
