namespace Auth
{
    /// <summary>
    /// JSON body with one value, posted by TokenProvider when it signs in with the profile.
    /// </summary>
    internal sealed class SingleValuePayload<T>
    {
        public SingleValuePayload(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }
}
