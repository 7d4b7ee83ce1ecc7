namespace Auth
{
    /// <summary>
    /// JSON body with two values, posted by TokenProvider when it signs in with the owner and the server.
    /// </summary>
    internal sealed class PairPayload<T1, T2>
    {
        public PairPayload(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }

        public T1 First { get; }

        public T2 Second { get; }
    }
}
