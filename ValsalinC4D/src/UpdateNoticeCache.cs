/*
 * Tracks which update notice payload is pending or delivered, so the same one is not started
 * twice. TryBegin hands out a revision; Complete only acts while that revision is current, and
 * Reset invalidates every revision issued so far.
 */
namespace ValsalinC4D {
    internal sealed class UpdateNoticeCache {
        string delivered;
        string pending;
        long generation;

        internal bool TryBegin(string payload, out long revision) {
            revision = generation;
            if (payload == pending || (pending == null && payload == delivered)) return false;
            pending = payload;
            revision = ++generation;
            return true;
        }

        internal void Complete(long revision, string payload, bool applied) {
            if (revision != generation) return;
            pending = null;
            // A failed delivery clears delivered, so the same payload can start again.
            delivered = applied ? payload : null;
        }

        internal void Reset() {
            ++generation;
            pending = null;
            delivered = null;
        }
    }
}
