namespace Dormerio.Helper
{
    /// <summary>
    /// The structure for the feature id
    /// </summary>
    public struct FeatureId
    {
        /// <summary>
        /// The feature ID
        /// </summary>
        private string value;

        /// <summary>
        /// Initializes a new instance of the <see cref="FeatureId"/> struct
        /// </summary>
        /// <param name="value">The feature id value</param>
        public FeatureId(string value)
        {
            this.value = value;
        }

        /// <summary>
        /// Check if both classes are equal
        /// </summary>
        /// <param name="a">Struct 1</param>
        /// <param name="b">Struct 2</param>
        /// <returns>Return true, if both classes are equal or false, if not</returns>
        public static bool operator ==(FeatureId a, FeatureId b)
        {
            // Ordinal string comparison, so ids that differ only in letter case are different
            // features.
            return a.value == b.value;
        }

        /// <summary>
        /// Check if both classes are unequal
        /// </summary>
        /// <param name="a">Struct 1</param>
        /// <param name="b">Struct 2</param>
        /// <returns>Return true, if both classes are unequal or false, if not</returns>
        public static bool operator !=(FeatureId a, FeatureId b)
        {
            return a.value != b.value;
        }

        /// <summary>
        /// Converts the struct to a string
        /// </summary>
        /// <param name="record">The record to convert</param>
        public static implicit operator string(FeatureId record)
        {
            // With the conversions in both directions a FeatureId and a string can be used in
            // place of each other; default(FeatureId) converts to null.
            return record.value;
        }

        /// <summary>
        /// Convert string to the struct
        /// </summary>
        /// <param name="value">String value to convert</param>
        public static implicit operator FeatureId(string value)
        {
            return new FeatureId(value);
        }

        /// <summary>
        /// Check if the objects are equal
        /// </summary>
        /// <returns>Return true, if equal or false, of not equal</returns>
        public override bool Equals(object obj)
        {
            // Matches == so the struct can be a dictionary key; a boxed plain string never equals
            // a FeatureId, even with the same text.
            return obj is FeatureId && ((FeatureId)obj).value == this.value;
        }

        /// <summary>
        /// Get the hash code
        /// </summary>
        /// <returns>Return the hash code of the current value</returns>
        public override int GetHashCode()
        {
            // Throws NullReferenceException when the value is null, as in default(FeatureId), so
            // such a value cannot be hashed.
            return this.value.GetHashCode();
        }
    }
}
