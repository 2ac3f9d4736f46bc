using System;
using System.Collections.Generic;
using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>
    /// The world's record of who first found each thing. Clients report the
    /// tokens they have seen; only the server claims them, saves the record per
    /// world and announces new claims. Clients ask for the whole record once a
    /// server is known. Finders are named by the name the server has for the
    /// connection.
    /// </summary>
    public static class FirstFinds
    {
        const string RpcReport = "pm_FF_Report";
        const string RpcFound = "pm_FF_Found";
        const string RpcAsk = "pm_FF_Ask";

        /// <summary>
        /// The seconds between asks for the record, how many asks are made, the gap between shown
        /// messages and the tokens reported per tick.
        /// </summary>
        const float AskEvery = 20f;
        const int MaxAsks = 3;
        const float MessageGap = 4f;
        const int PerTick = 5;

        static FirstFindBook _server;
        static string _serverFor;

        // _known is the record as the server sent it; _sent holds the tokens
        // already reported this session, _batch those waiting to be sent and
        // _queue the claims waiting to be announced
        static readonly FirstFindBook _known = new FirstFindBook();
        static readonly HashSet<string> _sent = new HashSet<string>(StringComparer.Ordinal);
        static readonly List<string> _batch = new List<string>();
        static readonly List<FirstFind> _queue = new List<FirstFind>();
        static float _lastShown = -999f;

        // per-sender report budget, and when each sender last asked for the record
        static readonly Dictionary<long, double> _budgetStart = new Dictionary<long, double>();
        static readonly Dictionary<long, int> _budgetUsed = new Dictionary<long, int>();
        static readonly Dictionary<long, double> _askedAt = new Dictionary<long, double>();

        static bool On => Plugin.Cfg != null && Plugin.Cfg.firstFinds != null
            && Plugin.Cfg.firstFinds.enabled;
        static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        /// <summary>
        /// 0 means no server is known yet, and Tick waits on that.
        /// </summary>
        static long ServerId()
        {
            if (ZNet.instance == null) return 0L;
            if (ZNet.instance.IsServer()) return ZNet.GetUID();
            var s = ZNet.instance.GetServerPeer();
            return s == null ? 0L : s.m_uid;
        }

        static FirstFindBook ServerBook()
        {
            if (ZNet.instance == null) return null;
            var world = ZNet.instance.GetWorldName() ?? "";
            // name alone would share one file between two worlds with the same name
            var key = world + "|" + ZNet.instance.GetWorldUID();
            // The book is cached per key, so it is loaded only again after a change of world.
            if (_server != null && _serverFor == key) return _server;
            _serverFor = key;
            _server = new FirstFindBook();
            // Reset so that a save failure on the new world is logged once again.
            _saveFailedLogged = false;
            try
            {
                var folder = System.IO.Path.Combine(System.IO.Path.Combine(
                    BepInEx.Paths.ConfigPath, "MutagenicWilds"), "firstfinds");
                System.IO.Directory.CreateDirectory(folder);
                // Example: "My World" with UID 42 gives "My_World_42.txt".
                _path = System.IO.Path.Combine(folder,
                    SafeFileName(world) + "_" + ZNet.instance.GetWorldUID() + ".txt");
                if (System.IO.File.Exists(_path))
                {
                    int damaged;
                    // Parse returns null when the text cannot be used as a whole; damaged counts
                    // the lines it skipped.
                    var read = FirstFindBook.Parse(System.IO.File.ReadAllText(_path), out damaged);
                    if (read == null)
                    {
                        // a file we cannot read as one unit is set aside, not kept.
                        // Leaving it in place would write a fresh book over it at
                        // the next save and throw away whatever it held
                        var bad = _path + ".bad-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
                        System.IO.File.Move(_path, bad);
                        Plugin.Log.LogWarning("First finds: " + _path
                            + " could not be read; kept as " + bad + " and a new record started.");
                    }
                    else
                    {
                        _server = read;
                        if (damaged > 0) Plugin.Log.LogWarning("First finds: skipped " + damaged
                            + " damaged line(s) in " + _path);
                    }
                }
                Plugin.Log.LogInfo("First finds: " + _server.Count + " on world " + world
                    + " (" + _path + ")");
            }
            catch (Exception ex)
            {
                // not fatal, and said once per world since the book is cached
                Plugin.Log.LogWarning("First finds: the record could not be loaded ("
                    + ex.Message + "); this session keeps it in memory only.");
                // A null path makes SaveServer return, so the book lives in memory only for this
                // session.
                _path = null;
            }
            return _server;
        }

        // the world name goes into a file name: invalid characters - a slash, a
        // backslash, a colon - and spaces become underscores, so the file stays
        // inside its folder
        static string SafeFileName(string s)
        {
            // A null or empty name still gives a usable file name.
            if (string.IsNullOrEmpty(s)) return "world";
            var invalid = System.IO.Path.GetInvalidFileNameChars();
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (Array.IndexOf(invalid, chars[i]) >= 0 || chars[i] == ' ') chars[i] = '_';
            }
            return new string(chars);
        }

        static string _path;
        static bool _saveFailedLogged;
        static bool _answered;
        static void SaveServer()
        {
            if (_server == null || _path == null) return;
            try
            {
                // The book is written to a temporary file and then swapped in, so a write that
                // fails leaves the previous file whole.
                var tmp = _path + ".tmp";
                System.IO.File.WriteAllText(tmp, _server.Serialize());
                if (System.IO.File.Exists(_path)) System.IO.File.Replace(tmp, _path, null);
                else System.IO.File.Move(tmp, _path);
                // Cleared on success, so a later failure is logged again.
                _saveFailedLogged = false;
            }
            catch (Exception ex)
            {
                // the claim stays in memory either way, so this matters only the
                // first time it happens
                if (!_saveFailedLogged) Plugin.Log.LogWarning("First finds: could not save "
                    + _path + " (" + ex.Message + "); will try again with the next find.");
                _saveFailedLogged = true;
            }
        }

        static string NameOf(long sender)
        {
            try
            {
                if (sender == ZNet.GetUID())
                {
                    // the host has no peer for itself, so its own find is named
                    // after the local profile or player rather than left blank
                    var prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                    if (prof != null) return prof.GetName();
                    // If neither is available the name is empty, and announcements show a generic
                    // finder.
                    return Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerName() : "";
                }
                var peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
                return peer != null ? peer.m_playerName : "";
            }
            catch (Exception) { return ""; }
        }

        static void OnReport(long sender, ZPackage pkg)
        {
            try
            {
                if (!IsServer || !On || pkg == null) return;
                var book = ServerBook();
                if (book == null) return;
                // The count comes first; zero or less ends the report, and at most 200 tokens are
                // read.
                int n = pkg.ReadInt();
                if (n <= 0) return;
                n = Math.Min(n, 200);

                // only a connected peer or the host itself may report
                if (sender != ZNet.GetUID() && (ZNet.instance == null
                    || ZNet.instance.GetPeer(sender) == null)) return;
                // A missing entry gives 0 for both, which is a fresh budget.
                double start; _budgetStart.TryGetValue(sender, out start);
                int used; _budgetUsed.TryGetValue(sender, out used);
                double now = UnityEngine.Time.realtimeSinceStartup;

                // The name is looked up at most once per report, and only when a claim is tried.
                string name = null; long sec = ZNet.instance != null
                    ? (long)ZNet.instance.GetTimeSeconds() : 0L;
                List<FirstFind> fresh = null;
                for (int i = 0; i < n; i++)
                {
                    var token = pkg.ReadString();
                    // Tokens that are already claimed are skipped before any budget is spent.
                    if (book.Has(token)) continue;
                    // only a well-formed token the active config can still earn,
                    // so a peer cannot make an unclaimable token hit the disk on
                    // every packet, and refusals spend no budget
                    if (!FirstFindRules.Valid(Plugin.Cfg, token)) continue;
                    // Once Allow grants nothing, the remaining tokens in this report are dropped,
                    // not kept for later.
                    if (FirstFindRules.Allow(ref start, ref used, now, 1, 60, 10) == 0) break;
                    if (name == null) name = NameOf(sender);
                    if (book.Claim(token, name, sec))
                    {
                        if (fresh == null) fresh = new List<FirstFind>();
                        fresh.Add(book.Get(token));
                    }
                }
                // Written back even when nothing was claimed, so the spent budget carries over to
                // the next report.
                _budgetStart[sender] = start;
                _budgetUsed[sender] = used;
                if (fresh == null) return;
                // Saved before the broadcast, so a claim that is announced has already been
                // written if the save worked.
                SaveServer();
                // Target 0 sends to everyone, with the announce flag set.
                Send(0L, fresh, true, true);
            }
            catch (Exception e) { Safe.Err("FirstFinds report", e); }
        }

        static void OnAsk(long sender, ZPackage pkg)
        {
            try
            {
                if (!IsServer) return;
                double prev;
                var t = UnityEngine.Time.realtimeSinceStartup;
                // A second ask from the same sender within 10 seconds is ignored; a stored time
                // later than now is not treated as recent.
                if (_askedAt.TryGetValue(sender, out prev) && t - prev < 10d
                    && t >= prev) return;
                _askedAt[sender] = t;
                var all = new List<FirstFind>();
                if (On) { var book = ServerBook(); if (book != null) all.AddRange(book.All); }
                // An empty book still gets one final package, so the client can mark the record as
                // answered.
                if (all.Count == 0) { Send(sender, all, false, true); return; }

                // a ZPackage is bounded, so a full book goes over several, the
                // last one marked as such; an empty book is one empty final
                // package rather than no reply at all
                for (int i = 0; i < all.Count; i += Chunk)
                    Send(sender, all.GetRange(i, Math.Min(Chunk, all.Count - i)), false,
                        i + Chunk >= all.Count);
            }
            catch (Exception e) { Safe.Err("FirstFinds ask", e); }
        }

        const int Chunk = 150;

        static void Send(long target, List<FirstFind> finds, bool announce, bool last)
        {
            if (ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            // The order must match what OnFound reads: announce, last, count, then token, name and
            // seconds for each entry.
            pkg.Write(announce);
            pkg.Write(last);
            pkg.Write(finds.Count);
            foreach (var f in finds) { pkg.Write(f.token); pkg.Write(f.name ?? ""); pkg.Write(f.seconds); }
            ZRoutedRpc.instance.InvokeRoutedRPC(target, RpcFound, pkg);
        }

        /// <summary>The recorded find for a token. Only once the server's record
        /// has answered - until then no name, so nobody reads a guess - and only
        /// while it is switched on.</summary>
        public static FirstFind Of(string token)
        {
            return !On || !_answered ? null : _known.Get(token);
        }

        public static void Register()
        {
            // All session state is reset, so a new connection asks for the record again and
            // reports again.
            _known.Clear(); _sent.Clear(); _queue.Clear();
            _batch.Clear(); _answered = false; _asks = 0; _askAt = 0f;
            _budgetStart.Clear(); _budgetUsed.Clear(); _askedAt.Clear();
            if (ZRoutedRpc.instance == null) return;
            try
            {
                ZRoutedRpc.instance.Register<ZPackage>(RpcReport, OnReport);
                ZRoutedRpc.instance.Register<ZPackage>(RpcAsk, OnAsk);
                ZRoutedRpc.instance.Register<ZPackage>(RpcFound, OnFound);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("First finds: could not register RPCs: " + e.Message);
            }
        }

        static bool KnowsIt(string token)
        {
            try
            {
                var book = CompendiumStore.Get(Player.m_localPlayer);
                // The first character picks the kind and the first two are dropped; a token
                // shorter than two characters lands in the catch.
                var rest = token.Substring(2);
                // Any failure counts as not known, so the message does not name the item.
                return token[0] == 'u' ? book.HasUnique(rest)
                    : token[0] == 'm' ? book.HasMutation(rest) : book.HasKey(rest);
            }
            catch (Exception) { return false; }
        }

        static string MessageFor(FirstFind f, int more)
        {
            // the item name is shortened to keep the message short
            var item = CompendiumRules.ShortName(NameOfToken(f.token), 26);
            var mine = Game.instance != null && Game.instance.GetPlayerProfile() != null
                ? Game.instance.GetPlayerProfile().GetName() : null;
            // The local profile name is cleaned the same way before it is compared with the
            // recorded name.
            var self = !string.IsNullOrEmpty(mine) && string.Equals(
                FirstFindBook.CleanName(mine), f.name, StringComparison.Ordinal);

            var who = string.IsNullOrEmpty(f.name) ? Loc.T("ff_someone") : f.name;
            string one;
            if (self) one = Loc.T("ff_msg_you", item);
            else if (KnowsIt(f.token)) one = Loc.T("ff_msg", item, who);
            else one = Loc.T(f.token[0] == 'u' ? "ff_msg_hidden_u"
                : f.token[0] == 'm' ? "ff_msg_hidden_m" : "ff_msg_hidden_c", who);
            // When more claims were waiting, their count is added to the one message.
            return more <= 0 ? one : Loc.T("ff_msg_more", one, more.ToString());
        }

        public static string NameOfToken(string token)
        {
            var probe = NameBook.View(Plugin.Cfg);
            var rest = token.Substring(2);
            var f = token[0] == 'u'
                ? new CompendiumFind { unique = rest }
                : new CompendiumFind { ids = rest.Split('+') };
            try { return CompendiumRules.FindName(probe, f); }
            catch (Exception) { return rest; }
        }

        static void OnFound(long sender, ZPackage pkg)
        {
            try
            {
                if (ZRoutedRpc.instance == null || pkg == null) return;
                // only the server may send this; on a hosting server that is
                // its own broadcast
                if (IsServer ? sender != ZNet.GetUID() : sender != ServerId()) return;
                // A dedicated server shows no messages and keeps no client record.
                if (ZNet.instance != null && ZNet.instance.IsDedicated()) return;
                bool announce = pkg.ReadBool();
                bool last = pkg.ReadBool();
                // at most 5000 entries are read from one package
                int n = Math.Min(pkg.ReadInt(), 5000);
                for (int i = 0; i < n; i++)
                {
                    var token = pkg.ReadString();
                    var name = pkg.ReadString();
                    var sec = pkg.ReadLong();
                    if (!FirstFindBook.LooksLikeToken(token)) continue;
                    // Claim returns false for a token already known, so a find is never announced
                    // twice.
                    if (!_known.Claim(token, name, sec) || !announce) continue;
                    // announced only while on and for the kinds the config announces
                    if (!On || !FirstFindRules.Announce(token,
                        Plugin.Cfg.firstFinds.announce,
                        Plugin.Cfg.firstFinds.announceMutations)) continue;
                    // At most 50 claims wait to be announced; the rest are recorded but not shown.
                    if (_queue.Count < 50) _queue.Add(_known.Get(token));
                }
                // the record counts as answered with the last part of a reply,
                // and with any reply to a request
                if (last) _answered = true;
                // A reply to an ask has announce set to false, so any such reply counts as an
                // answer.
                if (!announce) _answered = true;
            }
            catch (Exception e) { Safe.Err("FirstFinds found", e); }
        }

        static int _asks;
        static float _askAt;

        public static void Saw(IList<string> ids)
        {
            if (!On || ids == null) return;
            foreach (var token in FirstFindRules.TokensFor(ids))
                if (!_known.Has(token) && _sent.Add(token)) _batch.Add(token);
        }

        public static void Tick(Player p)
        {
            try
            {
                if (!On || ZRoutedRpc.instance == null || ZNet.instance == null)
                {
                    _batch.Clear();
                    return;
                }
                // no server known yet: nothing can be asked or reported
                if (ServerId() == 0) return;

                // Up to three asks, 20 seconds apart, until some reply has answered.
                if (!_answered && _asks < MaxAsks && Time.time >= _askAt)
                {
                    _asks++;
                    _askAt = Time.time + AskEvery;
                    ZRoutedRpc.instance.InvokeRoutedRPC(RpcAsk, new ZPackage());
                }
                if (_batch.Count > 0)
                {
                    var pkg = new ZPackage();
                    // At most five tokens per tick; the rest stay in the batch for the next tick.
                    int n = Math.Min(_batch.Count, PerTick);
                    pkg.Write(n);
                    for (int i = 0; i < n; i++) pkg.Write(_batch[i]);
                    _batch.RemoveRange(0, n);
                    ZRoutedRpc.instance.InvokeRoutedRPC(RpcReport, pkg);
                }

                // At most one message every 4 seconds: the first waiting claim is shown, the
                // others are only counted, and the queue is emptied.
                if (_queue.Count > 0 && Time.time - _lastShown >= MessageGap)
                {
                    var f = _queue[0];
                    int more = _queue.Count - 1;
                    _queue.Clear();
                    _lastShown = Time.time;
                    if (p != null && (Plugin.FirstFindMessages == null
                        || Plugin.FirstFindMessages.Value))
                        p.Message(MessageHud.MessageType.TopLeft,
                            MessageFor(f, more));
                }
            }
            catch (Exception e) { Safe.Err("FirstFinds tick", e); }
        }
    }
}
