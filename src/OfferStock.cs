/*
 * Keeps one shop's ledger of relic offers, tied to a stock key and reroll count: which offers were
 * generated, which slots are sold, and which slots came from a named supplier. SelectStock runs
 * first for the current key and count; it resets the ledger when either changes and reports
 * whether offers are remembered. Remember and RestoreOffers store and replay the chosen list,
 * while MarkSold and Matches track purchases. Write appends a tagged record after the game's five
 * native ints, and Read rebuilds the ledger from it. Read falls back to the native sold flags when
 * the record is absent or malformed.
 */
using System.Collections.Generic;

namespace AmayaWithoutCooldown
{
    // Legacy ledgers, then the sealed ledger with sale and supplier provenance.
    internal sealed class OfferStock
    {
        /// <summary>
        /// The tag values serve only as record markers. The first five ints belong to the game:
        /// index 0 holds the reroll count and indexes 2–4 hold sold flags for slots 0–2.
        /// </summary>
        private const int DayTag = 0x41574301, SeedTag = 0x41574302, Tag = 0x41574303, NativeFields = 5;
        /// <summary>
        /// All supplied slots share the single supplier name.
        /// </summary>
        private readonly HashSet<int> sold = new(), supplied = new();
        private int key, rerolls;
        private string[] offers;
        private string supplier = "";

        /// <summary>
        /// Incremented on every SelectStock, so a holder that stored an earlier value can tell
        /// another selection has happened.
        /// </summary>
        internal int View { get; private set; }

        internal bool IsCurrent(int stockKey, int currentRerolls)
        {
            return key == stockKey && rerolls == currentRerolls;
        }

        internal void LoadedCounter(int current)
        {
            // With offers remembered, a counter that reads 0 resets the stored rerolls, so
            // IsCurrent still matches and the offers are kept.
            if (offers != null && current == 0 && rerolls > 0) rerolls = 0;
        }

        internal bool Matches(int slot, string id)
        {
            return offers != null && slot >= 0 && slot < offers.Length && offers[slot] == id && !IsSold(slot);
        }

        internal bool SelectStock(int stockKey, int currentRerolls, bool refresh = false)
        {
            View++;
            // A change of key or reroll count, or a forced refresh, discards the sales, supplier
            // and offers.
            if (refresh || !IsCurrent(stockKey, currentRerolls)) {
                key = stockKey; rerolls = currentRerolls;
                sold.Clear(); supplied.Clear(); supplier = ""; offers = null;
            }
            return offers != null;
        }

        internal void Remember(List<string> chosen) { offers = chosen.ToArray(); }

        /// <summary>
        /// Needs remembered offers (SelectStock returned true); it replaces the list's contents.
        /// </summary>
        internal void RestoreOffers(List<string> chosen)
        {
            chosen.Clear();
            chosen.AddRange(offers);
        }

        internal void RecordSupplier(int slot, string provider)
        {
            // Recorded only before offers are remembered; a later provider renames the supplier
            // for every supplied slot.
            if (offers == null && slot >= 0 && !string.IsNullOrEmpty(provider)) { supplied.Add(slot); supplier = provider; }
        }

        internal bool SuppliedBy(int slot, string provider)
        {
            return supplied.Contains(slot) && supplier == provider;
        }

        internal bool IsSold(int slot) { return sold.Contains(slot); }

        internal bool MarkSold(int slot)
        {
            return offers != null && slot >= 0 && slot < offers.Length && sold.Add(slot);
        }

        internal void Write(List<int> data)
        {
            // Too short a list is left untouched. The native sold flags are written even when no
            // offers are remembered.
            if (data.Count < NativeFields) return;
            for (int i = 0; i < 3; i++) data[2 + i] = IsSold(i) ? 1 : 0;
            if (offers == null) return;
            // Record layout: tag, key, rerolls, count, supplier string, then for each offer a flag
            // word (1 sold, 2 supplied) and its id string.
            data.Add(Tag); data.Add(key); data.Add(rerolls); data.Add(offers.Length);
            WriteString(data, supplier);
            for (int i = 0; i < offers.Length; i++) {
                data.Add((IsSold(i) ? 1 : 0) | (supplied.Contains(i) ? 2 : 0));
                WriteString(data, offers[i]);
            }
        }

        /// <summary>
        /// Length first, then one int per UTF-16 code unit; "ab" becomes 2, 97, 98.
        /// </summary>
        private static void WriteString(List<int> data, string value)
        {
            data.Add(value.Length);
            foreach (char c in value) data.Add(c);
        }

        /// <summary>
        /// Advances offset past the string. It fails on missing data, a negative or overlong
        /// length, or a unit outside the char range.
        /// </summary>
        private static bool ReadString(List<int> data, ref int offset, out string value)
        {
            value = null;
            if (offset >= data.Count) return false;
            int length = data[offset++];
            if (length < 0 || length > data.Count - offset) return false;
            var chars = new char[length];
            for (int i = 0; i < length; i++) {
                int unit = data[offset++];
                if (unit < 0 || unit > char.MaxValue) return false;
                chars[i] = (char)unit;
            }
            value = new string(chars);
            return true;
        }

        /// <summary>
        /// Starts from the native fields alone, then looks past them for the newest tag, followed
        /// by the two older forms. Any malformed step returns that native-only result rather than a
        /// partly filled ledger.
        /// </summary>
        internal static OfferStock Read(List<int> data, int stockKey)
        {
            var result = new OfferStock { key = stockKey };
            if (data.Count < NativeFields) return result;
            result.rerolls = data[0];
            for (int i = 0; i < 3; i++) if (data[2 + i] > 0) result.sold.Add(i);

            int index = data.IndexOf(Tag, NativeFields);
            if (index < 0) index = data.IndexOf(SeedTag, NativeFields);
            if (index < 0) index = data.IndexOf(DayTag, NativeFields);
            if (index < 0 || data.Count - index < 4) return result;
            bool isSealed = data[index] == Tag;
            int count = data[index + 3], position = index + 4;
            var ledger = new OfferStock {
                key = data[index] == DayTag ? data[index + 1] * 31 : data[index + 1],
                rerolls = data[index + 2]
            };
            if (isSealed && !ReadString(data, ref position, out ledger.supplier)) return result;
            // Every offer needs at least its length and one char, plus a flag word in the sealed
            // form, so the count is bounded by the remaining data divided by 3 or 2.
            if (count < 0 || count > (data.Count - position) / (isSealed ? 3 : 2)) return result;
            ledger.offers = new string[count];
            // Older records carry no flags, so their sold slots come from the native fields.
            if (!isSealed) ledger.sold.UnionWith(result.sold);
            for (int i = 0; i < count; i++) {
                if (isSealed) {
                    if (position >= data.Count) return result;
                    int flags = data[position++];
                    if ((flags & ~3) != 0) return result;
                    if ((flags & 1) != 0) ledger.sold.Add(i);
                    if ((flags & 2) != 0) ledger.supplied.Add(i);
                }
                if (!ReadString(data, ref position, out string id) || id.Length == 0) return result;
                ledger.offers[i] = id;
            }
            return ledger;
        }
    }
}
