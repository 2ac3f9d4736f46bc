namespace MutagenicWilds
{
    /// <summary>
    /// Multiplayer needs every player rolling the same world, so rolls wait
    /// for a Hello, and a client whose Hello differs is dropped. NaN seconds
    /// keep waiting.
    /// </summary>
    public static class HandshakeRules
    {
        public enum State { NotApplicable, Waiting, Greeted, Missing }

        /// <summary>NotApplicable on the server and on an offline world;
        /// Greeted once greeted; Waiting until the window elapses, then
        /// Missing.</summary>
        public static State Of(bool isServer, bool connected, bool greeted, float seconds, float wait)
        {
            // The server and offline worlds never wait for a Hello.
            if (isServer || !connected) return State.NotApplicable;
            if (greeted) return State.Greeted;
            // Waiting ends inclusively at the window; NaN compares false, so it keeps waiting.
            return seconds >= wait ? State.Missing : State.Waiting;
        }

        /// <summary>True when a roll may proceed: NotApplicable or Greeted.
        /// Waiting and Missing are roll-blocking.</summary>
        public static bool MayRoll(State s)
        {
            return s == State.NotApplicable || s == State.Greeted;
        }

        public enum Verdict { Waiting, Accepted, KickSilent, KickMismatch }

        /// <summary>One client's request: a missing Hello gets the window,
        /// a matching one gets in, and a different one gets the mismatch
        /// message.</summary>
        public static Verdict Client(string hello, string mine, float seconds, float wait)
        {
            // A Hello must match exactly, ordinal and case-sensitive.
            if (hello != null) return hello == mine ? Verdict.Accepted : Verdict.KickMismatch;
            return seconds >= wait ? Verdict.KickSilent : Verdict.Waiting;
        }

        public static bool Kick(Verdict v)
        {
            return v == Verdict.KickSilent || v == Verdict.KickMismatch;
        }
    }
}
