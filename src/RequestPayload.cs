namespace TeltaVio
{
    // The request inside ApiRequest: serialized as {"IQ_API_Request": elements}, the auth elements,
    // paging and filter of one call
    class RequestPayload<T>
    {
        public T IQ_API_Request { get; }

        public RequestPayload(T elements)
        {
            IQ_API_Request = elements;
        }
    }
}
