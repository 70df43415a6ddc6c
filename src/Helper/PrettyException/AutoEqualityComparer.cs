/*
 * Compares objects by a projected key, such as comparing strings by length so that "ab" equals
 * "cd", and hashes that same key so Equals and GetHashCode stay consistent for dictionaries and
 * sets.
 */
using System;
using System.Collections.Generic;

namespace Dormerio.Helper.PrettyException
{
    internal class AutoEqualityComparer<TArg, TProjection> : EqualityComparer<TArg>
    {
        private readonly Func<TArg, TProjection> projection;

        public AutoEqualityComparer(Func<TArg, TProjection> projection)
        {
            this.projection = projection;
        }

        public override bool Equals(TArg left, TArg right)
        {
            // Two nulls are equal and one null never equals a non-null, so in Equals the
            // projection is only called on non-null arguments.
            if (left == null && right == null)
            {
                return true;
            }

            if (left == null)
            {
                return false;
            }

            if (right == null)
            {
                return false;
            }

            var leftProjection = this.projection(left);
            var rightProjection = this.projection(right);

            return EqualityComparer<TProjection>.Default.Equals(leftProjection, rightProjection);
        }

        public override int GetHashCode(TArg obj)
        {
            var projection = this.projection(obj);
            return EqualityComparer<TProjection>.Default.GetHashCode(projection);
        }
    }
}
