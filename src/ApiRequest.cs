namespace TeltaVio
{
    // The outer envelope of every IQ request: serialized as {"IQ_API": payload}
    class ApiRequest<T>
    {
        public T IQ_API { get; }

        public ApiRequest(T payload)
        {
            IQ_API = payload;
        }
    }
}
