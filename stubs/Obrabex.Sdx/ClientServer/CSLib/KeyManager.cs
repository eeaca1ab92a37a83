// Stand-in for the maker's Obrabex.Sdx.ClientServer.CSLib.KeyManager: the session's package key cache (in memory and under the user cache's keys folder).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Obrabex.Sdx.Client.Tray;
using Obrabex.Sdx.EsiLibrary;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    public class KeyManager : IKeyManager
    {
        readonly UserSession _session;
        readonly Dictionary<Guid, byte[]> _keys = new Dictionary<Guid, byte[]>();

        internal KeyManager(UserSession session)
        {
            _session = session;
        }

        /// <summary>
        /// Forgets the keys held in memory and deletes &lt;user cache&gt;/keys. Never throws.
        /// </summary>
        public void Purge()
        {
            lock (_keys)
            {
                foreach (var key in _keys.Values)
                    Array.Clear(key, 0, key.Length);
                _keys.Clear();
            }
            try
            {
                var cache = _session.CreatedCache;
                var account = _session.UserAccountInformation;
                string folder = cache != null ? cache.Folder : account != null ? UsersCache.FolderFor(account.UserId) : null;
                if (folder != null && Directory.Exists(Path.Combine(folder, "keys")))
                    Directory.Delete(Path.Combine(folder, "keys"), true);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("[KeyManager::Purge] " + ex.Message);
            }
        }
    }
}
