/*
 * Thin wrappers that pass every key through VeltaVex.Words.T. N also picks a singular or plural
 * key from a count and puts the count first among the values filled in.
 */
using Niflheim.Cores;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>
    /// Every string the mod puts on screen, looked up through the shared
    /// word table.
    /// </summary>
    internal static class Txt
    {
        public static string T(string key) => VeltaVex.Words.T(key);

        public static string T(string key, params object[] fill) => VeltaVex.Words.T(key, fill);

        /// <summary>`key_one` for one, `key_many` for any other count, with the
        /// count as the first value filled in. Separate keys rather than "one"
        /// or "some" beside the number, so a translation can make the noun
        /// agree with it.</summary>
        public static string N(string key, int count, params object[] more)
        {
            // N("quavevio_hover_machines", 3) looks up "quavevio_hover_machines_many" with 3
            // filled in. A count of 0 also picks "_many".
            object[] fill = new object[more.Length + 1];
            fill[0] = count;
            for (int i = 0; i < more.Length; i++)
            {
                fill[i + 1] = more[i];
            }
            return VeltaVex.Words.T(key + (count == 1 ? "_one" : "_many"), fill);
        }
    }
}
