namespace TeltaVio
{
    // The shape of IQ's native request functions: the request and its length go in, the result
    // buffer and its length come back.
    delegate TResult IQ_Func<T1, T2, T3, T4, TResult>(T1 aParam, T2 aParamLength, out T3 aResult, ref T4 aResultLength);
}
