/*
 * Tracks, by object identity, which token instances have already been claimed, so a token triggers
 * its reveal only on the first Claim. Reset empties the record for a new session.
 */
using System.Collections.Generic;

namespace PirateShopAccess
{
    /// <summary>
    /// Host-side record of which tokens have already been found today, so only the first
    /// pickup of a token triggers the popup/log. Keyed by object identity.
    /// </summary>
    internal sealed class FirstFind
    {
        public bool Claim(object token)
        {
            // HashSet.Add returns false for an instance already present, so only the first Claim
            // of a given object returns true; null never counts.
            return token != null && _found.Add(token);
        }

        public bool WasFound(object token)
        {
            return token != null && _found.Contains(token);
        }

        public int Count => _found.Count;

        public void Reset()
        {
            _found.Clear();
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();

            public bool Equals(object a, object b)
            {
                return a == b;
            }

            public int GetHashCode(object o)
            {
                // Identity hashing ignores any GetHashCode override and matches the reference
                // comparison in Equals, so two distinct tokens are never treated as equal.
                return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
            }
        }

        private readonly HashSet<object> _found = new HashSet<object>(ReferenceComparer.Instance);
    }
}
